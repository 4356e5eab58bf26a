/*
 * Draws a shopping-cart readout on the game HUD while the local player holds a ShoppingCartItem: a
 * title, the loot value, a load bar, three fuel tanks and a state word. Ensure creates one
 * instance under the HUD container, and Build creates every child text and image once. Each frame,
 * Update fades the panel in or out. While a cart is held, Update also re-scores six candidate
 * positions against visible HUD graphics every 0.4 seconds through PickSlot, eases the panel
 * toward the winning slot, and refreshes bars and labels from the cart. The bars and tanks change
 * size only through their anchors and offsets. The static Visible, Side and clutter members expose
 * this state to other code.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome
{
    /// <summary>
    /// HUD for the shopping cart: boost fuel, cart load and loot value, styled like the vanilla
    /// weight readout.
    ///
    /// Fully custom: no prefab and no mod dependency. It sits near the bottom middle of the HUD
    /// container and fades in while a cart is held.
    /// </summary>
    internal class CartHud : MonoBehaviour
    {
        /// <summary>
        /// The single live HUD. Ensure sets it, and OnDestroy clears it only when the object being
        /// destroyed is the one stored here.
        /// </summary>
        private static CartHud instance;

        /// <summary>
        /// Alpha rises at 6 per second in Update, so this becomes true about 0.08 seconds (0.5 / 6)
        /// after a cart is picked up.
        /// </summary>
        public static bool Visible =>
            instance != null && instance.group != null && instance.group.alpha > 0.5f;

        /// <summary>Clutter per side from the last probe.</summary>
        public static float LastClutterLeft, LastClutterRight;

        /// <summary>
        /// Reports the side chosen by the last probe, or "none" until Ensure has built an instance.
        /// </summary>
        public static string Side => instance == null ? "none" : instance.onRight ? "right" : "left";

        /// <summary>
        /// Both arrays are filled by MakeTank and indexed 0 to TankCount - 1, so their length must
        /// match TankCount.
        /// </summary>
        private readonly RectTransform[] tankFill = new RectTransform[3];
        private readonly Image[] tankFillImage = new Image[3];

        // Anchored at the bottom middle of the HUD container. Row zero sits at BottomY; other
        // rows stack upward toward the middle of the screen.
        private const float Width = 270f;
        /// <summary>
        /// Height is also used by TargetY and CandidateRect, so a slot's probed area matches the
        /// drawn panel.
        /// </summary>
        private const float Height = 112f;
        private const float Margin = 36f;
        private const float BottomY = 120f;

        /// <summary>
        /// SetTanks splits the fuel range evenly over this many tanks.
        /// </summary>
        private const int TankCount = 3;

        private CanvasGroup group;
        private TextMeshProUGUI title, value, loadCount, tankLabel, tankState;
        private RectTransform loadFill;
        private Color hudColor = new Color(1f, 0.43f, 0f, 1f);
        /// <summary>
        /// Starts on the right to match slot 0, because even slot numbers mean the right side.
        /// </summary>
        private bool onRight = true;
        private float x;
        private float y = BottomY;
        /// <summary>
        /// Slot index from 0 to 5: the parity gives the side and slot / 2 gives the row.
        /// </summary>
        private int hudSlot;
        /// <summary>
        /// Starts at zero, so the first Update with a cart probes for clutter straight away.
        /// </summary>
        private float clutterTimer;
        private Canvas rootCanvas;

        /// <summary>
        /// Can be called repeatedly: it returns at once if a HUD exists, and does nothing until
        /// HUDManager and its container are available.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null)
            {
                return;
            }

            var hud = HUDManager.Instance;
            if (hud == null || hud.HUDContainer == null)
            {
                return;
            }

            // worldPositionStays false keeps the new object's layout local to the HUD container.
            var go = new GameObject("LethalGoHomeCartHud", typeof(RectTransform));
            go.transform.SetParent(hud.HUDContainer.transform, false);
            instance = go.AddComponent<CartHud>();
            instance.Build(hud);
        }

        /// <summary>
        /// Runs straight after AddComponent in Ensure, before any Update, which uses group and the
        /// child objects without null checks.
        /// </summary>
        private void Build(HUDManager hud)
        {
            // Weight font/color keep the readout visually tied to the vanilla HUD.
            var font = hud.weightCounter != null ? hud.weightCounter.font : null;
            if (hud.weightCounter != null)
            {
                hudColor = hud.weightCounter.color;
            }

            // The root canvas is kept so that PickSlot can find the camera needed for screen
            // projection.
            var canvas = GetComponentInParent<Canvas>();
            rootCanvas = canvas != null ? canvas.rootCanvas : null;

            var rect = (RectTransform)transform;
            // The anchor and pivot sit at the parent's bottom middle, so anchoredPosition.x is an
            // offset from the centre and y is the height above the bottom.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(Width, Height);
            // Starting at the right-hand target means the first fade-in does not slide in from the
            // centre.
            x = TargetX(onRight);
            rect.anchoredPosition = new Vector2(x, BottomY);

            group = gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            // Child positions are measured from the panel's bottom-left corner because MakeText
            // anchors at zero. The title covers 0–189 and the right-aligned value covers 81–270,
            // so they share space but align at opposite ends.
            title = MakeText("Title", font, 15f, TextAlignmentOptions.Left,
                new Vector2(0f, 90f), new Vector2(189f, 20f));
            title.text = "SHOPPING CART";
            value = MakeText("Value", font, 15f, TextAlignmentOptions.Right,
                new Vector2(81f, 90f), new Vector2(189f, 20f));

            var loadLabel = MakeText("LoadLabel", font, 13f, TextAlignmentOptions.Left,
                new Vector2(0f, 66f), new Vector2(60f, 18f));
            loadLabel.text = "LOAD";
            loadFill = MakeBar("LoadBar", new Vector2(58f, 69f), new Vector2(150f, 12f));
            loadCount = MakeText("LoadCount", font, 13f, TextAlignmentOptions.Right,
                new Vector2(210f, 66f), new Vector2(60f, 18f));

            tankLabel = MakeText("TankLabel", font, 13f, TextAlignmentOptions.Left,
                new Vector2(0f, 18f), new Vector2(58f, 18f));
            tankLabel.text = "BOOST";
            // The tanks sit at x 62, 106 and 150 and are 34 wide each, so the last one ends at
            // 184, just before the state text at 194.
            for (int i = 0; i < TankCount; i++)
            {
                MakeTank(i, new Vector2(62f + i * 44f, 4f));
            }

            tankState = MakeText("TankState", font, 13f, TextAlignmentOptions.Right,
                new Vector2(194f, 18f), new Vector2(76f, 18f));
        }

        private TextMeshProUGUI MakeText(string name, TMP_FontAsset font, float size,
            TextAlignmentOptions align, Vector2 pos, Vector2 sizeDelta)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rect = (RectTransform)go.transform;
            // Anchors and pivot at the parent's bottom-left corner make pos an offset from that
            // corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = pos;
            rect.sizeDelta = sizeDelta;
            var text = go.AddComponent<TextMeshProUGUI>();
            // Without the weight counter's font, TextMeshPro keeps its default font.
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = size;
            text.alignment = align;
            text.color = hudColor;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Creates a plain coloured rectangle under the given parent, placed from its bottom-left
        /// corner, that ignores raycasts.
        /// </summary>
        private Image MakeRect(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>Left-anchored fill bar; resize with SetFill.</summary>
        private RectTransform MakeBar(string name, Vector2 pos, Vector2 size)
        {
            // The background track uses the HUD colour at 18% alpha.
            var back = MakeRect(name, transform, pos, size,
                new Color(hudColor.r, hudColor.g, hudColor.b, 0.18f));
            var fill = MakeRect("Fill", back.transform, Vector2.zero, Vector2.zero, hudColor);
            var fillRect = fill.rectTransform;
            // AnchorMin and anchorMax share x = 0, so the fill starts with no width. SetFill
            // widens it by moving anchorMax.x.
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = new Vector2(0f, 1f);
            // These offsets inset the fill 2 units from each edge of the track.
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);
            return fillRect;
        }

        /// <summary>A small fuel tank with cap and nozzle. Filling only re-anchors
        /// RectTransforms; no TMP rebuilds per frame.</summary>
        private void MakeTank(int i, Vector2 pos)
        {
            // The tank outline uses the HUD colour at 22% alpha.
            var outline = new Color(hudColor.r, hudColor.g, hudColor.b, 0.22f);
            var body = MakeRect("Tank" + i, transform, pos, new Vector2(34f, 46f), outline);
            // Cap + nozzle.
            MakeRect("Cap", body.transform, new Vector2(9f, 46f), new Vector2(16f, 6f), outline);
            MakeRect("Nozzle", body.transform, new Vector2(14f, 52f), new Vector2(6f, 5f), outline);
            var fill = MakeRect("Fill", body.transform, Vector2.zero, Vector2.zero, hudColor);
            var fillRect = fill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            // AnchorMax.y of 0 together with matching y offsets of 3 gives the fill zero height
            // until SetTanks raises it.
            fillRect.anchorMax = new Vector2(1f, 0f);
            fillRect.offsetMin = new Vector2(3f, 3f);
            fillRect.offsetMax = new Vector2(-3f, 3f);
            tankFill[i] = fillRect;
            tankFillImage[i] = fill;
        }

        /// <summary>
        /// Example: an amount of 0.5 on the 150-wide track spans 75 units of anchor, and the 2-unit
        /// insets on both sides leave a fill 71 wide.
        /// </summary>
        private static void SetFill(RectTransform fill, float amount)
        {
            fill.anchorMax = new Vector2(Mathf.Clamp01(amount), 1f);
            // An empty bar has zero width instead of a 4-unit inverted strip.
            fill.offsetMax = new Vector2(amount > 0f ? -2f : 2f, -2f);
        }

        /// <summary>Tanks: each equals 1/<see cref="TankCount"/> of the range, and the partly-filled
        /// one fills from the bottom.</summary>
        private void SetTanks(float amount, Color color)
        {
            for (int i = 0; i < TankCount; i++)
            {
                // Example for amount 0.5: the product is 1.5, so tank 0 gets 1, tank 1 gets 0.5
                // and tank 2 gets 0 (clamped up from -0.5).
                float f = Mathf.Clamp01(amount * TankCount - i);
                tankFill[i].anchorMax = new Vector2(1f, f);
                // This uses the same zero-height trick as SetFill when a tank is empty.
                tankFill[i].offsetMax = new Vector2(-3f, f > 0f ? -3f : 3f);
                tankFillImage[i].color = color;
            }
        }

        /// <summary>
        /// Example with a 1280-wide parent: 640 - 36 - 135 = 469. Because 135 is half the panel's
        /// width, the panel's outer edge stays Margin units from the container's edge. If the
        /// parent's width is unknown, 640 is used as half the width.
        /// </summary>
        private float TargetX(bool right)
        {
            var rect = transform.parent as RectTransform;
            float half = rect != null && rect.rect.width > 0f ? rect.rect.width * 0.5f : 640f;
            const float away = 135f;
            float distance = half - Margin - away;
            return right ? distance : -distance;
        }

        /// <summary>
        /// Rows sit at 120, 256 and 392, capped at the parent's height minus Height minus 30, but
        /// never below BottomY. Example: a parent 720 high gives a cap of 578, so all three rows
        /// fit.
        /// </summary>
        private float TargetY(int row)
        {
            var rect = transform.parent as RectTransform;
            float top = rect != null ? Mathf.Max(BottomY, rect.rect.height - Height - 30f) : 392f;
            return Mathf.Min(BottomY + row * 136f, top);
        }

        /// <summary>
        /// Converts the panel's rectangle at a given slot into a screen-pixel rectangle. The parent
        /// rect's centre x and yMin are added because the panel anchors at the parent's bottom
        /// middle. Without a parent this returns an empty rect, so every slot scores only its row
        /// penalty.
        /// </summary>
        private Rect CandidateRect(bool right, int row, Camera cam)
        {
            var parent = transform.parent as RectTransform;
            if (parent == null)
            {
                return default;
            }

            float hiddenX = parent.rect.center.x + TargetX(right);
            float hiddenY = parent.rect.yMin + TargetY(row);
            var a = RectTransformUtility.WorldToScreenPoint(
                cam, parent.TransformPoint(new Vector3(hiddenX - Width * 0.5f, hiddenY, 0f)));
            var c = RectTransformUtility.WorldToScreenPoint(
                cam, parent.TransformPoint(new Vector3(hiddenX + Width * 0.5f, hiddenY + Height, 0f)));
            // Taking the min and max of each axis keeps the rect valid even if the projection
            // swaps corner order.
            return Rect.MinMaxRect(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y),
                Mathf.Max(a.x, c.x), Mathf.Max(a.y, c.y));
        }

        private static readonly System.Collections.Generic.List<Graphic> graphics = new System.Collections.Generic.List<Graphic>();

        /// <summary>
        /// Returns the area of intersection, or 0 when the rects do not touch. Example: two 10×10
        /// squares offset by 5 on each axis overlap by 25.
        /// </summary>
        private static float Overlap(Rect a, Rect b)
        {
            return Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin))
                * Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin));
        }

        /// <summary>
        /// Scores six slots, with even indices on the right and odd on the left, and rows given by
        /// i / 2. Each row above the bottom starts 0.015 higher, so a lower row wins when clutter
        /// is equal.
        /// </summary>
        private int PickSlot()
        {
            // Overlay canvases project with a null camera.
            var cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;
            var rects = new Rect[6];
            var scores = new float[6];
            for (int i = 0; i < rects.Length; i++)
            {
                rects[i] = CandidateRect(i % 2 == 0, i / 2, cam);
                scores[i] = (i / 2) * 0.015f;
            }

            var f = HudGraphicsCache.Graphics;
            var corners = new Vector3[4];
            float screenArea = Mathf.Max(1f, Screen.width * Screen.height);
            foreach (var graphic in f)
            {
                // Skips this HUD's own children, blank text, graphics that are disabled or on
                // inactive canvases, and anything on a world-space canvas.
                if (graphic == null || !graphic.enabled || !graphic.gameObject.activeInHierarchy
                    || graphic.transform.IsChildOf(transform) || graphic.canvas == null
                    || !graphic.canvas.isActiveAndEnabled
                    || graphic is TMP_Text text && string.IsNullOrWhiteSpace(text.text)
                    || graphic.canvas.rootCanvas != null
                        && graphic.canvas.rootCanvas.renderMode == RenderMode.WorldSpace)
                {
                    continue;
                }

                // Visibility multiplies the colour alpha, the renderer alpha and the factor from
                // HudGraphicsCache.GroupAlpha. Faint or culled graphics are ignored.
                float visibility = graphic.color.a * graphic.canvasRenderer.GetAlpha()
                    * HudGraphicsCache.GroupAlpha(graphic);
                if (visibility < 0.08f || graphic.canvasRenderer.cull)
                {
                    continue;
                }

                var canvasParent = graphic.canvas.rootCanvas;
                var pick = canvasParent != null && canvasParent.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvasParent.worldCamera : null;
                // GetWorldCorners returns the corners clockwise from the bottom left, so indices 0
                // and 2 are opposite corners.
                graphic.rectTransform.GetWorldCorners(corners);
                var low = RectTransformUtility.WorldToScreenPoint(pick, corners[0]);
                var high = RectTransformUtility.WorldToScreenPoint(pick, corners[2]);
                var bounds = Rect.MinMaxRect(Mathf.Min(low.x, high.x), Mathf.Min(low.y, high.y),
                    Mathf.Max(low.x, high.x), Mathf.Max(low.y, high.y));
                // Graphics covering more than 40% of the screen are excluded from scoring.
                if (bounds.width * bounds.height > screenArea * 0.4f)
                {
                    continue;
                }

                for (int i = 0; i < scores.Length; i++)
                {
                    // Adds the fraction of the slot's area covered, weighted by visibility.
                    // Example: a fully visible graphic covering half of a slot adds 0.5.
                    scores[i] += visibility * Overlap(rects[i], bounds)
                        / Mathf.Max(1f, rects[i].width * rects[i].height);
                }
            }

            // Even scores are right-hand slots and odd scores are left-hand slots. Each side
            // reports its least cluttered row.
            LastClutterRight = Mathf.Min(scores[0], Mathf.Min(scores[2], scores[4]));
            LastClutterLeft = Mathf.Min(scores[1], Mathf.Min(scores[3], scores[5]));
            // The choice is handed to HudPlacementRules.Pick with the scores, the current slot and
            // a margin of 0.005.
            return HudPlacementRules.Pick(scores, hudSlot, 0.005f);
        }

        private void Update()
        {
            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            ShoppingCartItem cart = null;
            // A cart counts only if the local player is alive, is holding it, and the cart reports
            // that same player as its holder.
            if (local != null && !local.isPlayerDead
                && local.currentlyHeldObjectServer is ShoppingCartItem held
                && held.playerHeldBy == local)
            {
                cart = held;
            }

            // Fading takes about 1/6 of a second. Returning early while no cart is held freezes
            // position and text during the fade-out.
            group.alpha = Mathf.MoveTowards(group.alpha, cart != null ? 1f : 0f,
                Time.deltaTime * 6f);
            if (cart == null)
            {
                return;
            }

            // Re-probe screen clutter periodically; the position eases toward the chosen slot.
            clutterTimer -= Time.deltaTime;
            // Re-probes at most every 0.4 seconds instead of scanning HUD graphics every frame.
            if (clutterTimer <= 0f)
            {
                clutterTimer = 0.4f;
                hudSlot = PickSlot();
                onRight = hudSlot % 2 == 0;
            }

            // Frame-rate-independent easing: each frame closes 1 - e^(-8·dt) of the remaining gap,
            // which is about 12.5% at 60 fps.
            x = Mathf.Lerp(x, TargetX(onRight), 1f - Mathf.Exp(-8f * Time.deltaTime));
            y = Mathf.Lerp(y, TargetY(hudSlot / 2), 1f - Mathf.Exp(-8f * Time.deltaTime));
            ((RectTransform)transform).anchoredPosition = new Vector2(x, y);

            int count = cart.ContentCount;
            int capacity = CartConfig.MaxItems.Value;
            // A capacity of zero or less gives an empty bar, and the next line then shows FULL
            // because count >= capacity.
            SetFill(loadFill, capacity > 0 ? (float)count / capacity : 0f);
            loadCount.text = count >= capacity ? "FULL" : string.Format("{0}/{1}", count, capacity);
            value.text = string.Format("${0}", cart.LootValue);

            // Red blinks only when the jet is out of gas.
            var red = new Color(1f, 0.15f, 0.1f);
            if (cart.Reactor != null)
            {
                title.text = "SHOPPING CART + JET";
                tankLabel.text = "GAS";
                int gas = cart.Reactor.Gas;
                // Spreads gas plus BurnLeft over three tanks. Example: gas 2 and BurnLeft 0.5 give
                // 2.5 / 3 ≈ 0.83, so the tanks show 1, 1 and 0.5.
                float total = (gas + cart.BurnLeft) / 3f;
                if (cart.IsThrusting)
                {
                    SetTanks(total, Color.Lerp(hudColor, Color.white, 0.5f));
                    tankState.text = "FIRE";
                }
                else if (gas <= 0)
                {
                    // The colour changes twice per second, on for 0.25 seconds and off for 0.25
                    // seconds.
                    bool blink = Mathf.Repeat(Time.time * 2f, 1f) < 0.5f;
                    SetTanks(0f, blink ? red : hudColor);
                    tankState.text = "NO GAS";
                }
                else
                {
                    SetTanks(total, hudColor);
                    tankState.text = "LMB";
                }
                // Returning here skips the boost and charge display used for a cart without a
                // reactor.
                return;
            }

            title.text = "SHOPPING CART";
            tankLabel.text = "BOOST";
            var blue = new Color(0.35f, 0.7f, 1f);
            // DriftLevel 2 or above uses blue, and lower levels use orange.
            var drift = cart.DriftLevel >= 2 ? blue : new Color(1f, 0.55f, 0.1f);
            // Order matters: boosting takes priority over a pending jump, and a pending jump takes
            // priority over charging.
            if (cart.IsBoosting)
            {
                SetTanks(cart.BoostFraction, Color.Lerp(hudColor, Color.white, 0.6f));
                tankState.text = cart.JumpAllowed ? "JUMP!" : "GO!";
            }
            else if (cart.JumpAllowed)
            {
                SetTanks(0f, hudColor);
                tankState.text = "JUMP!";
            }
            else if (cart.IsCharging)
            {
                if (cart.DriftLevel > 0)
                {
                    // Full bar + flashing colour: super (blue) or drift (orange) is armed.
                    bool flash = Mathf.Repeat(Time.time * 8f, 1f) < 0.5f;
                    SetTanks(1f, flash ? drift
                        : Color.Lerp(drift, Color.white, 0.5f));
                    tankState.text = cart.DriftLevel >= 2 ? "SUPER!" : "DRIFT!";
                }
                else if (cart.IsDrifting)
                {
                    SetTanks(cart.ChargeFraction, Color.Lerp(hudColor, drift, 0.5f));
                    tankState.text = "DRIFT";
                }
                else if (cart.ChargeReady)
                {
                    // This flash runs at three cycles per second, alternating white and the HUD
                    // colour.
                    bool flash = Mathf.Repeat(Time.time * 6f, 1f) < 0.5f;
                    SetTanks(1f, flash ? Color.white : hudColor);
                    tankState.text = "RELEASE";
                }
                else
                {
                    SetTanks(cart.ChargeFraction, hudColor);
                    tankState.text = cart.ChargeStalled ? "ROLL!" : "HOLD";
                }
            }
            else
            {
                SetTanks(0f, hudColor);
                tankState.text = "LMB";
            }
        }

        /// <summary>
        /// Clears instance only when this object is the registered one, so that Ensure can build a
        /// new HUD afterwards.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
