// Engine stand-in (UnityEngine): meshes kept as plain arrays (geometry, submeshes, skin, blend shapes). A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>One part for Mesh.CombineMeshes: submesh 0 of the mesh, moved by the matrix.</summary>
    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    /// <summary>
    /// Arrays are never changed in place (every change swaps in a new array), so a member-wise copy
    /// (Object.Instantiate) gives an independent mesh. Getters hand out copies, like the engine.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uv0 = new Vector2[0];
        private int[][] subs = { new int[0] };
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private (string name, float weight, Vector3[] delta)[] shapes = new (string, float, Vector3[])[0];

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(poses); set => poses = Copy(value); }
        public int vertexCount => verts.Length;
        public int blendShapeCount => shapes.Length;

        /// <summary>All submeshes' triangles; setting makes a single submesh.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subs) all.AddRange(s); return all.ToArray(); }
            set => subs = new[] { Copy(value) };
        }

        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                var s = new int[Math.Max(0, value)][];
                for (int i = 0; i < s.Length; i++) s[i] = i < subs.Length ? subs[i] : new int[0];
                subs = s;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "the stand-in keeps UV channel 0 only");
            uv0 = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            var s = (int[][])subs.Clone();
            s[submesh] = triangles.ToArray();
            subs = s;
        }

        internal int[] SubMesh(int index) => subs[index];

        public void MarkDynamic() { }

        public void RecalculateBounds() => bounds = BoundsOf(verts);

        /// <summary>Each vertex gets the normalized sum of its triangles' area-weighted face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = verts[t[i]], f = Vector3.Cross(verts[t[i + 1]] - a, verts[t[i + 2]] - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Appends submesh 0 of every part (moved by its matrix when useMatrices); one submesh, or one per part.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>();
            var parts = new List<int[]>(); var merged = new List<int>();
            foreach (CombineInstance c in combine)
            {
                Mesh m = c.mesh;
                if (m == null) continue;
                Matrix4x4 x = useMatrices ? c.transform : Matrix4x4.identity;
                int start = v.Count;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(x.MultiplyPoint3x4(m.verts[i]));
                    n.Add(i < m.norms.Length ? x.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    u.Add(i < m.uv0.Length ? m.uv0[i] : Vector2.zero);
                }
                int[] tris = Array.ConvertAll(m.subs.Length > 0 ? m.subs[0] : new int[0], i => i + start);
                if (mergeSubMeshes) merged.AddRange(tris); else parts.Add(tris);
            }
            verts = v.ToArray(); norms = n.ToArray(); uv0 = u.ToArray();
            weights = new BoneWeight[0]; poses = new Matrix4x4[0];
            shapes = new (string, float, Vector3[])[0];
            subs = mergeSubMeshes ? new[] { merged.ToArray() } : parts.ToArray();
            RecalculateBounds();
        }

        /// <summary>Adds a blend shape with one frame (the normal and tangent deltas are not kept).</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != verts.Length)
                throw new ArgumentException("blend shape delta count must equal the vertex count");
            if (Array.Exists(shapes, s => s.name == shapeName))
                throw new ArgumentException("blend shape already exists: " + shapeName);
            var s2 = new (string, float, Vector3[])[shapes.Length + 1];
            shapes.CopyTo(s2, 0);
            s2[shapes.Length] = (shapeName, frameWeight, Copy(deltaVertices));
            shapes = s2;
        }

        /// <summary>Vertices with the blend shapes applied at the given weights (weight / frame weight of each delta).</summary>
        internal Vector3[] Posed(float[] shapeWeights)
        {
            Vector3[] v = Copy(verts);
            for (int k = 0; k < shapes.Length && k < shapeWeights.Length; k++)
            {
                float f = shapes[k].weight != 0f ? shapeWeights[k] / shapes[k].weight : 0f;
                if (f != 0f) for (int i = 0; i < v.Length; i++) v[i] += shapes[k].delta[i] * f;
            }
            return v;
        }

        /// <summary>Takes the other mesh's topology and UVs with new vertex positions, then rebuilds normals and bounds.</summary>
        internal void SetBaked(Mesh from, Vector3[] positions)
        {
            verts = positions; uv0 = from.uv0; subs = from.subs; indexFormat = from.indexFormat;
            weights = new BoneWeight[0]; poses = new Matrix4x4[0]; shapes = new (string, float, Vector3[])[0];
            RecalculateNormals(); RecalculateBounds();
        }

        internal static Bounds BoundsOf(IReadOnlyList<Vector3> points)
        {
            if (points.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 lo = points[0], hi = points[0];
            foreach (Vector3 p in points)
            {
                lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
                hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>The axis-aligned box around the 8 moved corners of a box.</summary>
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var corners = new Vector3[8];
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < 8; i++)
                corners[i] = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            return BoundsOf(corners);
        }

        /// <summary>
        /// Geometry for GameObject.CreatePrimitive: Cube is 1 x 1 x 1, Cylinder is 1 across and 2 tall (flat-shaded,
        /// 20 sides), both centred on the origin. Other shapes are not used by the plug-in and get the cube.
        /// </summary>
        internal static Mesh StandInPrimitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
            // A flat face (triangle or quad, corners in order around it), wound so that it faces outward.
            void Face(Vector3 outward, params Vector3[] p)
            {
                int s = v.Count;
                v.AddRange(p);
                for (int i = 0; i < p.Length; i++)
                    u.Add(p.Length == 4 ? new Vector2(i == 1 || i == 2 ? 1f : 0f, i >= 2 ? 1f : 0f) : Vector2.zero);
                bool flip = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), outward) < 0f;
                for (int i = 1; i + 1 < p.Length; i++) { t.Add(s); t.Add(s + (flip ? i + 1 : i)); t.Add(s + (flip ? i : i + 1)); }
            }
            if (type == PrimitiveType.Cylinder)
            {
                const int Sides = 20;
                for (int i = 0; i < Sides; i++)
                {
                    float a0 = i * 2f * Mathf.PI / Sides, a1 = (i + 1) * 2f * Mathf.PI / Sides;
                    Vector3 p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0f, Mathf.Sin(a0) * 0.5f), p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0f, Mathf.Sin(a1) * 0.5f);
                    Face(p0 + p1, p0 + Vector3.down, p1 + Vector3.down, p1 + Vector3.up, p0 + Vector3.up);
                    Face(Vector3.up, Vector3.up, p0 + Vector3.up, p1 + Vector3.up);
                    Face(Vector3.down, Vector3.down, p0 + Vector3.down, p1 + Vector3.down);
                }
            }
            else
            {
                foreach (Vector3 d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 a = Vector3.Cross(d, d.y != 0f ? Vector3.right : Vector3.up), b = Vector3.Cross(d, a);
                    Face(d, (d - a - b) * 0.5f, (d + a - b) * 0.5f, (d + a + b) * 0.5f, (d - a + b) * 0.5f);
                }
            }
            var mesh = new Mesh { name = type.ToString(), verts = v.ToArray(), uv0 = u.ToArray(), subs = new[] { t.ToArray() } };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
