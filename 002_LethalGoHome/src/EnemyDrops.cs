using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome
{
    /// <summary>
    /// (Host) Enemies at or above the configured power level have a configured chance
    /// to drop a consumable when they die. If a jet reactor is present, the drop is a
    /// gas tank half the time, or always when no lightbulb item exists. Otherwise it is
    /// a lightbulb. The drop is a real network-spawned scrap item with a synced scrap
    /// value.
    /// </summary>
    [HarmonyPatch]
    internal static class EnemyDrops
    {
        /// <summary>
        /// Running totals since load. Nothing here resets them.
        /// </summary>
        internal static int Drops;
        internal static GrabbableObject LastDrop;

        /// <summary>
        /// Unity instance IDs. Nothing here clears the set, so it keeps growing for the session.
        /// </summary>
        private static readonly HashSet<int> dropped = new HashSet<int>();

        // Each enemy drops at most once, even if KillEnemy runs again for it.
        [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
        [HarmonyPostfix]
        private static void OnKilled(EnemyAI __instance)
        {
            var nm = NetworkManager.Singleton;
            // Only the server may spawn network objects, so clients do nothing.
            if (nm == null || !nm.IsServer || __instance == null || __instance.enemyType == null)
                return;
            // The ID is recorded before the power and chance checks. An enemy that fails the roll
            // gets no second roll when KillEnemy runs again.
            if (!dropped.Add(__instance.GetInstanceID())) return;
            if (__instance.enemyType.PowerLevel < CartConfig.EnemyDropMinPower.Value) return;
            // A chance of 0 never drops.
            if (Random.value >= CartConfig.EnemyDropChance.Value) return;
            // This scans the scene for a reactor on every qualifying kill. If the gas item is
            // missing, the drop falls through to the lightbulb.
            Item item = Object.FindObjectOfType<JetReactorItem>() != null &&
                        GasTankPrefab.GasItem != null &&
                        (Random.value < 0.5f || LightbulbPrefab.BulbItem == null)
                ? GasTankPrefab.GasItem
                : LightbulbPrefab.BulbItem;
            // Both items may be unavailable; then nothing drops.
            if (item == null || item.spawnPrefab == null) return;
            Spawn(item, __instance);
        }

        private static void Spawn(Item item, EnemyAI enemy)
        {
            var round = RoundManager.Instance;
            // The drop is parented to the round's scrap container, or to the props container if
            // that is missing. If both are missing it goes to the scene root.
            Transform container = round != null && round.spawnedScrapContainer != null
                ? round.spawnedScrapContainer
                : (StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null);
            // The item spawns 0.8 above the enemy's pivot.
            Vector3 pos = enemy.transform.position + Vector3.up * 0.8f;
            var go = Object.Instantiate(item.spawnPrefab, pos,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), container);
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            grab.isInFactory = !enemy.isOutside;
            // Truncation can give 0, so the value is floored at 1. For example, a roll of 25 × 0.4
            // gives 10. 0.4 is the multiplier when there is no RoundManager.
            int value = Mathf.Max(1, (int)(Random.Range(item.minValue, item.maxValue) *
                                           (round != null ? round.scrapValueMultiplier : 0.4f)));
            grab.scrapValue = value;
            var netObject = go.GetComponent<NetworkObject>();
            // The object must be spawned before it can be wrapped in a NetworkObjectReference for
            // the RPC.
            netObject.Spawn();
            // Without a RoundManager, clients never receive the value.
            if (round != null)
                round.SyncScrapValuesClientRpc(new NetworkObjectReference[] { netObject },
                    new int[] { value });
            Drops++;
            LastDrop = grab;
            Plugin.Log.LogInfo($"{enemy.enemyType.enemyName} dropped a {item.itemName} (${value})");
        }
    }

    /// <summary>
    /// Textured cards for the visual effects. Loads effect PNGs from the "Effects"
    /// asset folder at runtime. It wraps textures in HDRP materials cloned from the
    /// game's own lit material. It also builds the procedural flame-cap and
    /// spark-streak textures and the shared card quad.
    /// </summary>
    internal static class GameEffectAssets
    {
        /// <summary>
        /// Runtime cutout texture from the effects folder. Fails closed: null if the
        /// file is missing or can't be loaded.
        /// </summary>
        internal static Material Load(string file, string label, Color? glow = null)
        {
            try
            {
                string path = AssetPaths.Resolve(System.IO.Path.Combine("Effects", file));
                if (!System.IO.File.Exists(path)) return null;
                // The 2×2 size is a placeholder. LoadImage replaces the size with the file's.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = label };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // Undecodable bytes return null, not an exception.
                if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path)))
                    return null;
                // FromTexture can still return null.
                return FromTexture(texture, label, glow);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not load game effect " + file + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Alpha-clipped, emissive card material around any texture, cloned from the
        /// game's lit material. Without one it falls back to a transparent HDRP/Unlit
        /// material. Returns null on failure.
        /// </summary>
        internal static Material FromTexture(Texture2D texture, string label,
            Color? glow = null, float cutoff = 0.3f)
        {
            try
            {
                Material vanilla = CartVisuals.FindVanillaLitMaterial();
                if (vanilla == null)
                {
                    Shader unlit = Shader.Find("HDRP/Unlit");
                    if (unlit == null) return null;
                    var fallback = new Material(unlit) { name = label };
                    // Each texture and color slot is set only if this shader has it. Slots it
                    // lacks are skipped.
                    if (fallback.HasProperty("_UnlitColorMap"))
                        fallback.SetTexture("_UnlitColorMap", texture);
                    if (fallback.HasProperty("_BaseColorMap"))
                        fallback.SetTexture("_BaseColorMap", texture);
                    if (fallback.HasProperty("_MainTex"))
                        fallback.SetTexture("_MainTex", texture);
                    if (fallback.HasProperty("_UnlitColor"))
                        fallback.SetColor("_UnlitColor", Color.white);
                    if (fallback.HasProperty("_Color"))
                        fallback.SetColor("_Color", Color.white);
                    if (fallback.HasProperty("_DoubleSidedEnable"))
                        fallback.SetFloat("_DoubleSidedEnable", 1f);
                    // true makes the surface transparent, and blend mode 0 is alpha blending.
                    UnityEngine.Rendering.HighDefinition.HDMaterial.SetSurfaceType(fallback, true);
                    if (fallback.HasProperty("_BlendMode"))
                        fallback.SetFloat("_BlendMode", 0f); // Alpha
                    // Validation is needed after the property changes so the shader keywords match
                    // them.
                    UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(fallback);
                    return fallback;
                }
                var material = CartVisuals.MakeMaterial(vanilla, label, Color.white, 0f, 0f);
                if (material.HasProperty("_BaseColorMap"))
                    material.SetTexture("_BaseColorMap", texture);
                // Emission uses the same texture, so the glow follows the card's shape, tinted by
                // glow.
                if (material.HasProperty("_EmissiveColorMap"))
                    material.SetTexture("_EmissiveColorMap", texture);
                if (material.HasProperty("_DoubleSidedEnable"))
                    material.SetFloat("_DoubleSidedEnable", 1f);
                // With no glow given, emission defaults to white × 4.
                ReactorVisuals.Emissive(material, glow ?? Color.white * 4f);
                UnityEngine.Rendering.HighDefinition.HDMaterial.SetAlphaClipping(material, true);
                // Texels with alpha below the cutoff are discarded. The default is 0.3, and the
                // spark streaks pass 0.2.
                UnityEngine.Rendering.HighDefinition.HDMaterial.SetAlphaCutoff(material, cutoff);
                UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
                return material;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not build effect material " + label + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Alpha-clipped flame cap: hot pale core, ragged orange flame body fading out
        /// at the edge.
        /// </summary>
        internal static Texture2D FlameCapTexture()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "RGH_FlameCap" };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centers map to (-1, 1). For example, x = 0 gives -0.984.
                    float px = (x + 0.5f) / 64f * 2f - 1f;
                    float py = (y + 0.5f) / 64f * 2f - 1f;
                    float radius = Mathf.Sqrt(px * px + py * py);
                    float angle = Mathf.Atan2(py, px);
                    // Ragged lobed flame body.
                    float wobble = 0.78f + 0.12f * Mathf.Sin(angle * 7f) +
                                   0.06f * Mathf.Sin(angle * 13f + 1.3f);
                    // body reaches 1 at the flame's ragged edge.
                    float body = radius / wobble;
                    // Hot pale core fading to deep orange toward the edge.
                    Color heat = Color.Lerp(new Color(1f, 0.97f, 0.7f),
                        new Color(1f, 0.45f, 0.08f), Mathf.Clamp01(body * 1.3f - 0.2f));
                    // Alpha is fully opaque up to body = 2/3 and falls to 0 at the edge.
                    float alpha = Mathf.Clamp01((1f - body) * 3f);
                    pixels[y * 64 + x] = new Color(heat.r, heat.g, heat.b, alpha);
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Spark streak strip: a bright core with a soft halo along a wandering path.
        /// The strip fades in at the head and tapers off toward the tail. The strip is
        /// white; the material's albedo and emission carry the color.
        /// </summary>
        internal static Texture2D SparkStreakTexture(int seed)
        {
            // 32 texels across the strip and 128 along it. Row 0 is the head.
            int width = 32, length = 128;
            var texture = new Texture2D(width, length, TextureFormat.RGBA32, true)
                { name = "RGH_SparkStreak" + seed };
            texture.wrapMode = TextureWrapMode.Clamp;
            var texels = new Color32[width * length];
            var rng = new System.Random(seed);
            // Path wanders around the middle, picking a new target every few rows.
            var path = new float[length];
            float p = width * 0.5f, wanderCenter = width * 0.5f;
            for (int y = 0; y < length; y++)
            {
                // Every 9 rows a new target is picked within ±8.8 px of the center column, 16.
                if (y % 9 == 0)
                    wanderCenter = width * 0.5f + (float)(rng.NextDouble() - 0.5) * width * 0.55f;
                // Moving 35% of the way each row smooths the path toward the target.
                p = Mathf.Lerp(p, wanderCenter, 0.35f);
                path[y] = p;
            }
            for (int y = 0; y < length; y++)
            {
                float t = y / (float)(length - 1);
                // Fade in at the head, taper and thin toward the tail.
                float amp = (1f - t * t) * Mathf.Clamp01(t * 14f);
                // The core half-width narrows from 5.5 px at the head to 2 px at the tail.
                float peak = Mathf.Lerp(5.5f, 2f, t);
                for (int x = 0; x < width; x++)
                {
                    float d = Mathf.Abs(x + 0.5f - path[y]);
                    float core = Mathf.Clamp01(1f - d / peak);
                    // The halo reaches 2.2 times the core width at 0.55 opacity.
                    float halo = Mathf.Clamp01(1f - d / (peak * 2.2f));
                    float o = Mathf.Max(core, halo * 0.55f) * amp;
                    // Gray ranges from 0.7 at the fringe to white on the path.
                    float v = Mathf.Lerp(0.7f, 1f, core * core);
                    texels[y * width + x] = new Color(v, v, v, o);
                }
            }
            texture.SetPixels32(texels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// One mesh is shared by every card.
        /// </summary>
        private static Mesh quad;

        /// <summary>
        /// Unit double-faced quad child: shadowless, no probes, no motion vectors.
        /// </summary>
        internal static MeshRenderer Card(Transform parent, string name, Material material)
        {
            if (quad == null)
            {
                quad = new Mesh { name = "GameEffectQuad" };
                quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                };
                quad.uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
                };
                // Each triangle appears in both windings, so the quad shows from either side even
                // with back-face culling.
                quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                quad.RecalculateNormals();
                quad.RecalculateBounds();
            }
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = UnityEngine.MotionVectorGenerationMode.ForceNoMotion;
            return mr;
        }
    }
}
