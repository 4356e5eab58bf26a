/*
 * Builds in-game visuals for the mod's items from OBJ meshes and PNG textures resolved through
 * AssetPaths. Load parses each model once and caches its mesh, one material per usemtl group and,
 * for the curled horn, per-vertex morph deltas. GetMaterial caches materials so models that map to
 * the same texture share one. The Try methods attach these shared assets under new child objects
 * and wire up the main renderer and any light or animator. On failure they log a warning and
 * return false or null so the caller can fall back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LethalGoHome;

internal static class GameVisuals
{
    /// <summary>
    /// Cached result of Load: the shared mesh, materials in submesh order, and morph deltas matched
    /// one to one with mesh vertices (null when the model has no morph file).
    /// </summary>
    private sealed class Model
    {
        public Mesh mesh;
        public Material[] materials;
        public Vector3[] morphDeltas;
    }

    /// <summary>
    /// Models keyed by asset base name. An entry is added only after a successful load, so a
    /// failing model is parsed again on every call.
    /// </summary>
    private static readonly Dictionary<string, Model> models = new();
    /// <summary>
    /// Materials keyed by texture name, or by "tank_" plus the OBJ material for the tank, and
    /// shared by every model that maps to the same key.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new();
    /// <summary>
    /// Wheel offsets in the unscaled cart model space, in the same order as cart_wheel_0 to
    /// cart_wheel_3. TryCart scales their Y by the configured cart height.
    /// </summary>
    private static readonly Vector3[] wheelPositions =
    {
        new Vector3(0.300512f, 0.004465f, -0.002912f),
        new Vector3(-0.292286f, 0.004464f, -0.002912f),
        new Vector3(0.142039f, -0.015339f, 0.603612f),
        new Vector3(-0.142205f, -0.01534f, 0.603612f)
    };

    private static string Asset(string name) => AssetPaths.Resolve(name);
    /// <summary>
    /// Uses the invariant culture so decimals written with a dot parse the same under any system
    /// locale.
    /// </summary>
    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a Wavefront OBJ, reading only v, vt, usemtl and f lines; normals are recomputed
    /// rather than read.
    /// </summary>
    private static Model Load(string name)
    {
        if (models.TryGetValue(name, out Model cached)) return cached;

        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var meshPositions = new List<Vector3>();
        var meshUvs = new List<Vector2>();
        var morphDeltas = new List<Vector3>();
        Vector3[] basisMorph = null;
        // Only the curled horn has a morph file: an int count followed by count XYZ floats, one
        // per OBJ position. If the file is missing, the model simply has no morph data.
        if (name == "brass_curled")
        {
            string deltaPath = Asset(Path.Combine("Collector", "collector_horn_morph.bin"));
            if (File.Exists(deltaPath))
            {
                using var r = new BinaryReader(File.OpenRead(deltaPath));
                int count = r.ReadInt32();
                // The length must match exactly, so trailing or missing bytes are rejected: for
                // example, a count of 10 needs 4 + 10 * 12 = 124 bytes.
                if (count < 1 || count > 100000 || r.BaseStream.Length != 4L + count * 12L)
                    throw new InvalidDataException("Invalid Collector horn morph");
                basisMorph = new Vector3[count];
                for (int i = 0; i < count; ++i)
                    basisMorph[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
        }
        // Maps each face token string, such as "4/7", to one mesh vertex. A position reused with a
        // different UV becomes a separate vertex, while identical tokens share one.
        var seen = new Dictionary<string, int>();
        var groups = new Dictionary<string, List<int>>();
        // groups holds triangle indices per material, and order records the order in which
        // materials first appear, which fixes both the submesh order and the material order.
        var order = new List<string>();
        // Faces that come before any usemtl line go to a group named "none".
        string material = "none";
        foreach (string raw in File.ReadLines(Asset(name + ".obj")))
        {
            string[] p = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            if (p[0] == "v") positions.Add(new Vector3(Number(p[1]), Number(p[2]), Number(p[3])));
            else if (p[0] == "vt")
            {
                float v = Number(p[2]);
                // The lightbulb's V coordinate is flipped; other models keep their UVs as written.
                uvs.Add(new Vector2(Number(p[1]), name == "lightbulb" ? 1f - v : v));
            }
            else if (p[0] == "usemtl") material = p[1];
            else if (p[0] == "f")
            {
                // The lightbulb's material_3 faces are dropped, so that group never becomes a
                // submesh.
                if (name == "lightbulb" && material == "material_3") continue;
                if (!groups.TryGetValue(material, out var tris)) { tris = new List<int>(); groups[material] = tris; order.Add(material); }
                var face = new List<int>();
                for (int i = 1; i < p.Length; ++i)
                {
                    if (!seen.TryGetValue(p[i], out int idx))
                    {
                        string[] part = p[i].Split('/');
                        int pi = int.Parse(part[0], CultureInfo.InvariantCulture) - 1;
                        // A token with no texture index, such as "5" or "5//2", gets ti = -1 and a
                        // zero UV.
                        int ti = part.Length > 1 && part[1].Length > 0 ? int.Parse(part[1], CultureInfo.InvariantCulture) - 1 : -1;
                        idx = meshPositions.Count;
                        seen[p[i]] = idx;
                        meshPositions.Add(positions[pi]);
                        meshUvs.Add(ti >= 0 ? uvs[ti] : Vector2.zero);
                        // Deltas are appended in step with meshPositions, so a split vertex
                        // repeats the delta of its OBJ position.
                        if (basisMorph != null)
                        {
                            if (pi >= basisMorph.Length) throw new InvalidDataException("Collector horn morph vertex mismatch");
                            morphDeltas.Add(basisMorph[pi]);
                        }
                    }
                    face.Add(idx);
                }
                // Fan triangulation from the first corner: a quad a b c d gives triangles a b c
                // and a c d. A face with fewer than three corners adds nothing.
                for (int i = 1; i + 1 < face.Count; ++i) { tris.Add(face[0]); tris.Add(face[i]); tris.Add(face[i + 1]); }
            }
        }
        // Throws instead of building an empty mesh so the Try callers fall back; this also covers
        // an OBJ whose faces were all skipped.
        if (meshPositions.Count == 0 || order.Count == 0) throw new InvalidDataException("Empty model: " + name);

        // 16-bit indices address only 65535 vertices, so larger meshes switch to 32-bit indices.
        var mesh = new Mesh
        {
            name = name,
            indexFormat = meshPositions.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
        };
        mesh.SetVertices(meshPositions);
        mesh.SetUVs(0, meshUvs);
        mesh.subMeshCount = order.Count;
        for (int i = 0; i < order.Count; ++i) mesh.SetTriangles(groups[order[i]], i);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var mats = new Material[order.Count];
        // Material i belongs to submesh i because both follow the order list.
        for (int i = 0; i < order.Count; ++i) mats[i] = GetMaterial(name, order[i]);
        return models[name] = new Model { mesh = mesh, materials = mats, morphDeltas = basisMorph != null ? morphDeltas.ToArray() : null };
    }

    /// <summary>
    /// Maps a model's OBJ material to a cached material. The tank gets flat colours and a few names
    /// become untextured solid materials. The rest load a PNG and are set up as opaque,
    /// alpha-clipped or transparent depending on the image's alpha.
    /// </summary>
    private static Material GetMaterial(string model, string material)
    {
        if (model == "verminator_tank")
        {
            string key = "tank_" + material;
            if (!materials.TryGetValue(key, out Material shared))
            {
                // The tank's material_0 gets the darker green; every other tank material shares
                // the lighter one.
                Color c = material == "material_0" ? new Color(0.045f, 0.07f, 0.035f) : new Color(0.16f, 0.42f, 0.055f);
                materials[key] = shared = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "RGH_" + key, c, 0.35f, 0.4f);
            }
            return shared;
        }
        // Example: the lightbulb's material_2 keeps the suffix after "material_" and resolves to
        // bulb_2.png. Brass models send material_5 to the bell texture and material_3 or
        // material_4 to the untextured brass material.
        string textureName = model == "juice_pouch"
            ? material == "material_0" ? "juice_pouch_base.png" : material == "material_1" ? "juice_pouch_label.png" : "juice_straw"
            : model == "wind_straight" ? "wind_solid"
            : model.StartsWith("brass_") ? material == "material_5" ? "brass_bell.png" : (material == "material_3" || material == "material_4") ? "brass_solid" : "brass_main.png"
            : model == "lightbulb" ? "bulb_" + material["material_".Length..] + ".png"
            : model.StartsWith("cart_") ? material == "material_2" ? "cart_grid.png" : "cart_color.png"
            : "reactor_" + material;
        // Because the cache is keyed by texture name, brass models that use brass_main.png share
        // one material instance.
        if (materials.TryGetValue(textureName, out Material shared2)) return shared2;
        if (textureName == "juice_straw")
            return materials[textureName] = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "RGH_JuiceStraw", new Color(0.82f, 0.82f, 0.82f), 0f, 0.3f);
        if (textureName == "wind_solid")
            return materials[textureName] = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "RGH_WindSolid", new Color(0.09f, 0.085f, 0.08f), 0.2f, 0.55f);
        if (textureName == "brass_solid")
            return materials[textureName] = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "RGH_BrassSolid", Color.white, 0.25f, 0.4f);
        // The 2x2 size is only a starting point; LoadImage resizes the texture to fit the image.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = textureName, wrapMode = TextureWrapMode.Repeat };
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(Asset(textureName)))) throw new InvalidDataException("Invalid texture: " + textureName);
        var m = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "RGH_" + textureName, Color.white, 0f, 0.35f);
        // Both the HDRP and the legacy property names are set when present, so the texture applies
        // whichever base material FindVanillaLitMaterial returns.
        if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        // bulb_0 drops its texture and becomes a faint, warm, double-sided, emissive transparent
        // material. It returns before the alpha check below.
        if (textureName == "bulb_0.png")
        {
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", null);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1f, 0.93f, 0.72f, 0.28f));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.92f);
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
            ReactorVisuals.Emissive(m, new Color(1f, 0.78f, 0.38f) * 0.5f);
            // SetSurfaceType with true makes the material transparent, and _BlendMode 0 selects
            // alpha blending. ValidateMaterial then reapplies keywords and passes for the changed
            // properties.
            UnityEngine.Rendering.HighDefinition.HDMaterial.SetSurfaceType(m, true);
            if (m.HasProperty("_BlendMode")) m.SetFloat("_BlendMode", 0f);
            UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(m);
            return materials[textureName] = m;
        }
        // bulb_2 gets a much stronger emission than bulb_0's tint but still goes through the alpha
        // check below.
        if (textureName == "bulb_2.png") ReactorVisuals.Emissive(m, new Color(1f, 0.72f, 0.3f) * 10f);
        // More than 5% of pixels with alpha under 128 marks the texture as see-through; for a
        // 256x256 image that means 3277 or more such pixels.
        if (ClearFraction(tex) > 0.05f)
        {
            bool bulbGlass = textureName == "bulb_3.png";
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
            // bulb_3 is blended as transparent glass. Other cutout textures use alpha clipping,
            // with a 0.25 threshold for bulb textures and 0.5 elsewhere.
            if (bulbGlass)
            {
                UnityEngine.Rendering.HighDefinition.HDMaterial.SetSurfaceType(m, true);
                if (m.HasProperty("_BlendMode")) m.SetFloat("_BlendMode", 0f);
            }
            else
            {
                UnityEngine.Rendering.HighDefinition.HDMaterial.SetAlphaClipping(m, true);
                UnityEngine.Rendering.HighDefinition.HDMaterial.SetAlphaCutoff(m, textureName.StartsWith("bulb_") ? 0.25f : 0.5f);
            }
            UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(m);
        }
        return materials[textureName] = m;
    }

    /// <summary>
    /// Returns the share of pixels whose alpha is below 128 of 255. An empty pixel array counts as
    /// fully opaque.
    /// </summary>
    private static float ClearFraction(Texture2D tex)
    {
        Color32[] pixels = tex.GetPixels32();
        if (pixels.Length == 0) return 0f;
        int clear = 0;
        for (int i = 0; i < pixels.Length; ++i) if (pixels[i].a < 128) ++clear;
        return (float)clear / pixels.Length;
    }

    /// <summary>
    /// Treats a material as see-through when its render queue is 2450 or later or when an
    /// alpha-test or transparent-surface keyword is on.
    /// </summary>
    internal static bool SeeThrough(Material m) =>
        m != null && (m.renderQueue >= 2450 || m.IsKeywordEnabled("_ALPHATEST_ON") || m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));

    /// <summary>
    /// Uses sharedMesh and sharedMaterials, so every instance points at the cached assets; editing
    /// them through one renderer changes every copy.
    /// </summary>
    private static MeshRenderer Add(Transform parent, string name, Model model)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = model.materials;
        return renderer;
    }

    /// <summary>
    /// Attaches the curled horn so it follows an animated head. Returns the horn transform, or null
    /// after logging if loading fails.
    /// </summary>
    internal static Transform TryCollectorHorn(Transform model, Transform head)
    {
        Transform pivot = null;
        try
        {
            pivot = new GameObject("CollectorHornPivot").transform;
            pivot.SetParent(model, false);
            // The pivot pose is set in the model's space first. SetParent with worldPositionStays
            // true then keeps that world pose while moving the pivot under the head.
            pivot.localPosition = new Vector3(0f, 0.49f, -0.17f);
            pivot.localRotation = Quaternion.Euler(0f, 90f, -15f);
            // Inherit the parent head's actual animation pose for the whole horn; scale remains native.
            pivot.SetParent(head, true);
            var horn = Load("brass_curled");
            var t = Add(pivot, "CollectorHorn", horn).transform;
            if (horn.morphDeltas != null)
                t.gameObject.AddComponent<CollectorHornMorph>().Initialize(t.GetComponent<MeshFilter>(), horn.morphDeltas);
            t.localScale = Vector3.one * 0.9f;
            t.localPosition = new Vector3(0.2925f, 0f, 0f);
            return t;
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("Could not load Collector horn: " + exc.Message);
            // The pivot made before the failure is taken off the head again.
            if (pivot != null) UnityEngine.Object.Destroy(pivot.gameObject);
            return null;
        }
    }

    internal static bool TryBrass(GrabbableObject item, string modelName)
    {
        try
        {
            // Load runs first because it is an argument to Add, so a load failure creates no child
            // object.
            var r = Add(item.transform, "OriginalBrass", Load(modelName));
            item.mainObjectRenderer = r;
            return true;
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning($"Could not load original horn {modelName}: {exc.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns false on failure and leaves no "Visuals" child behind, so GasTankVisuals.Build can
    /// create its own fallback under that name.
    /// </summary>
    internal static bool TryVerminatorTank(GrabbableObject item)
    {
        try
        {
            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(item.transform, false);
            try { item.mainObjectRenderer = Add(visuals.transform, "OriginalVerminatorTank", Load("verminator_tank")); }
            catch { UnityEngine.Object.Destroy(visuals); throw; }
            return true;
        }
        catch (Exception exc) { Plugin.Log.LogWarning("Could not load Verminator tank; using fallback: " + exc.Message); return false; }
    }

    internal static bool TryLightbulb(GrabbableObject item)
    {
        try
        {
            var model = Load("lightbulb");
            var renderer = Add(item.transform, "OriginalLightbulb", model);
            item.mainObjectRenderer = renderer;
            var lightObject = new GameObject("BulbLight");
            lightObject.transform.SetParent(renderer.transform, false);
            // Places the light a quarter of the mesh's half-height above the bounds centre: with a
            // centre at y 0.1 and extents.y 0.08, it lands at y 0.12.
            lightObject.transform.localPosition = model.mesh.bounds.center + new Vector3(0, model.mesh.bounds.extents.y * 0.25f, 0);
            var hd = lightObject.AddHDLight(UnityEngine.Rendering.HighDefinition.HDLightTypeAndShape.Point);
            // Brightness comes from config, in lumens, and the range is limited to 3.
            hd.SetIntensity(CartConfig.BulbLightLumens.Value, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            hd.SetRange(3);
            hd.SetColor(new Color(1f, .8f, .5f), -1);
            // BulbGlow goes on the item and then switches this light on or off with the bulb's
            // visibility each frame.
            item.gameObject.AddComponent<BulbGlow>().Init(item, lightObject.GetComponent<Light>());
            return true;
        }
        catch (Exception exc)
        {
            Plugin.Log.LogWarning("Could not load original lightbulb: " + exc.Message);
            return false;
        }
    }

    internal static bool TryCart(ShoppingCartItem cart)
    {
        GameObject visuals = null;
        try
        {
            // All five models load before any object is created, so a missing asset fails before
            // there is anything to destroy.
            var body = Load("cart_body");
            Model[] wheels = new Model[4];
            for (int i = 0; i < 4; ++i) wheels[i] = Load("cart_wheel_" + i);
            visuals = new GameObject("Visuals");
            visuals.transform.SetParent(cart.transform, false);
            var model = new GameObject("GameModel").transform;
            model.SetParent(visuals.transform, false);
            model.localScale = Vector3.one * 1.45f;
            model.localPosition = new Vector3(0f, 0.084f, -0.33f);
            float height = CartConfig.CartHeight.Value;
            var bodyMesh = new GameObject("Body").transform;
            bodyMesh.SetParent(model, false);
            // Only the body is stretched by the configured height; the wheels are moved, not
            // scaled.
            bodyMesh.localScale = new Vector3(1f, height, 1f);
            cart.mainObjectRenderer = Add(bodyMesh, "OriginalCart", body);
            var wheelTransforms = new Transform[4];
            for (int i = 0; i < 4; ++i)
            {
                var o = new GameObject("Wheel" + i).transform;
                o.SetParent(model, false);
                // Wheel Y offsets use the same height so the wheels stay on the stretched body: at
                // height 1.2, wheel 2 moves from y -0.015339 to about -0.018407.
                o.localPosition = Vector3.Scale(wheelPositions[i], new Vector3(1, height, 1));
                Add(o, "Mesh", wheels[i]);
                wheelTransforms[i] = o;
            }
            // Reuses an existing CartAnimator rather than adding a second one.
            var animator = cart.GetComponent<CartAnimator>() ?? cart.gameObject.AddComponent<CartAnimator>();
            animator.Init(cart, visuals.transform, wheelTransforms);
            return true;
        }
        catch (Exception exc)
        {
            // Removes the partly built hierarchy so the fallback does not sit beside leftover
            // parts.
            if (visuals != null) UnityEngine.Object.Destroy(visuals);
            Plugin.Log.LogWarning("Original cart assets unavailable; using fallback: " + exc.Message);
            return false;
        }
    }

    internal static bool TryReactor(JetReactorItem reactor)
    {
        GameObject visuals = null;
        try
        {
            // Loads the body, fan and both fins before creating any objects, as TryCart does.
            var body = Load("reactor_body"); var fan = Load("reactor_fan");
            var finLeft = Load("reactor_fin_left"); var finRight = Load("reactor_fin_right");
            visuals = new GameObject("Visuals"); visuals.transform.SetParent(reactor.transform, false);
            var model = new GameObject("GameModel").transform; model.SetParent(visuals.transform, false);
            model.localScale = Vector3.one * JetReactorItem.ModelScale; model.localPosition = new Vector3(0, 0, JetReactorItem.ModelZ);
            reactor.mainObjectRenderer = Add(model, "OriginalReactor", body);
            var fanPivot = new GameObject("Fan").transform; fanPivot.SetParent(model, false);
            fanPivot.localPosition = new Vector3(.007f, -.029f, 1.348f);
            Add(fanPivot, "OriginalFan", fan);
            // Stores the pivot, not the mesh child, as the reactor's fan transform.
            reactor.fan = fanPivot;
            var lf = Add(model, "OriginalLeftFin", finLeft); lf.transform.localPosition = new Vector3(-1.044624f, 0, .431437f);
            var rf = Add(model, "OriginalRightFin", finRight); rf.transform.localPosition = new Vector3(1.039727f, 0, .435884f);
            ReactorVisuals.CreateFlame(reactor, visuals);
            // reactor.flame is checked after CreateFlame and is only scaled and placed, at ModelZ
            // minus HalfLength, when it exists.
            if (reactor.flame != null)
            {
                reactor.flame.localScale = Vector3.one * JetReactorItem.Scale;
                reactor.flame.localPosition = new Vector3(0, 0, JetReactorItem.ModelZ - JetReactorItem.HalfLength);
            }
            // The animation component receives the scaled model root.
            reactor.gameObject.AddComponent<ReactorGameAnimation>().Init(reactor, model);
            return true;
        }
        catch (Exception exc)
        {
            if (visuals != null) UnityEngine.Object.Destroy(visuals);
            Plugin.Log.LogWarning("Original reactor assets unavailable; using fallback: " + exc.Message); return false;
        }
    }
}
