// Engine stand-in (UnityEngine): Physics queries over the live colliders, the physics step and trigger messages. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        const float Inf = float.PositiveInfinity;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Per layer, the layers it collides with (the project's layer settings: players pass through props).</summary>
        static readonly int[] layerMatrix = Enumerable.Range(0, 32).Select(l => l == 3 ? ~(1 << 6) : l == 6 ? ~(1 << 3) : -1).ToArray();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static Physics() => Engine.PhysicsStep += Step;
        internal static void Ensure() { }

        // ---- rays and casts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        /// <summary>
        /// The hits come back sorted nearest first here, while Unity makes no promise about their
        /// order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Fill(Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        /// <summary>
        /// For colliders the sphere already overlaps, this stub gives distance 0 but takes the
        /// point and normal from the nearest surface. Unity instead gives a zero point and a normal
        /// opposite to the sweep direction.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Fill(Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Overlap(PhysShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Fill(Overlap(PhysShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Fill(Overlap(PhysShape.Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Fill(Overlap(PhysShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Overlap(PhysShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Overlap(PhysShape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        // ---- pairs and settings ----
        /// <summary>The two colliders pass through each other (moves and trigger messages; queries still see both).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            Pair(collider1, collider2, ignore);
            Pair(collider2, collider1, ignore);
        }

        static void Pair(Collider a, Collider b, bool ignore)
        {
            if (ignore) (a.ignored ??= new HashSet<Collider>()).Add(b);
            else a.ignored?.Remove(b);
        }

        /// <summary>Transforms are read live, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        // ---- the machinery ----
        /// <summary>Every collider made so far (dead ones are dropped as they are met).</summary>
        internal static readonly List<Collider> colliders = new List<Collider>();

        internal static List<Collider> Live()
        {
            colliders.RemoveAll(c => !c);
            return colliders.FindAll(c => c.Live);
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q) => (mask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == Global && queriesHitTriggers);

        /// <summary>
        /// The layer collision matrix is a fixed table in this stub: layers 3 and 6 pass through
        /// each other and every other pair collides. Unity reads it from the physics settings.
        /// </summary>
        static bool Collides(Collider a, Collider b) =>
            (layerMatrix[a.gameObject.layer & 31] & (1 << b.gameObject.layer)) != 0
            && (a.ignored == null || !a.ignored.Contains(b));

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>All hits of the capsule (a, b, r) moved along direction, nearest first; a ray (r = 0) skips colliders it starts in.</summary>
        static List<RaycastHit> Cast(Vector3 a, Vector3 b, float r, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Live())
            {
                if (!Passes(c, mask, q)) continue;
                PhysShape s = c.Shape;
                if (s.Cast(a, b, r, dir, max, out float t) && (t > 0f || r > 0f)) hits.Add(MakeHit(c, s, a, b, dir, t));
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static List<Collider> Overlap(PhysShape query, int mask, QueryTriggerInteraction q)
        {
            Bounds qb = query.Bounds;
            return Live().Where(c => Passes(c, mask, q) && qb.Intersects(c.bounds) && c.Shape.Overlaps(query)).ToList();
        }

        internal static RaycastHit MakeHit(Collider c, PhysShape s, Vector3 a, Vector3 b, Vector3 dir, float t)
        {
            Vector3 p = a + (b - a) * s.SegParam(a + dir * t, b + dir * t) + dir * t, point = s.Closest(p), n = p - point;
            if (n.sqrMagnitude < 1e-8f) { Vector3 back = p - dir * 1e-3f; n = back - s.Closest(back); }
            return new RaycastHit { collider = c, distance = t, point = point, normal = n.sqrMagnitude < 1e-12f ? -dir : n.normalized };
        }

        /// <summary>
        /// Nearest solid collider that the capsule (a, b, r) of self would run into when moved by dir * dist.
        /// Self's own hierarchy, ignored pairs and layers that don't collide are passed through, and so is
        /// anything it already sits deep inside or is moving away from.
        /// </summary>
        internal static bool Sweep(Component self, Vector3 a, Vector3 b, float r, Vector3 dir, float dist, out RaycastHit hit)
        {
            hit = default;
            Collider[] own = self.GetComponentsInChildren<Collider>();
            foreach (Collider c in Live())
            {
                if (c.isTrigger || c.transform.IsChildOf(self.transform) || own.Any(o => !Collides(o, c))) continue;
                PhysShape s = c.Shape;
                if (!s.Cast(a, b, r, dir, dist, out float t) || hit.collider != null && t >= hit.distance) continue;
                RaycastHit h = MakeHit(c, s, a, b, dir, t);
                if (t <= 0f && (s.SegDist(a, b) < 1e-4f || Vector3.Dot(h.normal, dir) >= 0f)) continue;
                hit = h;
            }
            return hit.collider != null;
        }

        static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) if (rb.gameObject.activeInHierarchy) rb.Step(dt);
            AI.NavMeshAgent.StepAll(dt);
            // Only trigger messages are sent. Unity also sends OnCollisionEnter, OnCollisionStay
            // and OnCollisionExit for solid contacts, which never happens in this stub.
            Triggers();
        }

        /// <summary>Trigger pairs (one side a trigger, one side a body or controller) are compared with the last step's.</summary>
        static void Triggers()
        {
            List<Collider> all = Live();
            PhysShape[] shape = all.Select(c => c.Shape).ToArray();
            Bounds[] box = shape.Select(s => s.Bounds).ToArray();
            Rigidbody[] body = all.Select(c => c.attachedRigidbody).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
            {
                Collider a = all[i];
                if (body[i] == null && !(a is CharacterController)) continue;
                for (int j = 0; j < all.Count; j++)
                {
                    Collider b = all[j];
                    if (i == j || !a.isTrigger && !b.isTrigger || !box[i].Intersects(box[j]) || b.gameObject == a.gameObject
                        || body[i] != null && body[j] == body[i] || now.Contains((b, a)) || !Collides(a, b) || !shape[j].Overlaps(shape[i])) continue;
                    now.Add((a, b));
                }
            }
            foreach (var (a, b) in now)
                Send(a, b, touching.Contains((a, b)) || touching.Contains((b, a)) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var (a, b) in touching)
                if (!now.Contains((a, b)) && !now.Contains((b, a))) Send(a, b, "OnTriggerExit");
            touching = now;
        }

        static void Send(Collider a, Collider b, string message)
        {
            if (!a || !b) return;
            Engine.SendMessage(a.gameObject, message, b);
            Engine.SendMessage(b.gameObject, message, a);
        }
    }
}
