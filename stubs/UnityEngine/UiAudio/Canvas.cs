// Engine stand-in (UnityEngine): Canvas, RenderMode, CanvasGroup, CanvasRenderer. A plain stand-in, not the engine.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Root of a UI tree; a root screen-space canvas spans the screen (see RectTransform).</summary>
    public sealed class Canvas : Behaviour
    {
        private RenderMode mode;
        public RenderMode renderMode { get => mode; set { mode = value; Relayout(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>The top-most Canvas on this object or above it.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        internal void OnStandInAdded()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            Relayout();
        }

        private void Relayout() { if (transform is RectTransform r) r.Relayout(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Per-graphic draw state; the stand-in never fades or culls on its own.</summary>
    public sealed class CanvasRenderer : Component
    {
        private float alpha = 1f;
        public float GetAlpha() => alpha;
        public bool cull { get; set; }
    }
}
