// Engine stand-in (UnityEngine): Rigidbody, moved plainly each physics step (gravity, sweep against solids). A plain stand-in, not the engine.
using System;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        Vector3 v;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 velocity { get => v; set => v = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal void OnStandInAdded() => Physics.Ensure();

        /// <summary>One physics step: gravity, then a move that stops at solids.</summary>
        internal void Step(float dt)
        {
            if (isKinematic) return;
            if (useGravity) v += Physics.gravity * dt;
            Vector3 d = v * dt;
            float len = d.magnitude;
            if (len > 1e-6f && Solid(out Bounds b))
            {
                // The body sweeps as the largest sphere inside its bounds.
                float r = Math.Max(0.01f, Math.Min(b.extents.x, Math.Min(b.extents.y, b.extents.z)));
                if (Physics.Sweep(this, b.center, b.center, r, d / len, len, out RaycastHit hit))
                {
                    d = d / len * Math.Max(0f, hit.distance - 0.005f);
                    v -= hit.normal * Math.Min(0f, Vector3.Dot(v, hit.normal));
                }
            }
            transform.position += d;
        }

        bool Solid(out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.Live || c.isTrigger || c.attachedRigidbody != this) continue;
                if (any) b.Encapsulate(c.bounds); else b = c.bounds;
                any = true;
            }
            return any;
        }
    }
}
