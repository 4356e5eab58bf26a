// Engine stand-in (UnityEngine): RectTransform and RectTransformUtility, the 2D layout of UI objects. A plain stand-in, not the engine.
namespace UnityEngine
{
    /// <summary>
    /// A Transform laid out inside its parent's rect: anchors are fractions of the parent rect,
    /// the pivot is a fraction of this rect. localPosition (the pivot point in the parent's space)
    /// follows from those whenever they or the parent change. A root screen-space Canvas spans
    /// the screen in pixels.
    /// </summary>
    public class RectTransform : Transform
    {
        private Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        private Vector2 size = new Vector2(100f, 100f), pos;

        public Vector2 anchorMin { get => aMin; set { aMin = value; Relayout(); } }
        public Vector2 anchorMax { get => aMax; set { aMax = value; Relayout(); } }
        public Vector2 pivot { get => piv; set { piv = value; Relayout(); } }
        public Vector2 sizeDelta { get => size; set { size = value; Relayout(); } }
        public Vector2 anchoredPosition { get => pos; set { pos = value; Relayout(); } }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => pos - size * piv;
            set { Vector2 d = value - offsetMin; size -= d; pos += d * (Vector2.one - piv); Relayout(); }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => pos + size * (Vector2.one - piv);
            set { Vector2 d = value - offsetMax; size += d; pos += d * piv; Relayout(); }
        }

        /// <summary>This rect in its own space (the pivot at the origin).</summary>
        public Rect rect { get { SyncChain(); return LocalRect(); } }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            SyncChain();
            Rect r = LocalRect();
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void OnStandInParentChanged() => Relayout();

        private Canvas ScreenCanvas()
        {
            Canvas c = GetComponent<Canvas>();
            return c != null && c.rootCanvas == c && c.renderMode != RenderMode.WorldSpace ? c : null;
        }

        private static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        private Rect LocalRect()
        {
            Vector2 s = ScreenCanvas() != null ? ScreenSize
                : parent is RectTransform p ? p.LocalRect().size * (aMax - aMin) + size : size;
            return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
        }

        /// <summary>Puts localPosition where the anchors, offsets and pivot say.</summary>
        private void Apply()
        {
            Vector2 at;
            if (ScreenCanvas() != null)
            {
                // A screen-space canvas ignores the objects above it: its world units are screen pixels.
                Vector3 w = ScreenSize * piv;
                if (position != w) position = w;
                if (rotation != Quaternion.identity) rotation = Quaternion.identity;
                return;
            }
            if (parent is RectTransform p)
            {
                Rect r = p.LocalRect();
                Vector2 lo = r.min + r.size * aMin + offsetMin, hi = r.min + r.size * aMax + offsetMax;
                at = lo + (hi - lo) * piv;
            }
            else at = pos;
            Vector3 lp = localPosition;
            if (lp.x != at.x || lp.y != at.y) localPosition = new Vector3(at.x, at.y, lp.z);
        }

        /// <summary>Lays out this rect and every RectTransform below it.</summary>
        internal void Relayout()
        {
            Apply();
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child) child.Relayout();
        }

        /// <summary>Re-applies the layout from the top RectTransform down to this one (the screen may have changed).</summary>
        private void SyncChain()
        {
            if (parent is RectTransform p) p.SyncChain();
            Apply();
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen pixels of a world point; a null camera means an overlay canvas, whose world units are pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
