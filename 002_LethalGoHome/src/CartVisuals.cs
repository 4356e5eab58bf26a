/*
 * Builds a shopping cart's frame once per cart from shared unit cube and cylinder meshes. Build
 * first defers to GameVisuals.TryCart; otherwise Bar, Rect, Box and Cylinder add transformed
 * copies of the primitives to one list per material, and MakeRenderer merges each list into a
 * single mesh under a "Visuals" child. Each wheel gets its own child object with its pivot at the
 * axle, and the frame root and wheels are handed to a CartAnimator on the cart. EnsureAssets
 * creates the shared meshes and three materials on first use, copying an HDRP/Lit material from
 * the game's items when it finds one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalGoHome
{
    // Shopping carts get a visible frame: a wire basket with a push handle on four double wheels.
    // The geometry is built from scaled primitive boxes and cylinders combined into one mesh per material.
    internal static class CartVisuals
    {
        /// <summary>
        /// Shared by every cart built; EnsureAssets fills them, and Build calls it before any
        /// geometry is made.
        /// </summary>
        internal static Mesh cube;
        internal static Mesh cylinder;
        internal static Material metal;
        internal static Material plastic;
        internal static Material rubber;

        /// <summary>
        /// Base wire thickness in local units; bars are sized as multiples of it.
        /// </summary>
        private const float Wire = 0.014f;

        public static void Build(ShoppingCartItem cart)
        {
            // A "Visuals" child means the frame already exists, so repeated calls do nothing.
            if (cart.transform.Find("Visuals") != null) return;
            EnsureAssets();
            // a game-provided cart look takes over when available
            if (GameVisuals.TryCart(cart)) return;
            var metalParts = new List<CombineInstance>();
            var plasticParts = new List<CombineInstance>();
            var rubberParts = new List<CombineInstance>();

            // Basket bounds in the cart's local space: 1.0 wide on x and 1.2 deep on z, from the
            // floor height to the wall height given by CartPrefab.
            float xl = -0.50f, xr = 0.50f, zb = -0.55f, zf = 0.65f, floor = CartPrefab.FloorTop, wall = CartPrefab.WallTop;

            // BASKET
            Rect(metalParts, wall, xl, xr, zb, zf, Wire * 2.2f);
            // The floor rim is slightly thinner than the top rim (1.8 against 2.2 times Wire).
            Rect(metalParts, floor, xl, xr, zb, zf, Wire * 1.8f);
            var corners = new[] { new Vector2(xl, zb), new Vector2(xr, zb), new Vector2(xl, zf), new Vector2(xr, zf) };
            foreach (var c in corners)
                Bar(metalParts, new Vector3(c.x, floor, c.y), new Vector3(c.x, wall, c.y), 0.028f);
            // Uprights every 0.1 along each side, from -0.45 to 0.55: eleven per side. The 0.02
            // margin stops float drift from adding a bar on top of the corner post at zf.
            for (float z = zb + 0.1f; z < zf - 0.02f; z += 0.1f)
            {
                Bar(metalParts, new Vector3(xl, floor, z), new Vector3(xl, wall, z), Wire);
                Bar(metalParts, new Vector3(xr, floor, z), new Vector3(xr, wall, z), Wire);
            }
            // The same on the back and front: nine uprights from -0.4 to 0.4.
            for (float x = xl + 0.1f; x < xr - 0.02f; x += 0.1f)
            {
                Bar(metalParts, new Vector3(x, floor, zb), new Vector3(x, wall, zb), Wire);
                Bar(metalParts, new Vector3(x, floor, zf), new Vector3(x, wall, zf), Wire);
            }
            // Three horizontal rings at 1/4, 1/2 and 3/4 of the wall height.
            for (int i = 1; i <= 3; i++)
            {
                float y = Mathf.Lerp(floor, wall, i / 4f);
                Rect(metalParts, y, xl, xr, zb, zf, Wire);
            }
            // Floor grid: lengthwise wires every 0.1 in x, crosswise wires every 0.15 in z (-0.40
            // to 0.50, seven of them).
            for (float x = xl + 0.1f; x < xr - 0.02f; x += 0.1f)
                Bar(metalParts, new Vector3(x, floor, zb), new Vector3(x, floor, zf), Wire);
            for (float z = zb + 0.15f; z < zf - 0.02f; z += 0.15f)
                Bar(metalParts, new Vector3(xl, floor, z), new Vector3(xr, floor, z), Wire);

            // undercarriage struts
            Bar(metalParts, new Vector3(-0.38f, 0.2f, -0.45f), new Vector3(-0.38f, 0.2f, 0.65000004f), 0.035f);
            Bar(metalParts, new Vector3(0.38f, 0.2f, -0.45f), new Vector3(0.38f, 0.2f, 0.65000004f), 0.035f);
            // Cross bars every 0.12 from -0.35 tie the two struts together at y 0.2, the height
            // where the wheel forks end.
            for (float z = -0.35f; z < 0.6f; z += 0.12f)
                Bar(metalParts, new Vector3(-0.38f, 0.2f, z), new Vector3(0.38f, 0.2f, z), Wire);
            // Four braces join the strut ends to the basket floor, the front pair set 0.05 in from
            // the sides.
            Bar(metalParts, new Vector3(-0.38f, 0.2f, -0.45f), new Vector3(xl, floor, zb), 0.035f);
            Bar(metalParts, new Vector3(0.38f, 0.2f, -0.45f), new Vector3(xr, floor, zb), 0.035f);
            Bar(metalParts, new Vector3(-0.38f, 0.2f, 0.6f), new Vector3(xl + 0.05f, floor, zf), 0.035f);
            Bar(metalParts, new Vector3(0.38f, 0.2f, 0.6f), new Vector3(xr - 0.05f, floor, zf), 0.035f);

            // push handle and its two posts
            Bar(metalParts, new Vector3(xl, wall, zb), new Vector3(xl + 0.02f, CartPrefab.HandleY, -0.78f), Wire * 2.2f);
            // The handle posts rise from the top rim's back corners to HandleY at z -0.78, behind
            // the basket's back edge at -0.55, where the plastic handle bar sits.
            Bar(metalParts, new Vector3(xr, wall, zb), new Vector3(xr - 0.02f, CartPrefab.HandleY, -0.78f), Wire * 2.2f);
            // A thinner second pair runs from 0.25 above the floor to just under the handle.
            Bar(metalParts, new Vector3(xl, floor + 0.25f, zb), new Vector3(xl + 0.02f, CartPrefab.HandleY - 0.02f, -0.76f), Wire * 1.5f);
            Bar(metalParts, new Vector3(xr, floor + 0.25f, zb), new Vector3(xr - 0.02f, CartPrefab.HandleY - 0.02f, -0.76f), Wire * 1.5f);

            // (the handle bar itself is plastic — that is where you hold it)
            Cylinder(plasticParts, new Vector3(0f, CartPrefab.HandleY, -0.78f), Quaternion.Euler(0f, 0f, 90f), 0.032f, (xr - xl) + 0.02f);

            // plastic corner caps on the front rim and a kickplate along its front edge
            foreach (var wx in new float[] { xl, xr })
                Box(plasticParts, new Vector3(wx, wall, zf), Quaternion.identity, new Vector3(0.050f, 0.050f, 0.050f));
            // The kickplate spans the full basket width and sits just below and 0.01 in front of
            // the front rim.
            Box(plasticParts, new Vector3(0f, wall - 0.03f, zf + 0.01f), Quaternion.identity, new Vector3(xr - xl, 0.050f, 0.025f));

            // WHEELS: four double wheels, each held by two metal forks
            var wheelPositions = new[] { new Vector3(-0.38f, 0.085f, -0.45f), new Vector3(0.38f, 0.085f, -0.45f),
                new Vector3(-0.38f, 0.085f, 0.60f), new Vector3(0.38f, 0.085f, 0.60f) };
            // Wheel centres sit at y 0.085, the tyre radius used below, so each tyre touches y 0
            // of the cart's space.
            foreach (var wp in wheelPositions)
            {
                // Forks sit 0.035 to each side of the wheel centre, outside the 0.05 wide tyre
                // (0.025 per side), and rise to the struts at y 0.2.
                Bar(metalParts, new Vector3(wp.x - 0.035f, wp.y, wp.z), new Vector3(wp.x - 0.035f, 0.20f, wp.z), Wire * 1.6f);
                Bar(metalParts, new Vector3(wp.x + 0.035f, wp.y, wp.z), new Vector3(wp.x + 0.035f, 0.20f, wp.z), Wire * 1.6f);
            }

            // ROOT of the frame
            var rootGo = new GameObject("Visuals");
            // SetParent with false keeps local values, so the frame lines up with the cart's own
            // space.
            rootGo.transform.SetParent(cart.transform, false);
            // The metal mesh becomes the cart's mainObjectRenderer.
            var bodyRenderer = MakeRenderer(rootGo, "Metal", metalParts, metal);
            MakeRenderer(rootGo, "Plastic", plasticParts, plastic);
            if (rubberParts.Count > 0) MakeRenderer(rootGo, "Rubber", rubberParts, rubber);
            cart.mainObjectRenderer = bodyRenderer;

            // WHEEL objects: one child per wheel with its pivot at the axle, so each can be turned on its own
            var wheels = new Transform[wheelPositions.Length];
            for (int i = 0; i < wheelPositions.Length; i++)
            {
                var wgo = new GameObject("Wheel" + i);
                wgo.transform.SetParent(rootGo.transform, false);
                // The wheel meshes are built around the origin, so this position is their axle
                // pivot.
                wgo.transform.localPosition = wheelPositions[i];
                var wp = new List<CombineInstance>();
                var hub = new List<CombineInstance>();
                // Tyre: radius 0.085, 0.05 wide along x; the hub is two crossed plastic boxes in
                // the wheel's plane.
                Cylinder(wp, Vector3.zero, Quaternion.Euler(0f, 0f, 90f), 0.085f, 0.050f);
                Box(hub, Vector3.zero, Quaternion.identity, new Vector3(0.056f, 0.110f, 0.02f));
                Box(hub, Vector3.zero, Quaternion.identity, new Vector3(0.056f, 0.02f, 0.11f));
                MakeRenderer(wgo, "Tyre", wp, rubber);
                MakeRenderer(wgo, "Hub", hub, plastic);
                wheels[i] = wgo.transform;
            }

            // ANIMATOR lives on the item root (not the Visuals child)
            var ca = cart.gameObject.GetComponent<CartAnimator>() ?? cart.gameObject.AddComponent<CartAnimator>();
            ca.Init(cart, rootGo.transform, wheels);
        }

        /// <summary>
        /// Each part's matrix is baked into the vertices and all parts merge into one submesh, so a
        /// list costs one renderer and one material. UInt32 indices let the mesh go past 65535
        /// vertices.
        /// </summary>
        internal static MeshRenderer MakeRenderer(GameObject parent, string name, List<CombineInstance> parts, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var mesh = new Mesh { name = "Cart" + name, indexFormat = IndexFormat.UInt32 };
            mesh.CombineMeshes(parts.ToArray(), true, true);
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.On;
            return r;
        }

        /// <summary>
        /// Four bars around the edge of an x/z rectangle at height y; because Bar lengthens each
        /// box by t, the corners overlap and close.
        /// </summary>
        private static void Rect(List<CombineInstance> list, float y, float x0, float x1, float z0, float z1, float t)
        {
            Bar(list, new Vector3(x0, y, z0), new Vector3(x1, y, z0), t);
            Bar(list, new Vector3(x0, y, z1), new Vector3(x1, y, z1), t);
            Bar(list, new Vector3(x0, y, z0), new Vector3(x0, y, z1), t);
            Bar(list, new Vector3(x1, y, z0), new Vector3(x1, y, z1), t);
        }

        /// <summary>
        /// Lays a square box of thickness t from a to b. Its length is len + t, so each end reaches
        /// t/2 past the point and covers the joint. Segments shorter than 0.0001 are skipped since
        /// they have no direction. For near-vertical segments the up hint switches to forward, as
        /// LookRotation cannot use an up vector parallel to the direction; a post from (0,0.2,0) to
        /// (0,0.8,0) has dot 1 and uses forward.
        /// </summary>
        internal static void Bar(List<CombineInstance> list, Vector3 a, Vector3 b, float t)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.0001f) return;
            var rot = Quaternion.LookRotation(d / len, Mathf.Abs(Vector3.Dot(d / len, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up);
            Box(list, (a + b) * 0.5f, rot, new Vector3(t, t, len + t));
        }

        internal static void Box(List<CombineInstance> list, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // The primitive cube is 1 unit on each side, so scale equals the box size.
            list.Add(new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(pos, rot, scale) });
        }

        /// <summary>
        /// Example: radius 0.085 and length 0.05 give a scale of (0.17, 0.025, 0.17); the
        /// cylinder's axis is its local y, so the caller's rotation sets its direction.
        /// </summary>
        internal static void Cylinder(List<CombineInstance> list, Vector3 pos, Quaternion rot, float radius, float length)
        {
            // primitive cylinder is 1 unit across and 2 units long before scaling
            list.Add(new CombineInstance { mesh = cylinder, transform = Matrix4x4.TRS(pos, rot, new Vector3(radius * 2f, length * 0.5f, radius * 2f)) });
        }

        // Primitive meshes and the three cart materials, based on an HDRP/Lit material from the game's items when one is found
        internal static void EnsureAssets()
        {
            // Meshes and materials are checked separately; metal alone guards all three materials,
            // as they are created together.
            if (cube == null) cube = PrimitiveMesh(PrimitiveType.Cube);
            if (cylinder == null) cylinder = PrimitiveMesh(PrimitiveType.Cylinder);
            if (metal != null) return;
            var template = FindVanillaLitMaterial();
            // Metal is grey and metallic, plastic red, rubber near black and rough.
            metal = MakeMaterial(template, "CartMetal", new Color(0.72f, 0.74f, 0.76f), 0.85f, 0.55f);
            plastic = MakeMaterial(template, "CartPlastic", new Color(0.78f, 0.08f, 0.06f), 0f, 0.45f);
            rubber = MakeMaterial(template, "CartRubber", new Color(0.05f, 0.05f, 0.05f), 0f, 0.15f);
        }
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // A temporary primitive is created only to take its built-in mesh.
            var o = GameObject.CreatePrimitive(type);
            var m = o.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(o); // destroys only the instance, never the shared mesh
            return m;
        }
        /// <summary>
        /// Returns the first MeshRenderer material, inactive children included, whose shader is
        /// HDRP/Lit across all item prefabs; null when StartOfRound or its item list is not ready
        /// or nothing matches.
        /// </summary>
        internal static Material FindVanillaLitMaterial()
        {
            var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items != null)
                foreach (var it in items)
                {
                    if (it == null || it.spawnPrefab == null) continue;
                    foreach (var r in it.spawnPrefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var m = r.sharedMaterial;
                        if (m != null && m.shader != null && m.shader.name == "HDRP/Lit") return m;
                    }
                }
            return null;
        }
        /// <summary>
        /// Only slots the material has are cleared, so the copy shows a flat colour instead of the
        /// template's textures.
        /// </summary>
        private static readonly string[] TextureSlots = { "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap", "_DetailMap",
            "_EmissiveColorMap", "_BentNormalMap", "_HeightMap", "_CoatMaskMap", "_SpecularColorMap", "_ThicknessMap" };
        // texture keywords of the template are switched off along with its textures
        private static readonly string[] TextureKeywords = { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_DETAIL_MAP",
            "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_HEIGHTMAP", "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT" };
        // Own copy of the template with its textures cleared, or a plain HDRP/Lit (or Standard) material.
        // Color goes into _BaseColor and _Color, whichever the shader has.
        internal static Material MakeMaterial(Material template, string name, Color color, float metallic = 0f, float smoothness = 0f)
        {
            Material m;
            if (template != null)
            {
                // Copying the template leaves the game's shared material untouched.
                m = new Material(template);
                foreach (var s in TextureSlots)
                    if (m.HasProperty(s)) m.SetTexture(s, null);
                foreach (var k in TextureKeywords) m.DisableKeyword(k);
            }
            else m = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
            m.name = name;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            // Emission is set to black so a glowing template does not make the cart glow.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            return m;
        }
    }
}
