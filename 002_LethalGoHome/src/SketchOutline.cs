/*
 * Draws a wobbly hand-sketched ring around loose grabbable items. A Harmony postfix on
 * GrabbableObject.Start attaches one component per wanted item, and changes to either outline
 * setting re-run that pass. Each component collects its item's shadow-casting meshes on first
 * need, then builds either two textured cards, when the ring material loads, or two white
 * LineRenderer loops. LateUpdate decides visibility, caches the combined bounds and writes line
 * vertices, while cards are placed per camera in Face through CameraFacing.BeforeRender.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome {
    [HarmonyPatch]
    internal sealed class SketchOutline : MonoBehaviour {
        /// <summary>
        /// Vertex count of each loop, and also the divisor that spaces the angles evenly around the
        /// ring.
        /// </summary>
        private const int Points = 48;
        /// <summary>
        /// Shared by every outline and created at most once: ringMaterial for cards, ink as the
        /// white fallback for lines.
        /// </summary>
        private static Material ink, ringMaterial;
        private readonly List<Renderer> sources = new List<Renderer>();
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private readonly List<MeshRenderer> cards = new List<MeshRenderer>();
        private GrabbableObject item;
        private int frame;
        /// <summary>
        /// Registry of live components, added in Awake and removed in OnDestroy, so Refresh can
        /// find them.
        /// </summary>
        private static readonly List<SketchOutline> all = new List<SketchOutline>();
        /// <summary>
        /// Stays zero until Build has produced shells.
        /// </summary>
        internal int ShellCount { get { return lines.Count + cards.Count; } }
        /// <summary>
        /// Counts enabled cards and enabled lines together.
        /// </summary>
        internal int VisibleCards {
            get {
                int n = 0;
                foreach (MeshRenderer card in cards) if (card != null && card.enabled) n++;
                foreach (LineRenderer line in lines) if (line != null && line.enabled) n++;
                return n;
            }
        }
        internal MeshRenderer FirstCard { get { return cards.Count > 0 ? cards[0] : null; } }
        internal int StrokeFrame { get { return frame; } }
        internal static int Unreadable => 0;
        internal static int BoundsRebuilds;
        internal static int FacesSkipped;
        /// <summary>
        /// shown and shownBounds carry the last LateUpdate result, which Face reads. The other
        /// fields record when and where the bounds were last measured.
        /// </summary>
        private bool shown;
        private Bounds shownBounds;
        private Vector3 boundsPos;
        private Quaternion boundsRot;
        private float boundsRefresh;
        /// <summary>
        /// seed feeds Jitter, and phase desynchronises wobble between items.
        /// </summary>
        private int seed;

        private float phase;
        /// <summary>
        /// Toggling either setting re-runs Refresh.
        /// </summary>
        public static void Init() {
            CartConfig.SketchOutlines.SettingChanged += (_, __) => Refresh();
            CartConfig.OutlineAllItems.SettingChanged += (_, __) => Refresh();
        }
        /// <summary>
        /// Two-handed items never get an outline, and none are wanted while the setting is off.
        /// </summary>
        internal static bool Wanted(GrabbableObject g) {
            return g != null && CartConfig.SketchOutlines.Value &&
                g.itemProperties != null && !g.itemProperties.twoHanded;
        }
        /// <summary>
        /// Hidden while held by a player or an enemy, while pocketed, or while parented under a
        /// shopping cart.
        /// </summary>
        internal static bool ShouldShow(GrabbableObject g) {
            return g != null && !g.isHeld && !g.isHeldByEnemy && !g.isPocketed
                && g.GetComponentInParent<ShoppingCartItem>() == null;
        }
        internal static void Attach(GrabbableObject g) {
            // The GetComponent check keeps repeat calls from adding a second outline.
            if (!Wanted(g) || g.GetComponent<SketchOutline>() != null) return;
            g.gameObject.AddComponent<SketchOutline>();
        }
        private static void Refresh() {
            // Iterates a copy, so removals made in OnDestroy do not touch the list being walked.
            foreach (SketchOutline outline in all.ToArray())
                if (!Wanted(outline.item)) Destroy(outline);
            if (!CartConfig.SketchOutlines.Value) return;
            // Attach skips items already outlined, so only missing outlines are added.
            foreach (GrabbableObject grabbable in FindObjectsOfType<GrabbableObject>()) Attach(grabbable);
        }
        private void Awake() {
            item = GetComponent<GrabbableObject>();
            all.Add(this);
            CameraFacing.Hook();
            seed = GetInstanceID() * 7919;
            // Maps the low ten bits of seed to a phase between 0 and 20 seconds. For example, 512
            // gives 512 / 1023 * 20 ≈ 10.01.
            phase = (seed & 1023) / 1023f * 20f;
        }
        private void OnEnable() { CameraFacing.BeforeRender += Face; }
        private void OnDisable() {
            CameraFacing.BeforeRender -= Face;
            foreach (MeshRenderer card in cards) if (card != null) card.enabled = false;
        }
        /// <summary>
        /// Shells are separate GameObjects, so they are destroyed explicitly along with this
        /// component.
        /// </summary>
        private void OnDestroy() {
            all.Remove(this);
            foreach (LineRenderer line in lines) if (line != null) Destroy(line.gameObject);
            foreach (MeshRenderer card in cards) if (card != null) Destroy(card.gameObject);
        }

        /// <summary>
        /// Gathers mesh and skinned renderers, including inactive ones, that belong to this item
        /// rather than a nested grabbable. Only shadow casters are kept. With no sources nothing is
        /// built, and LateUpdate retries Build on later visible frames.
        /// </summary>
        private void Build() {
            foreach (Renderer source in GetComponentsInChildren<Renderer>(true)) {
                if (!(source is MeshRenderer || source is SkinnedMeshRenderer)) continue;
                if (source.GetComponentInParent<GrabbableObject>() != item) continue;
                if (source.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) sources.Add(source);
            }
            if (sources.Count == 0) return;
            if (ringMaterial == null)
                ringMaterial = GameEffectAssets.Load("item_sketch_ring.png", "RGH_ItemSketchRing");
            // Cards replace lines entirely, so returning here leaves lines empty and LateUpdate
            // skips vertex work.
            if (ringMaterial != null) {
                for (int i = 0; i < 2; i++)
                    cards.Add(GameEffectAssets.Card(null, "SketchOutline", ringMaterial));
                return;
            }
            if (ink == null) {
                // Both colour properties are set because which one exists depends on the shader
                // found.
                Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
                if (shader == null) return;
                ink = new Material(shader) { name = "WhiteSketchInk" };
                if (ink.HasProperty("_UnlitColor")) ink.SetColor("_UnlitColor", Color.white);
                if (ink.HasProperty("_Color")) ink.SetColor("_Color", Color.white);
            }
            // Two world-space loops, the inner and outer stroke, are parented to the item and set
            // to face the view.
            for (int index = 0; index < 2; index++) {
                GameObject world = new GameObject("SketchOutline") { layer = gameObject.layer };
                world.transform.SetParent(transform, false);
                LineRenderer line = world.AddComponent<LineRenderer>();
                line.sharedMaterial = ink; line.useWorldSpace = true;
                line.loop = true; line.positionCount = Points; line.alignment = LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                lines.Add(line);
            }
        }
        private void LateUpdate() {
            // Steps 8 times a second. For example, time 1.0 with phase 10.0 gives floor(88) = 88.
            // It is fixed at 0 when wobble is off.
            frame = CartConfig.OutlineWobble.Value ?
                Mathf.FloorToInt((Time.time + phase) * 8f) : 0;
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            Camera camera = player != null ? player.gameplayCamera : null;
            // Each early exit hides every shell and clears shown, so the next visible frame
            // remeasures the bounds.
            if (!ShouldShow(item)) {
                shown = false;
                foreach (LineRenderer line in lines) if (line != null) line.enabled = false;
                foreach (MeshRenderer card in cards) if (card != null) card.enabled = false;
                return;
            }
            // Shells are built lazily, on the first frame the item could be shown.
            if (lines.Count == 0 && cards.Count == 0) Build();
            if (camera == null) {
                shown = false;
                foreach (LineRenderer line in lines) if (line != null) line.enabled = false;
                foreach (MeshRenderer card in cards) if (card != null) card.enabled = false;
                return;
            }
            float max = CartConfig.OutlineMaxDistance.Value;
            // Compares squared lengths, so a max of 20 is checked against 400.
            if ((transform.position - camera.transform.position).sqrMagnitude > max * max) {
                shown = false;
                foreach (LineRenderer line in lines) if (line != null) line.enabled = false;
                foreach (MeshRenderer card in cards) if (card != null) card.enabled = false;
                return;
            }
            bool found = shown;
            Bounds bounds = shownBounds;
            // Bounds are remeasured when not yet shown, every 0.5 s, after moving more than 1 mm
            // (0.001 squared), or after turning more than 0.1 degrees. Disabled or inactive
            // renderers are left out. If none remain, found stays false and the shells hide.
            if (!shown || Time.time >= boundsRefresh
                || (transform.position - boundsPos).sqrMagnitude > 0.000001f
                || Quaternion.Angle(transform.rotation, boundsRot) > 0.1f) {
                found = false;
                bounds = default;
                foreach (Renderer source in sources) {
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy) continue;
                    if (!found) { bounds = source.bounds; found = true; } else bounds.Encapsulate(source.bounds);
                }
                boundsPos = transform.position;
                boundsRot = transform.rotation;
                boundsRefresh = Time.time + 0.5f;
                BoundsRebuilds++;
            }
            foreach (LineRenderer line in lines) if (line != null) line.enabled = found;
            foreach (MeshRenderer card in cards) if (card != null) card.enabled = found;
            shown = found; shownBounds = bounds;
            // Cards are positioned in Face, so vertex work here is only for line mode.
            if (!found || cards.Count > 0) return;
            Vector3 right = camera.transform.right, up = camera.transform.up, extents = bounds.extents;
            // Projects the box extents onto the camera's right and up axes to get half the
            // on-screen size, with a floor of 0.08 and 22% padding. For example, extents (0.5,
            // 0.2, 0.5) with right = (1, 0, 0) give 0.5 * 1.22 = 0.61.
            float radius = Mathf.Max(0.08f, Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z) * 1.22f;
            float vertical = Mathf.Max(0.08f, Mathf.Abs(up.x) * extents.x + Mathf.Abs(up.y) * extents.y + Mathf.Abs(up.z) * extents.z) * 1.22f;
            // Pulls the ring toward the camera by the extents' length plus 1 cm, so it sits in
            // front of the item.
            Vector3 center = bounds.center - camera.transform.forward * (extents.magnitude + 0.01f);
            for (int index = 0; index < lines.Count; index++) {
                LineRenderer line = lines[index];
                if (line == null) continue;
                line.gameObject.layer = item.gameObject.layer;
                line.startWidth = line.endWidth = CartConfig.OutlineWidth.Value;
                // Each line gets its own offset, and frame % 3 cycles the shape through three
                // variants.
                float offset = index * 2.3f + (frame % 3) * 0.24f;
                for (int point = 0; point < Points; point++) {
                    float a = point * Mathf.PI * 2f / Points;
                    // Scales the radius by at most ±7%.
                    float wave = 1f + 0.045f * Mathf.Sin(3f * a + offset) + 0.025f * Mathf.Sin(7f * a - offset);
                    // Mixing in the other axis skews each ellipse, in opposite directions for the
                    // inner and outer stroke.
                    float thickness = index == 0 ? -0.06f : 0.13f;
                    float x = Mathf.Cos(a) * radius * wave + Mathf.Sin(a) * vertical * thickness;
                    float y = Mathf.Sin(a) * vertical * wave + Mathf.Cos(a) * radius * thickness;
                    line.SetPosition(point, center + right * x + up * y);
                }
            }
        }
        /// <summary>
        /// Runs per camera before render. It is skipped, and counted, when that camera's culling
        /// mask excludes the item's layer.
        /// </summary>
        private void Face(Camera cam) {
            if (!shown || cards.Count == 0 || item == null) return;
            if ((cam.cullingMask & (1 << item.gameObject.layer)) == 0) { FacesSkipped++; return; }
            Transform view = cam.transform;
            Vector3 right = view.right, up = view.up, extents = shownBounds.extents;
            float radius = Mathf.Max(0.08f, Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z) * 1.22f;
            float vertical = Mathf.Max(0.08f, Mathf.Abs(up.x) * extents.x + Mathf.Abs(up.y) * extents.y + Mathf.Abs(up.z) * extents.z) * 1.22f;
            Vector3 toCamera = (view.position - shownBounds.center).normalized;
            // The offset points at this camera's position, not along its forward axis.
            Vector3 center = shownBounds.center + toCamera * (extents.magnitude + 0.01f);
            bool wobble = CartConfig.OutlineWobble.Value;
            float elapsed = Time.time + phase;
            for (int index = 0; index < cards.Count; index++) {
                MeshRenderer card = cards[index];
                if (card == null) continue;
                card.gameObject.layer = item.gameObject.layer;
                // Base roll is -4 or 9 degrees. With wobble, the cards spin at 52 and -70 degrees
                // per second and squash along a sine. They also gain up to ±4.5 degrees and ±3.5%
                // scale of per-frame jitter.
                float roll = index == 0 ? -4f : 9f, squareX = 1f, squareY = 1f;
                if (wobble) {
                    roll += (index == 0 ? 52f : -70f) * elapsed;
                    float spin = Mathf.Sin(elapsed * (index == 0 ? 2.3f : 2.9f) + index * 1.7f);
                    squareX = 1f + 0.055f * spin; squareY = 1f - 0.04f * spin;
                    roll += (Jitter(frame, index, 0) - 0.5f) * 9f;
                    squareX *= 1f + (Jitter(frame, index, 1) - 0.5f) * 0.07f;
                    squareY *= 1f + (Jitter(frame, index, 2) - 0.5f) * 0.07f;
                }
                card.transform.SetPositionAndRotation(center, view.rotation * Quaternion.Euler(0f, 0f, roll));
                // 2.4 times the half-size spans the full width plus 20%.
                card.transform.localScale = new Vector3(radius * 2.4f * squareX, vertical * 2.4f * squareY, 1f);
            }
        }

        /// <summary>
        /// Hashes frame, ring, channel and seed with shifts and a multiply, then scales the low 16
        /// bits into 0 to 1. The same inputs always give the same value, so the jitter changes only
        /// when frame steps.
        /// </summary>
        private float Jitter(int step, int ring, int channel) {
            int h = step * 73856093 ^ ring * 19349663 ^ channel * 83492791 ^ seed;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return ((uint)((h ^ (int)((uint)h >> 15)) & 65535)) / 65535f;
        }
        [HarmonyPatch(typeof(GrabbableObject), "Start"), HarmonyPostfix]
        private static void OnItemStart(GrabbableObject __instance) { Attach(__instance); }
    }
}
