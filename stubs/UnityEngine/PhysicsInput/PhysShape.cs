// Engine stand-in (UnityEngine): the world-space shape geometry behind the physics stand-in. A plain stand-in, not the engine.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A convex world shape: an oriented box (box=true) or a capsule, i.e. the points within r of
    /// segment a-b (a sphere when a==b, a ray or point when r==0). Queries work on the distance to the
    /// shape, which is convex, so minimum and first contact along a line are found by search.
    /// </summary>
    internal struct PhysShape
    {
        public bool box;
        public Vector3 c, half, a, b;
        public Quaternion rot;
        public float r;

        public static PhysShape Box(Vector3 center, Vector3 half, Quaternion rot) =>
            new PhysShape { box = true, c = center, half = Abs(half), rot = rot };
        public static PhysShape Capsule(Vector3 a, Vector3 b, float r) => new PhysShape { a = a, b = b, r = Math.Abs(r) };

        /// <summary>A box collider's shape: local center/size through the transform.</summary>
        public static PhysShape Box(Transform t, Vector3 center, Vector3 size) =>
            Box(t.TransformPoint(center), Vector3.Scale(size * 0.5f, t.lossyScale), t.rotation);

        /// <summary>A capsule collider's shape: local center, radius, height along axis dir (0 x, 1 y, 2 z).</summary>
        public static PhysShape Capsule(Transform t, Vector3 center, float radius, float height, int dir)
        {
            Vector3 s = Abs(t.lossyScale), axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float along = dir == 0 ? s.x : dir == 2 ? s.z : s.y;
            float rs = dir == 0 ? Math.Max(s.y, s.z) : dir == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float r = radius * rs, h = Math.Max(0f, height * along * 0.5f - r);
            Vector3 mid = t.TransformPoint(center), w = t.rotation * axis * h;
            return Capsule(mid - w, mid + w, r);
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        static float Clamp(float v, float m) => v < -m ? -m : v > m ? m : v;

        public Vector3 Closest(Vector3 p)
        {
            if (box)
            {
                Vector3 l = Quaternion.Inverse(rot) * (p - c);
                return c + rot * new Vector3(Clamp(l.x, half.x), Clamp(l.y, half.y), Clamp(l.z, half.z));
            }
            Vector3 q = OnSegment(a, b, p), d = p - q;
            float m = d.magnitude;
            return m <= r ? p : q + d * (r / m);
        }

        public float Dist(Vector3 p) => (p - Closest(p)).magnitude;

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
        }

        public Bounds Bounds
        {
            get
            {
                if (!box) { var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.extents += Vector3.one * r; return bb; }
                Vector3 x = rot * Vector3.right * half.x, y = rot * Vector3.up * half.y, z = rot * Vector3.forward * half.z;
                return new Bounds(c, (Abs(x) + Abs(y) + Abs(z)) * 2f);
            }
        }

        /// <summary>Golden-section search for the minimum of a convex function on [lo, hi].</summary>
        internal static float ArgMin(Func<float, float> f, float lo, float hi, int steps = 48)
        {
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < steps && hi - lo > 1e-6f; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>Parameter (0..1) of the point of segment p-q nearest to this shape.</summary>
        public float SegParam(Vector3 p, Vector3 q)
        {
            if ((q - p).sqrMagnitude < 1e-12f) return 0f;
            var self = this;
            return ArgMin(s => self.Dist(p + (q - p) * s), 0f, 1f, 32);
        }

        public float SegDist(Vector3 p, Vector3 q) => Dist(p + (q - p) * SegParam(p, q));

        /// <summary>Whether the query shape q overlaps this shape.</summary>
        public bool Overlaps(PhysShape q)
        {
            if (box && q.box) return BoxBox(this, q);
            return q.box ? q.SegDist(a, b) <= r + 1e-5f : SegDist(q.a, q.b) <= q.r + 1e-5f;
        }

        static bool BoxBox(PhysShape A, PhysShape B)
        {
            Vector3[] ax = { A.rot * Vector3.right, A.rot * Vector3.up, A.rot * Vector3.forward,
                             B.rot * Vector3.right, B.rot * Vector3.up, B.rot * Vector3.forward };
            Vector3 d = B.c - A.c;
            bool Apart(Vector3 l) => l.sqrMagnitude > 1e-8f && Math.Abs(Vector3.Dot(d, l)) >
                Proj(ax, 0, A.half, l) + Proj(ax, 3, B.half, l) + 1e-5f;
            for (int i = 0; i < 6; i++) if (Apart(ax[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 3; j < 6; j++) if (Apart(Vector3.Cross(ax[i], ax[j]))) return false;
            return true;
        }

        static float Proj(Vector3[] ax, int o, Vector3 h, Vector3 l) =>
            Math.Abs(Vector3.Dot(ax[o], l)) * h.x + Math.Abs(Vector3.Dot(ax[o + 1], l)) * h.y + Math.Abs(Vector3.Dot(ax[o + 2], l)) * h.z;

        /// <summary>
        /// First distance t in [0, max] at which the capsule (p, q, radius) moved along dir touches this
        /// shape; t = 0 when it starts touching or inside.
        /// </summary>
        public bool Cast(Vector3 p, Vector3 q, float radius, Vector3 dir, float max, out float t)
        {
            t = 0f;
            Bounds bb = Bounds;
            Vector3 m = (p + q) * 0.5f, grow = Abs(q - p) * 0.5f + Vector3.one * radius;
            if (!Slab(m, dir, bb.min - grow, bb.max + grow, out float t0, out float t1)) return false;
            t0 = Math.Max(t0, 0f); t1 = Math.Min(t1, max);
            if (t0 > t1) return false;
            var self = this;
            float F(float s) => self.SegDist(p + dir * s, q + dir * s);
            float eps = radius + 1e-5f;
            if (F(t0) <= eps) { t = t0; return true; }
            float lo = t0, hi = ArgMin(F, t0, t1);
            if (F(hi) > eps) return false;
            for (int i = 0; i < 40; i++) { float mid = (lo + hi) * 0.5f; if (F(mid) <= eps) hi = mid; else lo = mid; }
            t = hi;
            return true;
        }

        /// <summary>Ray (origin o, direction d) against an axis-aligned box: entry and exit distances.</summary>
        static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t0, out float t1)
        {
            t0 = float.NegativeInfinity; t1 = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float u = (min[i] - o[i]) / d[i], v = (max[i] - o[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(u, v)); t1 = Math.Min(t1, Math.Max(u, v));
            }
            return t0 <= t1;
        }
    }
}
