/*
 * Gives a JetReactorItem its look, once per object. On the first call, shared materials are
 * created and kept in static fields. GameVisuals.TryReactor then gets the first chance to provide
 * the model. Only if it declines is a model assembled from combined cylinders and boxes along the
 * local z axis, with a separate fan and flame whose transforms are stored on the item. CreateFlame
 * uses textured facing cards when the flame texture loaded, and stacked emissive cylinders
 * otherwise. Emissive, also used by LadderPads, sets whichever emission properties a material's
 * shader exposes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace LethalGoHome
{
    // The jet reactor model and its flames

    internal static class ReactorVisuals
    {
        private static Material? darkMetal;
        private static Material? flameOuter;
        private static Material? flameInner;
        private static Material? gameFlame;
        private static Material? flameCap;

        /// <summary>
        /// An existing child named Visuals means the model is already built, so the call does
        /// nothing.
        /// </summary>
        public static void Build(JetReactorItem r)
        {
            if (r.transform.Find("Visuals") != null)
                return;
            CartVisuals.EnsureAssets();
            // darkMetal stands for the whole set: the materials are built together once. If the
            // flame texture fails to load, gameFlame stays null and flameCap is never made.
            if (darkMetal == null)
            {
                var source = CartVisuals.FindVanillaLitMaterial();
                darkMetal = CartVisuals.MakeMaterial(source, "ReactorDark",
                    new Color(0.16f, 0.17f, 0.19f), 0.9f, 0.5f);
                flameOuter = Emissive(CartVisuals.MakeMaterial(source, "ReactorFlameOuter",
                    new Color(1f, 0.35f, 0.05f), 0f, 0f), new Color(1f, 0.35f, 0.05f) * 60f);
                flameInner = Emissive(CartVisuals.MakeMaterial(source, "ReactorFlameInner",
                    new Color(1f, 0.85f, 0.5f), 0f, 0f), new Color(1f, 0.85f, 0.5f) * 120f);
                gameFlame = GameEffectAssets.Load("reactor_flame.png", "RGH_ReactorFlame",
                    new Color(1f, 0.45f, 0.1f) * 8f);
                if (gameFlame != null)
                    flameCap = GameEffectAssets.FromTexture(
                        GameEffectAssets.FlameCapTexture(), "RGH_ReactorFlameCap",
                        new Color(1f, 0.5f, 0.12f) * 8f, 0.3f);
            }

            // When the game-asset model succeeds, the procedural parts below are skipped.
            if (GameVisuals.TryReactor(r))
                return;

            // Each cylinder is given this 90° turn about x, and every part is placed along local
            // z.
            var seg = Quaternion.Euler(90f, 0f, 0f);
            var metal = new List<CombineInstance>();
            var dark = new List<CombineInstance>();
            var band = new List<CombineInstance>();

            // body: tapered can
            int segments = 10;
            // The body is ten overlapping slices, each 0.16 + 0.01 m long. Their centres run from
            // z 0.75 down to −0.69. The radius narrows from 0.44 toward 0.35 with t², so at t 0.5
            // it is 0.4175.
            for (int i = 0; i < segments; i++)
            {
                float t = (i + 0.5f) / segments;
                float z = 0.83f - t * 1.5999999f;
                float radius = Mathf.Lerp(0.44f, 0.35f, t * t);
                CartVisuals.Cylinder(metal, new Vector3(0f, 0f, z), seg, radius, 1.5999999f / segments + 0.01f);
            }
            // nozzle
            CartVisuals.Cylinder(dark, new Vector3(0f, 0f, 0.92f), seg, 0.47f, 0.12f);
            CartVisuals.Cylinder(dark, new Vector3(0f, 0f, 0.84999996f), seg, 0.42f, 0.04f);
            CartVisuals.Cylinder(band, new Vector3(0f, 0f, 0.35f), seg, 0.448f, 0.1f);
            CartVisuals.Cylinder(band, new Vector3(0f, 0f, 0.18f), seg, 0.442f, 0.04f);
            // tail cone
            float shaftStart = -0.95f;
            CartVisuals.Cylinder(dark, new Vector3(0f, 0f, shaftStart + 0.1f), seg, 0.34f, 0.08f);
            CartVisuals.Cylinder(dark, new Vector3(0f, 0f, shaftStart + 0.03f), seg, 0.31f, 0.07f);
            // Four shrinking discs close the tail, from z −0.97 to −1.15, with the radius going
            // from 0.16 down to 0.055.
            for (int i = 0; i < 4; i++)
                CartVisuals.Cylinder(metal, new Vector3(0f, 0f, shaftStart - 0.02f - i * 0.06f),
                    seg, 0.16f - i * 0.035f, 0.06f);
            // carry handle
            CartVisuals.Box(metal, new Vector3(0f, 0.5f, 0.05f), Quaternion.identity,
                new Vector3(0.12f, 0.24f, 0.9f));
            CartVisuals.Box(dark, new Vector3(0f, 0.63f, 0.05f), Quaternion.identity,
                new Vector3(0.5f, 0.03f, 0.9f));
            // rings around the body
            foreach (float d in new[] { 0.45f, -0.35f })
                CartVisuals.Cylinder(dark, new Vector3(0f, 0f, d), seg, 0.455f, 0.03f);

            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(r.transform, false);

            // The body renderer becomes the item's mainObjectRenderer.
            r.mainObjectRenderer = CartVisuals.MakeRenderer(visuals, "Body", metal, CartVisuals.metal);
            CartVisuals.MakeRenderer(visuals, "Dark", dark, darkMetal!);
            CartVisuals.MakeRenderer(visuals, "Band", band, CartVisuals.plastic);

            var fan = new GameObject("Fan");
            fan.transform.SetParent(visuals.transform, false);
            fan.transform.localPosition = new Vector3(0f, 0f, 0.84f);
            var bladeMesh = new List<CombineInstance>();
            // Fourteen blades, spaced 360/14 ≈ 25.7° apart, each pitched 28° and set 0.22 m from
            // the hub. A three-step hub follows. The fan transform is stored on the item.
            for (int i = 0; i < 14; i++)
            {
                var rot = Quaternion.Euler(0f, 0f, i * (360f / 14f)) * Quaternion.Euler(0f, 28f, 0f);
                CartVisuals.Box(bladeMesh, rot * new Vector3(0.22f, 0f, 0f), rot,
                    new Vector3(0.36f, 0.07f, 0.012f));
            }
            for (int i = 0; i < 3; i++)
                CartVisuals.Cylinder(bladeMesh, new Vector3(0f, 0f, 0.03f + i * 0.035f),
                    seg, 0.09f - i * 0.025f, 0.035f);
            CartVisuals.MakeRenderer(fan, "Blades", bladeMesh, darkMetal!);
            r.fan = fan.transform;

            CreateFlame(r, visuals);
        }

        /// <summary>
        /// The flame is rooted at z −0.98, behind the tail, and its transform is stored on the item
        /// on both paths.
        /// </summary>
        internal static void CreateFlame(JetReactorItem r, GameObject visuals)
        {
            var seg = Quaternion.Euler(90f, 0f, 0f);
            var flame = new GameObject("Flame");
            flame.transform.SetParent(visuals.transform, false);
            flame.transform.localPosition = new Vector3(0f, 0f, -0.98f);
            if (gameFlame != null)
            {
                // An axial card, 0.7 by 1.25, sits 0.6 m further back along forward. The round cap
                // card is added only when its material exists.
                FacingCard.Create(flame.transform, "OriginalFlame", gameFlame,
                        FacingCard.Mode.Axial, new Vector3(0f, 0f, -0.6f),
                        new Vector2(0.7f, 1.25f))
                    .axis = Vector3.forward;
                if (flameCap != null)
                    FacingCard.Create(flame.transform, "OriginalFlameCap", flameCap,
                            FacingCard.Mode.Cap, new Vector3(0f, 0f, -0.12f),
                            new Vector2(0.62f, 0.62f))
                        .axis = Vector3.forward;
                r.flame = flame.transform;
                return;
            }
            var outer = new List<CombineInstance>();
            var inner = new List<CombineInstance>();
            int segments = 6;
            float length = 0.2f;
            // Fallback flame: six 0.2 m cylinders centred at z −0.1, −0.3 and on to −1.1. The
            // outer ones shrink from 0.3 to 0.075 radius, the inner ones from 0.16 to 0.04, and
            // the inner set is shifted 3 cm forward. Neither set casts shadows.
            for (int i = 0; i < segments; i++)
            {
                float t = (i + 0.5f) * length;
                CartVisuals.Cylinder(outer, new Vector3(0f, 0f, -t), seg, 0.3f - i * 0.045f, length);
                CartVisuals.Cylinder(inner, new Vector3(0f, 0f, -t + 0.03f), seg,
                    0.16f - i * 0.024f, length);
            }
            var outerRend = CartVisuals.MakeRenderer(flame, "Outer", outer, flameOuter!);
            var innerRend = CartVisuals.MakeRenderer(flame, "Inner", inner, flameInner!);
            outerRend.shadowCastingMode = ShadowCastingMode.Off;
            innerRend.shadowCastingMode = ShadowCastingMode.Off;
            r.flame = flame.transform;
        }

        /// <summary>
        /// Each property is set only if the shader has it; the LDR colour gets the linear
        /// conversion. The emission keyword is always enabled. The same material is returned so
        /// calls can be chained.
        /// </summary>
        internal static Material Emissive(Material m, Color hdr)
        {
            if (m.HasProperty("_EmissiveColor"))
                m.SetColor("_EmissiveColor", hdr);
            if (m.HasProperty("_EmissiveColorLDR"))
                m.SetColor("_EmissiveColorLDR", hdr.linear);
            if (m.HasProperty("_UseEmissiveIntensity"))
                m.SetFloat("_UseEmissiveIntensity", 0f);
            m.EnableKeyword("_EMISSION");
            return m;
        }
    }
}
