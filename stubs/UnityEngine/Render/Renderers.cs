// Engine stand-in (UnityEngine, UnityEngine.Rendering): renderers, mesh filters and render settings; nothing is drawn. A plain stand-in, not the engine.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers keep their materials and settings and draw nothing. A renderer's world bounds take
    /// the box from its LocalBounds override and move it by localToWorldMatrix. That box is the
    /// MeshFilter mesh's bounds, the skinned renderer's set box or mesh bounds, or the line's
    /// points; a world-space line uses its points directly. BakeMesh writes blend shapes and bone
    /// skinning into a target mesh. The enums hold only some engine values: ShadowCastingMode here
    /// has Off and On, whereas Unity also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineAlignment { View, TransformZ }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Keeps its materials and settings; bounds come from the local geometry and the transform.</summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { var m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; m[0] = value; materials = m; }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int rendererPriority { get; set; }

        /// <summary>Nothing is culled here: an enabled renderer on an active object counts as seen.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>World-space box; a renderer without geometry gives an empty box at its position.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds? LocalBounds() => null;

        internal virtual Bounds WorldBounds()
        {
            Bounds? local = LocalBounds();
            return local.HasValue ? Mesh.Transformed(local.Value, localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] shapeWeights = new float[0];
        private Bounds? local;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }

        /// <summary>The box set here, else the mesh's own bounds.</summary>
        public Bounds localBounds
        {
            get => local ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => local = value;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= shapeWeights.Length) Array.Resize(ref shapeWeights, index + 1);
            shapeWeights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index < shapeWeights.Length ? shapeWeights[index] : 0f;

        internal override Bounds? LocalBounds() => sharedMesh != null || local.HasValue ? localBounds : null;

        /// <summary>
        /// Writes the current pose into the mesh, in this renderer's local space: blend shapes at their weights,
        /// then linear skinning by the bones (bone matrix x bind pose) when the mesh has weights for them.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            Mesh source = sharedMesh;
            if (source == null || mesh == null) return;
            Vector3[] v = source.Posed(shapeWeights);
            BoneWeight[] w = source.boneWeights;
            Matrix4x4[] poses = source.bindposes;
            Transform[] b = bones ?? new Transform[0];
            if (b.Length > 0 && w.Length == v.Length && poses.Length == b.Length)
            {
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[b.Length];
                for (int i = 0; i < b.Length; i++) skin[i] = b[i] != null ? toLocal * b[i].localToWorldMatrix * poses[i] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight x = w[i];
                    Vector3 p = v[i];
                    v[i] = skin[x.boneIndex0].MultiplyPoint3x4(p) * x.weight0 + skin[x.boneIndex1].MultiplyPoint3x4(p) * x.weight1
                         + skin[x.boneIndex2].MultiplyPoint3x4(p) * x.weight2 + skin[x.boneIndex3].MultiplyPoint3x4(p) * x.weight3;
                }
            }
            mesh.SetBaked(source, v);
        }
    }

    /// <summary>Keeps its points and widths.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = { Vector3.zero, Vector3.forward };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int positionCount
        {
            get => points.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        internal override Bounds? LocalBounds() => points.Length > 0 ? Mesh.BoundsOf(points) : null;

        internal override Bounds WorldBounds() =>
            useWorldSpace && points.Length > 0 ? Mesh.BoundsOf(points) : base.WorldBounds();
    }
}
