// Engine stand-in (UnityEngine): Rigidbody, moved plainly each physics step (gravity, drag, sweep against solids). A plain stand-in, not the engine.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        Vector3 v, accel;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 velocity { get => v; set => v = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal void OnStandInAdded() => Physics.Ensure();

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) accel += force / mass;
            else if (mode == ForceMode.Acceleration) accel += force;
            else v += mode == ForceMode.Impulse ? force / mass : force;
        }

        /// <summary>One physics step: gravity and forces, drag, constraints, then a move that stops at solids.</summary>
        internal void Step(float dt)
        {
            if (isKinematic) { accel = Vector3.zero; return; }
            v += (accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            accel = Vector3.zero;
            v *= 1f / (1f + drag * dt);
            RigidbodyConstraints k = constraints;
            v = new Vector3(Has(k, 2) ? 0f : v.x, Has(k, 4) ? 0f : v.y, Has(k, 8) ? 0f : v.z);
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

        static bool Has(RigidbodyConstraints k, int bit) => ((int)k & bit) != 0;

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
