// Engine stand-in (UnityEngine, UnityEngine.Rendering.HighDefinition): materials, shaders and the HDRP material helpers. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader is a name and the property names it declares (for the few built-in names the plug-in asks for).</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string> Declared = new()
        {
            ["HDRP/Lit"] = "_BaseColor _BaseColorMap _Metallic _Smoothness _NormalMap _MaskMap _DetailMap _EmissiveColor _EmissiveColorMap " +
                "_EmissiveColorLDR _UseEmissiveIntensity _BentNormalMap _HeightMap _CoatMaskMap _SpecularColorMap _ThicknessMap " +
                "_DoubleSidedEnable _SurfaceType _BlendMode _AlphaCutoffEnable _AlphaCutoff",
            ["HDRP/Unlit"] = "_UnlitColor _UnlitColorMap _EmissiveColor _EmissiveColorMap _DoubleSidedEnable _SurfaceType _BlendMode _AlphaCutoffEnable _AlphaCutoff",
            ["Standard"] = "_Color _MainTex _Metallic _Glossiness _BumpMap _EmissionColor _EmissionMap _Cutoff",
            ["Unlit/Color"] = "_Color",
        };
        private static readonly Dictionary<string, Shader> Found = new();
        private readonly HashSet<string> properties;

        private Shader(string shaderName)
        {
            name = shaderName;
            properties = new HashSet<string>((Declared.TryGetValue(shaderName, out string p) ? p : "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The one shader of that name (made on first request); null for a null name.</summary>
        public static Shader Find(string name) =>
            name == null ? null : Found.TryGetValue(name, out Shader s) ? s : Found[name] = new Shader(name);

        internal bool Declares(string property) => properties.Contains(property);
    }

    /// <summary>Keeps its shader, property values, keywords and render queue.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader ?? throw new ArgumentNullException(nameof(shader));

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>True when the shader declares the property or a value was set under that name.</summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.Declares(name));

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>Surface and alpha-clip switches: a float property, a keyword, and the render queue that follows them.</summary>
    public static class HDMaterial
    {
        private static void Switch(Material m, string property, string keyword, bool on)
        {
            m.SetFloat(property, on ? 1f : 0f);
            if (on) m.EnableKeyword(keyword); else m.DisableKeyword(keyword);
            ValidateMaterial(m);
        }

        public static void SetSurfaceType(Material material, bool transparent) => Switch(material, "_SurfaceType", "_SURFACE_TYPE_TRANSPARENT", transparent);
        public static void SetAlphaClipping(Material material, bool value) => Switch(material, "_AlphaCutoffEnable", "_ALPHATEST_ON", value);
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);

        /// <summary>Sets the queue from the keywords: transparent 3000, alpha test 2450, opaque 2000.</summary>
        public static bool ValidateMaterial(Material material)
        {
            material.renderQueue = material.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") ? 3000
                : material.IsKeywordEnabled("_ALPHATEST_ON") ? 2450 : 2000;
            return true;
        }
    }
}
