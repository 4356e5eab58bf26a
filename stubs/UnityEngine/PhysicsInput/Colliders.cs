// Engine stand-in (UnityEngine): colliders, ray hits and the character controller, shaped from the transform. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        /// <summary>Colliders this one passes through (Physics.IgnoreCollision).</summary>
        internal HashSet<Collider> ignored;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Shape.Bounds;
        internal bool Live => this && enabled && gameObject.activeInHierarchy;

        internal virtual PhysShape Shape => PhysShape.Capsule(transform.position, transform.position, 0f);

        bool added;

        /// <summary>A new collider wraps the object's mesh (clones keep their copied shape); ignore pairs are not copied.</summary>
        internal void OnStandInAdded()
        {
            Physics.Ensure();
            Physics.colliders.Add(this);
            ignored = null;
            if (added) return;
            added = true;
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Fit(mf.sharedMesh);
        }

        internal virtual void Fit(Mesh mesh) { }

        public Vector3 ClosestPoint(Vector3 position) => Shape.Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = ray.direction.normalized;
            PhysShape s = Shape;
            if (d == Vector3.zero || !s.Cast(ray.origin, ray.origin, 0f, d, maxDistance, out float t) || t <= 0f) return false;
            hitInfo = Physics.MakeHit(this, s, ray.origin, ray.origin, d, t);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override PhysShape Shape => PhysShape.Box(transform, center, size);
        internal override void Fit(Mesh mesh) { center = mesh.bounds.center; size = mesh.bounds.size; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override PhysShape Shape => PhysShape.Capsule(transform, center, radius, 0f, 1);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        internal override PhysShape Shape => PhysShape.Capsule(transform, center, radius, height, direction);
    }

    /// <summary>Collides as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override PhysShape Shape => sharedMesh == null ? base.Shape
            : PhysShape.Box(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
        internal override void Fit(Mesh mesh) => sharedMesh = mesh;
    }

    /// <summary>
    /// An upright capsule moved by Move: it slides along solid colliders it runs into, steps up
    /// ledges no higher than stepOffset, and is grounded when the last move ended on a floor.
    /// </summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        public Vector3 velocity { get; private set; }
        internal override PhysShape Shape => PhysShape.Capsule(transform, center, radius, height, 1);

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            Vector3 start = transform.position;
            CollisionFlags f = Slide(motion);
            if ((f & CollisionFlags.Sides) != 0 && stepOffset > 0f && motion.y <= 0f && isGrounded)
            {
                // Try the move again from stepOffset higher, then settle onto the ledge.
                Vector3 slid = transform.position;
                transform.position = start;
                Vector3 flat = new Vector3(motion.x, 0f, motion.z);
                if (Slide(Vector3.up * stepOffset) == CollisionFlags.None && (Slide(flat) & CollisionFlags.Sides) == 0)
                    f = Slide(Vector3.down * (stepOffset - motion.y), true) | (f & ~CollisionFlags.Sides);
                else transform.position = slid;
            }
            collisionFlags = f;
            isGrounded = (f & CollisionFlags.Below) != 0;
            velocity = (transform.position - start) / Math.Max(Time.deltaTime, 1e-4f);
            return f;
        }

        /// <summary>Moves until blocked, sliding along what it hits; a drop (settling after a step up) stops on the first hit.</summary>
        CollisionFlags Slide(Vector3 motion, bool drop = false)
        {
            CollisionFlags f = CollisionFlags.None;
            float cosSlope = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int i = 0; i < 4 && motion.magnitude > 0.001f; i++)
            {
                float len = motion.magnitude;
                Vector3 dir = motion / len;
                PhysShape s = Shape;
                if (!Physics.Sweep(this, s.a, s.b, s.r, dir, len + 0.01f, out RaycastHit hit)) { transform.position += motion; break; }
                float go = Math.Min(len, Math.Max(0f, hit.distance - 0.01f));
                transform.position += dir * go;
                if (drop) return CollisionFlags.Below;
                Vector3 n = hit.normal;
                CollisionFlags side = n.y >= cosSlope ? CollisionFlags.Below : n.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                f |= side;
                // A ledge low enough to step onto stops the slide; Move then steps up.
                if (side == CollisionFlags.Sides && hit.point.y - (Math.Min(s.a.y, s.b.y) - s.r) <= stepOffset) break;
                motion -= dir * go;
                // On ground the rest of the fall is spent (no sliding down walkable slopes).
                if (side == CollisionFlags.Below) motion.y = 0f;
                motion -= n * Math.Min(0f, Vector3.Dot(motion, n));
            }
            return f;
        }
    }
}
