/*
 * Shows and animates drift sparks on one cart, driven from LateUpdate by the cart's drift, charge,
 * level and yaw state. The scene objects are built lazily the first time sparks are needed. The
 * materials are static, so every cart shares them, and they are built only once. When the drift
 * level changes, the renderers' materials are swapped. Each frame the code picks which side
 * clusters are on and jitters their rotation and scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalGoHome
{
    /// <summary>
    /// Sparks that streak from under the cart while it drifts, seen by every player.
    /// Each side gets three alpha-clipped streak cards, staggered and swept backwards.
    /// The streak textures are built in code: the albedo carries the color and the
    /// luminance sets the opacity. Below boost level only the inner side of the slide
    /// shows sparks. At boost level they turn blue and both sides show them. If the
    /// textured materials can't be built, flat box meshes are used instead.
    /// </summary>
    internal sealed class DriftSparks : MonoBehaviour
    {
        /// <summary>
        /// Both material arrays and the per-side card lists are indexed by stagger position
        /// 0..Streaks-1, so a renderer at index i always gets the material at index i.
        /// </summary>
        private const int Streaks = 3;
        /// <summary>
        /// white is assigned last in Build, so its null check guards the whole one-time material
        /// setup.
        /// </summary>
        private static Material white, orange, blue;
        private static Material[] orangeStreaks, blueStreaks; // one per stagger position
        private static bool textured;

        private ShoppingCartItem cart;
        private Transform[] clusters;
        private List<MeshRenderer>[] renderers;
        private List<FacingCard>[] cards;
        /// <summary>
        /// Yields nothing before Build has run, and skips destroyed cards.
        /// </summary>
        internal IEnumerable<FacingCard> StreakCards
        {
            get
            {
                if (cards != null)
                    foreach (var side in cards)
                        foreach (var streak in side)
                            if (streak != null)
                                yield return streak;
            }
        }

        /// <summary>
        /// Static, so every cart writes to it; a cart that returns early in LateUpdate leaves the
        /// last value in place.
        /// </summary>
        public static bool AnyVisible { get; private set; }
        /// <summary>
        /// -1 matches no real level, so the first active frame always assigns materials.
        /// </summary>
        private int shownLevel = -1;

        private void Awake()
        {
            cart = GetComponent<ShoppingCartItem>();
        }

        private void Build()
        {
            if (white == null)
            {
                Material vanilla = CartVisuals.FindVanillaLitMaterial();
                orangeStreaks = new Material[Streaks];
                blueStreaks = new Material[Streaks];
                textured = true;
                for (int i = 0; i < Streaks; i++)
                {
                    Texture2D streak = GameEffectAssets.SparkStreakTexture(11 + i * 7);
                    orangeStreaks[i] = GameEffectAssets.FromTexture(streak,
                        "RGH_SparkStreakOrange" + i, new Color(1f, 0.45f, 0.08f) * 14f, 0.2f);
                    blueStreaks[i] = GameEffectAssets.FromTexture(streak,
                        "RGH_SparkStreakBlue" + i, new Color(0.35f, 0.65f, 1f) * 16f, 0.2f);
                    // textured stays true only if all six streak materials were built; one failure
                    // switches every cart to the box fallback.
                    textured &= orangeStreaks[i] != null && blueStreaks[i] != null;
                }
                orange = ReactorVisuals.Emissive(CartVisuals.MakeMaterial(vanilla, "SparkOrange",
                    new Color(1f, 0.45f, 0.05f)), new Color(1f, 0.4f, 0.05f) * 60f);
                blue = ReactorVisuals.Emissive(CartVisuals.MakeMaterial(vanilla, "SparkBlue",
                    new Color(0.3f, 0.6f, 1f)), new Color(0.25f, 0.55f, 1f) * 70f);
                white = orange; // fallback material, now orange-tinted
            }

            var root = new GameObject("DriftSparks");
            root.transform.SetParent(transform, false);
            clusters = new Transform[2];
            renderers = new List<MeshRenderer>[2];
            cards = new List<FacingCard>[2];
            // The fixed seed gives every cart the same fallback spray shape.
            var rng = new System.Random(5);
            for (int side = 0; side < 2; side++)
            {
                var cluster = new GameObject(side == 0 ? "Left" : "Right");
                cluster.transform.SetParent(root.transform, false);
                float fromX = side == 0 ? -1f : 1f;
                // Offsets the cluster to its side of the cart, slightly above the ground and
                // behind the center.
                cluster.transform.localPosition = new Vector3(fromX * 0.42f, 0.04f, -0.5f);
                renderers[side] = new List<MeshRenderer>();
                cards[side] = new List<FacingCard>();
                if (textured)
                {
                    // Three staggered streaks trailing backwards along the sweep,
                    // each its own facing card.
                    for (int i = 0; i < Streaks; i++)
                    {
                        // Fans the streaks around straight back; on the right side (fromX = 1) the
                        // yaw angles are -9, 0 and +9 degrees for i = 0, 1, 2.
                        float inward = (i - 1) * 9f * fromX;
                        // Lengths are 1.2, 1.6 and 2.0 for i = 0, 1, 2.
                        float len = 1.2f + 0.4f * i;
                        Vector3 sweep = Quaternion.Euler(0f, inward, 0f) * Vector3.back;
                        // The card is centered half its length along the sweep, so it starts at
                        // the cluster origin; each later card is lifted 0.01 higher.
                        var streak = FacingCard.Create(cluster.transform, "OriginalSpark",
                            orangeStreaks[i], FacingCard.Mode.Axial,
                            sweep * (len * 0.5f) + Vector3.up * (0.01f * i),
                            new Vector2(0.34f, len));
                        // The sweep direction becomes the card's axis, so the Axial card turns
                        // around the streak direction.
                        streak.axis = sweep;
                        cards[side].Add(streak);
                        renderers[side].Add(streak.card);
                    }
                }
                else
                {
                    // Fallback: a spray of thin boxes merged into one mesh.
                    var boxes = new List<CombineInstance>();
                    for (int i = 0; i < 14; i++)
                    {
                        var rot = Quaternion.Euler(-10f - (float)rng.NextDouble() * 35f,
                            (float)(rng.NextDouble() - 0.5) * 70f, 0f);
                        float len = 0.25f + (float)rng.NextDouble() * 0.4f;
                        CartVisuals.Box(boxes, rot * new Vector3(0f, 0f, -len * 0.5f - 0.03f),
                            rot, new Vector3(0.035f, 0.035f, len));
                    }
                    var mesh = CartVisuals.MakeRenderer(cluster, "Streaks", boxes, white);
                    mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderers[side].Add(mesh);
                }
                clusters[side] = cluster.transform;
                // Clusters start hidden; LateUpdate turns them on per side.
                cluster.SetActive(false);
            }
        }

        /// <summary>
        /// Destroying only this component would leave the card objects and their root under the
        /// cart, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (cards != null)
                foreach (var side in cards)
                    foreach (var streak in side)
                        if (streak != null)
                            Destroy(streak.gameObject);
            // clusters[0].parent is the DriftSparks root, so this removes both clusters and the
            // fallback meshes with it.
            if (clusters != null && clusters[0] != null) Destroy(clusters[0].parent.gameObject);
        }

        private void LateUpdate()
        {
            if (cart == null) return;
            // Sparks show while drifting, or while charging with a drift level above 0 and speed
            // above 2.
            bool active = cart.IsDrifting ||
                          (cart.IsCharging && cart.DriftLevel > 0 && cart.Speed > 2f);
            // Nothing is built until the first frame the sparks are active.
            if (clusters == null)
            {
                if (!active) return;
                Build();
            }
            int level = cart.DriftLevel;
            // Materials are only swapped on a level change while active, not every frame.
            if (active && level != shownLevel)
            {
                for (int side = 0; side < 2; side++)
                    for (int i = 0; i < renderers[side].Count; i++)
                        renderers[side][i].sharedMaterial = textured
                            ? (level >= 2 ? blueStreaks[i] : orangeStreaks[i])
                            : (level >= 2 ? blue : level == 1 ? orange : white);
                shownLevel = level;
            }
            bool yawingRight = cart.DriftYawRate > 0f;
            for (int side = 0; side < 2; side++)
            {
                // A positive yaw rate marks the left cluster (side 0) as inner. For example, at
                // level 1 with yaw > 0, only the left side shows; at level 2, both sides do.
                bool inner = yawingRight ? side == 0 : side == 1;
                bool on = active && (inner || level >= 2);
                // Only calls SetActive when the state changes.
                if (clusters[side].gameObject.activeSelf != on)
                    clusters[side].gameObject.SetActive(on);
                if (!on) continue;
                if (textured)
                {
                    // Jitter the streaks each frame and randomly drop a few of them.
                    clusters[side].localRotation = Quaternion.Euler(0f, Random.Range(-12f, 12f), 0f);
                    // At level 2 the length range 0.75–1.2 becomes 0.9375–1.5.
                    float longScale = Random.Range(0.75f, 1.2f) * (level >= 2 ? 1.25f : 1f);
                    clusters[side].localScale = new Vector3(Random.Range(0.8f, 1.2f), 1f, longScale);
                    foreach (var streak in cards[side])
                        streak.visible = Random.value > 0.12f;
                }
                else
                {
                    // The fallback gets a stronger yaw jitter than the textured streaks, plus some
                    // pitch jitter.
                    clusters[side].localRotation = Quaternion.Euler(Random.Range(-8f, 8f),
                        Random.Range(-25f, 25f), 0f);
                    float scale = Random.Range(0.6f, 1.3f) * (level >= 2 ? 1.3f : 1f);
                    clusters[side].localScale = new Vector3(scale, scale, scale * Random.Range(0.8f, 1.4f));
                }
            }
            AnyVisible = active;
        }
    }
}
