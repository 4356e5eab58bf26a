/*
 * Places a HUD card at one of six candidate positions along the bottom of its parent and moves it
 * when other visible screen-space graphics cover it. Initialize must run first: it caches the
 * transforms and root canvas, pins the anchor and pivot to bottom centre, and snaps the card to
 * slot 0. About once a second, Update scores every slot by how much it is covered, weighted by
 * opacity, and adds a per-row bias. HudPlacementRules.Pick then turns those scores into the target
 * slot. Every frame the card eases toward that target, and Position supplies the coordinates used
 * for both scoring and movement.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome
{
    // Keeps the card at its default slot unless that slot overlaps other visible
    // UI. Position is chosen in layout coordinates and debounced, so the card moves
    // to a different unobstructed corner without flashing frame by frame.
    internal sealed class AdaptiveBulbHud : MonoBehaviour
    {
        private RectTransform rect;
        private RectTransform parent;
        private Canvas canvas;
        /// <summary>
        /// Index 0 to 5 of the target position; even indices are on the right and odd ones on the
        /// left, and index / 2 is the row.
        /// </summary>
        private int slot;
        /// <summary>
        /// Unscaled time of the next scoring pass.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Smoothed anchored position actually applied to the card; it lags behind Position(slot)
        /// while the card is moving.
        /// </summary>
        private Vector2 current;
        private readonly List<Graphic> graphics = new List<Graphic>();

        internal void Initialize()
        {
            rect = transform as RectTransform;
            parent = transform.parent as RectTransform;
            canvas = GetComponentInParent<Canvas>();
            // The root canvas decides which camera is used for converting to screen space.
            if (canvas != null) canvas = canvas.rootCanvas;
            // Both Position and ScreenRect read rect and parent, so the component disables itself
            // rather than run without them.
            if (rect == null || parent == null) { enabled = false; return; }
            // With a bottom-centre anchor and pivot, anchoredPosition.x is the offset of the
            // card's centre from the parent's centre and y is the gap from the parent's bottom,
            // which is what Position returns and ScreenRect assumes.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            current = Position(0);
            rect.anchoredPosition = current;
            nextCheck = Time.unscaledTime + 0.2f;
        }

        /// <summary>
        /// Example: with a 1920x1080 parent and a 200x60 card, maxX = max(120, 960-44-100) = 816
        /// and maxY = 990, so index 3 gives (-816, 34+88) = (-816, 122). In a short parent the rows
        /// clamp to maxY and overlap.
        /// </summary>
        private Vector2 Position(int index)
        {
            float maxX = Mathf.Max(rect.rect.width * 0.5f + 20f,
                parent.rect.width * 0.5f - 44f - rect.rect.width * 0.5f);
            float maxY = Mathf.Max(34f, parent.rect.height - rect.rect.height - 30f);
            float x = index % 2 == 0 ? maxX : -maxX;
            float y = Mathf.Min(34f + (index / 2) * (rect.rect.height + 28f), maxY);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Rebuilds the card's rectangle at a candidate position in the parent's local space, then
        /// converts two opposite corners to screen pixels. Min/max normalise the result in case a
        /// transform flips an axis.
        /// </summary>
        private Rect ScreenRect(Vector2 pos, Camera cam)
        {
            float centerX = parent.rect.center.x + pos.x;
            float bottom = parent.rect.yMin + pos.y;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam,
                parent.TransformPoint(new Vector3(centerX - rect.rect.width * 0.5f, bottom, 0f)));
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam,
                parent.TransformPoint(new Vector3(centerX + rect.rect.width * 0.5f,
                    bottom + rect.rect.height, 0f)));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private void Update()
        {
            if (rect == null || parent == null) return;
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 1.0f;
                // A screen-space overlay canvas converts with a null camera; the other modes use
                // the canvas's world camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ?
                    canvas.worldCamera : null;
                Rect[] slots = new Rect[6];
                float[] penalties = new float[6];
                for (int i = 0; i < 6; i++)
                {
                    slots[i] = ScreenRect(Position(i), cam);
                    // The default slot is preferred; higher slots carry a small
                    // extra penalty.
                    penalties[i] = (i / 2) * 0.015f;
                }
                Vector3[] corners = new Vector3[4];
                // Clamped to 1 so the 40% background test still works when the screen size reads
                // as zero.
                float screenArea = Mathf.Max(1f, (float)(Screen.width * Screen.height));
                foreach (Graphic g in HudGraphicsCache.Graphics)
                {
                    // Skips graphics that are destroyed, disabled or inactive, that are part of
                    // this card, or that sit on an inactive or world-space canvas.
                    if (g == null || !g.enabled || !g.gameObject.activeInHierarchy ||
                        g.transform.IsChildOf(transform) || g.canvas == null ||
                        !g.canvas.isActiveAndEnabled ||
                        g.canvas.rootCanvas.renderMode == RenderMode.WorldSpace) continue;
                    TMP_Text text = g as TMP_Text;
                    if (text != null && string.IsNullOrWhiteSpace(text.text)) continue;
                    // Effective opacity is the colour alpha times the renderer alpha times any
                    // group alpha. Anything under 0.08, and anything culled, is treated as
                    // invisible.
                    float alpha = g.color.a * g.canvasRenderer.GetAlpha();
                    alpha *= HudGraphicsCache.GroupAlpha(g);
                    if (alpha < 0.080f || g.canvasRenderer.cull) continue;
                    Canvas owner = g.canvas.rootCanvas;
                    Camera objectCam = owner.renderMode == RenderMode.ScreenSpaceOverlay ?
                        null : owner.worldCamera;
                    g.rectTransform.GetWorldCorners(corners);
                    Vector2 a = RectTransformUtility.WorldToScreenPoint(objectCam, corners[0]);
                    Vector2 b = RectTransformUtility.WorldToScreenPoint(objectCam, corners[2]);
                    Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                        Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
                    float area = r.width * r.height;
                    if (area > screenArea * 0.40f) continue; // background
                    for (int i = 0; i < slots.Length; i++)
                    {
                        Rect s = slots[i];
                        float w = Mathf.Max(0f,
                            Mathf.Min(s.xMax, r.xMax) - Mathf.Max(s.xMin, r.xMin));
                        float h = Mathf.Max(0f,
                            Mathf.Min(s.yMax, r.yMax) - Mathf.Max(s.yMin, r.yMin));
                        // Adds the covered fraction of the slot scaled by opacity: a fully opaque
                        // graphic over half a slot adds 0.5, far more than the 0.015 row bias.
                        penalties[i] += alpha * w * h / Mathf.Max(1f, s.width * s.height);
                    }
                }
                // Pick receives the previous slot and a 0.005 margin alongside the scores; its
                // result becomes the target that the smoothing below follows.
                slot = HudPlacementRules.Pick(penalties, slot, 0.005f);
            }
            // Frame-rate-independent exponential easing: at 60 fps each frame covers about 12.5%
            // of the remaining distance, and after one second about 99.97%. Unscaled time keeps it
            // moving when the time scale changes.
            current = Vector2.Lerp(current, Position(slot),
                1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            rect.anchoredPosition = current;
        }
    }
}
