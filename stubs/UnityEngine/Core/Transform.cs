// Engine stand-in (UnityEngine): Transform, the position, rotation and scale of a GameObject in the hierarchy. A plain stand-in, not the engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    /// <summary>
    /// Local position/rotation/scale relative to the parent; world values are worked out through the
    /// parent chain (point = parent(rotation * (scale * p) + position)).
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform pa;
        internal List<Transform> kids = new List<Transform>();

        protected internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => pa == null ? lp : pa.TransformPoint(lp);
            set => lp = pa == null ? value : pa.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => pa == null ? lr : pa.rotation * lr;
            set => lr = (pa == null ? value : Quaternion.Inverse(pa.rotation) * value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => pa == null ? ls : Vector3.Scale(pa.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent { get => pa; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t.pa != null) t = t.pa; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>
        /// Enumerating a copy means reparenting children inside a foreach still visits each of
        /// them, unlike Unity, whose enumerator reads the live child list by index and can skip
        /// children moved out mid-loop.
        /// </summary>
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public Vector3 TransformPoint(Vector3 p) { Vector3 q = lr * Vector3.Scale(ls, p) + lp; return pa == null ? q : pa.TransformPoint(q); }
        public Vector3 TransformVector(Vector3 v) { Vector3 q = lr * Vector3.Scale(ls, v); return pa == null ? q : pa.TransformVector(q); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformPoint(Vector3 p) => Unscale(Quaternion.Inverse(lr) * ((pa == null ? p : pa.InverseTransformPoint(p)) - lp));
        public Vector3 InverseTransformVector(Vector3 v) => Unscale(Quaternion.Inverse(lr) * (pa == null ? v : pa.InverseTransformVector(v)));

        private Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Matrix4x4 localToWorldMatrix
            => pa == null ? Matrix4x4.TRS(lp, lr, ls) : pa.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 inv = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Unscale(Vector3.one) )
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(lr), Vector3.one) * Matrix4x4.TRS(-lp, Quaternion.identity, Vector3.one);
                return pa == null ? inv : inv * pa.worldToLocalMatrix;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
            => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q;
            else rotation = q * rotation;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.pa) if (t == parent) return true;
            return false;
        }

        /// <summary>The child with this name, or the descendant at this path of names ("A/B").</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.kids.Find(k => k.go.objName == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// A root transform has no sibling order here, so both calls do nothing for it, while Unity
        /// reorders root objects within their scene.
        /// </summary>
        public void SetAsLastSibling() { if (pa != null) { pa.kids.Remove(this); pa.kids.Add(this); } }
        public void SetAsFirstSibling() { if (pa != null) { pa.kids.Remove(this); pa.kids.Insert(0, this); } }
        /// <summary>
        /// Every root reports index 0 here; Unity gives a root its place among the roots of its
        /// scene.
        /// </summary>
        public int GetSiblingIndex() => pa == null ? 0 : pa.kids.IndexOf(this);

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>Moves this under <paramref name="p"/> (null: to the root of its scene), keeping the world pose if asked.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == pa) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: the new parent is a child of " + name); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            GameObject oldRoot = root.go;
            pa?.kids.Remove(this);
            pa = p;
            if (p != null) p.kids.Add(this);
            else go.sceneData = oldRoot.sceneData;
            if (worldPositionStays)
            {
                lp = p == null ? wp : p.InverseTransformPoint(wp);
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            OnStandInParentChanged();
            Engine.SyncTree(go);
        }

        /// <summary>Hook for Transform subclasses (RectTransform re-lays itself out in the new parent).</summary>
        internal virtual void OnStandInParentChanged() { }
    }
}
