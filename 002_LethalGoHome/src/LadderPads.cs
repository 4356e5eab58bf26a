/*
 * For the local player, shows spring pads beside ladders while they push or ride a cart. When the
 * pushed cart or the player reaches a pad, a coroutine carries the player up over the ladder's top
 * and sets them down past it. Update runs all of this each frame: it finds the cart, rescans
 * ladder triggers every two seconds while pads are visible, and builds, shows, hides, animates or
 * drops pads before checking for a launch. The static ladder list is shared by Scan, Register and
 * Update. Update and Launch share Flying and the cooldown, so one flight runs at a time and the
 * next must wait 1.5 seconds after it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalGoHome
{
    // Jump pads at the foot of ladders that lift a player pushing a cart up to the ladder's top.
    internal sealed class LadderPads : MonoBehaviour
    {
        /// <summary>
        /// Set by Create to the component added to the plugin's GameObject; later Create calls keep
        /// this one.
        /// </summary>
        private static LadderPads? instance;
        /// <summary>
        /// These three materials are built on the first BuildPad call and then shared by every pad.
        /// </summary>
        private static Material? padMat;
        private static Material? ringMat;
        private static Material? arrowMat;
        /// <summary>
        /// Counts down only while pads are shown. It starts at zero, so the first frame that shows
        /// pads scans at once.
        /// </summary>
        private float scanTimer;
        /// <summary>
        /// Drops every frame and is set to 1.5 when a flight ends; no launch can start while it is
        /// above zero.
        /// </summary>
        private float cooldown;

        /// <summary>
        /// One tracked ladder. Entries from Scan carry their InteractTrigger; entries from Register
        /// have no trigger.
        /// </summary>
        internal sealed class Ladder
        {
            internal InteractTrigger? trigger;
            internal Transform? bottom;
            internal Transform? top;
            internal GameObject? pad;
            internal Transform? spring;
            internal float bounce;

            /// <summary>
            /// A ladder without a trigger stays alive as long as both end transforms exist. One
            /// with a trigger also needs it to still be an interactable, active ladder. Update
            /// drops dead entries and destroys their pads.
            /// </summary>
            internal bool Alive => bottom != null && top != null
                && (trigger == null || (trigger.isLadder && trigger.interactable
                    && trigger.gameObject.activeInHierarchy));
        }

        private static readonly List<Ladder> ladders = new List<Ladder>();
        internal static IReadOnlyList<Ladder> All => ladders;

        /// <summary>
        /// Adds at most one LadderPads component, because the instance check skips the add once one
        /// exists.
        /// </summary>
        internal static void Create(Plugin plugin)
        {
            if (instance == null)
                instance = plugin.gameObject.AddComponent<LadderPads>();
        }

        /// <summary>
        /// Registered ladders have no trigger, and Scan's duplicate check compares triggers only.
        /// Calling this twice with the same transforms therefore gives two entries and two pads.
        /// </summary>
        internal static Ladder Register(Transform bottom, Transform top)
        {
            var l = new Ladder { bottom = bottom, top = top };
            ladders.Add(l);
            return l;
        }

        /// <summary>
        /// PadRadius sizes the disc and scales the spring wobble. TriggerRadius is the horizontal
        /// distance within which the player or cart sets off a launch.
        /// </summary>
        internal const float PadRadius = 0.6f;
        internal const float TriggerRadius = 1.15f;

        /// <summary>
        /// Statistics from the last flight, written at the end of Launch.
        /// </summary>
        internal static int Launches;
        internal static float LastPeakAboveTop;
        internal static float LastFlightSeconds;
        /// <summary>
        /// True from the first step of Launch until it finishes. While it is set, Update starts no
        /// other launch.
        /// </summary>
        internal static bool Flying;

        // The cart the player is pushing or holding
        private static ShoppingCartItem? PushedCart(PlayerControllerB? p)
        {
            // Only a cart held in the player's server-held slot counts. Whether it can launch is
            // left to LadderPadRules.CanLaunch, which gets the ownership, control, alive, holding,
            // holder and pocket flags.
            if (p == null || !(p.currentlyHeldObjectServer is ShoppingCartItem held))
                return null;
            return LadderPadRules.CanLaunch(p.IsOwner, p.isPlayerControlled, !p.isPlayerDead,
                    p.isHoldingObject, held.isHeld, held.playerHeldBy == p, held.isPocketed)
                ? held : null;
        }

        // The cart the player is riding
        private static ShoppingCartItem? RiddenCart(PlayerControllerB? p)
        {
            // Riding is recognised by the player's current animation trigger being the cart's
            // hopTrigger, found by searching up the trigger's parents.
            if (p == null || !p.IsOwner || !p.isPlayerControlled || p.isPlayerDead
                || p.currentTriggerInAnimationWith == null)
                return null;
            var cart = p.currentTriggerInAnimationWith.GetComponentInParent<ShoppingCartItem>();
            return cart != null && p.currentTriggerInAnimationWith == cart.hopTrigger
                ? cart : null;
        }

        private void Update()
        {
            // Before the network manager exists, local is null, so both carts are null and no pads
            // are shown.
            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // With the config option off, both carts are null: pads hide and nothing launches.
            var cart = CartConfig.LadderJumpPads.Value ? PushedCart(local) : null;
            var ridden = CartConfig.LadderJumpPads.Value ? RiddenCart(local) : null;
            // Riding a cart shows the pads, but only a pushed cart can launch (see the cart check
            // before the launch loop).
            bool show = cart != null || ridden != null;

            // Because of the short-circuit, the timer is only decremented while pads are visible.
            if (show && (scanTimer -= Time.deltaTime) <= 0f)
            {
                scanTimer = 2f;
                Scan();
            }

            // The loop walks backwards so that RemoveAt does not skip the entry after a removed
            // one.
            for (int i = ladders.Count - 1; i >= 0; i--)
            {
                var l = ladders[i];
                if (!l.Alive)
                {
                    if (l.pad != null)
                        Destroy(l.pad);
                    ladders.RemoveAt(i);
                    continue;
                }
                // Pads are built lazily, the first time they need to be shown.
                if (show && l.pad == null)
                    BuildPad(l);
                if (l.pad != null)
                {
                    // SetActive is called only when the state actually changes.
                    if (l.pad.activeSelf != show)
                        l.pad.SetActive(show);
                    if (show)
                        Animate(l);
                }
            }

            cooldown -= Time.deltaTime;
            if (cart == null || Flying || cooldown > 0f || local == null)
                return;
            // No launch while the player is climbing a ladder or is in a special interact
            // animation, such as riding.
            if (local.isClimbingLadder || local.inSpecialInteractAnimation)
                return;
            foreach (var l in ladders)
            {
                if (l.pad == null)
                    continue;
                var pad = l.pad.transform.position;
                // Compares the player's height, less the current cart lift, with the pad's height.
                // For example, a player at y 10.5 with lift 0.3 gives 10.2; against a pad at 10.02
                // the gap is 0.18, within the 1 m limit.
                if (Mathf.Abs(local.transform.position.y - CartLift.Current - pad.y) > 1f)
                    continue;
                // A launch starts if either the player or the cart is within 1.15 m of the pad
                // horizontally.
                bool padNear = Flat(local.transform.position - pad).magnitude <= TriggerRadius;
                bool cartNear = Flat(cart.transform.position - pad).magnitude <= TriggerRadius;
                if (!padNear && !cartNear)
                    continue;
                // StartCoroutine runs Launch up to its first yield straight away, so Flying is
                // already true before the next frame. The break allows one launch per frame.
                StartCoroutine(Launch(local, cart, l));
                break;
            }
        }

        /// <summary>
        /// Adds every ladder trigger with both end points and at least 1 m of rise that is not yet
        /// tracked. Entries are never removed here; Alive handles that in Update.
        /// </summary>
        private static void Scan()
        {
            foreach (var trigger in Object.FindObjectsOfType<InteractTrigger>())
            {
                if (trigger == null || !trigger.isLadder
                    || trigger.bottomOfLadderPosition == null
                    || trigger.topOfLadderPosition == null
                    || trigger.topOfLadderPosition.position.y
                       - trigger.bottomOfLadderPosition.position.y < 1f)
                    continue;
                bool known = false;
                foreach (var l in ladders)
                    if (l.trigger == trigger)
                    { known = true; break; }
                if (!known)
                    ladders.Add(new Ladder
                    {
                        trigger = trigger,
                        bottom = trigger.bottomOfLadderPosition,
                        top = trigger.topOfLadderPosition,
                    });
            }
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Gives the horizontal direction from the ladder's top toward its bottom, which points
        /// away from a slanted ladder. If that offset is under 0.1 m, it falls back to the bottom
        /// transform's backward direction, then to world forward.
        /// </summary>
        private static Vector3 Outward(Ladder l)
        {
            var dir = Flat(l.bottom!.position - l.top!.position);
            if (dir.sqrMagnitude < 0.01f)
                dir = Flat(-l.bottom.forward);
            if (dir.sqrMagnitude < 0.01f)
                dir = Vector3.forward;
            return dir.normalized;
        }

        /// <summary>
        /// The pad sits 0.55 m out from the ladder's bottom. A ray cast 3.5 m down from 1 m above
        /// that point snaps it to the floor; on a miss, the bottom's height is kept. The pad is
        /// then raised 2 cm.
        /// </summary>
        private static Vector3 PadPosition(Ladder l)
        {
            var pos = l.bottom!.position + Outward(l) * 0.55f;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            if (Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out var hit,
                    3.5f, mask, QueryTriggerInteraction.Ignore))
                pos.y = hit.point.y;
            return pos + Vector3.up * 0.02f;
        }

        private static void BuildPad(Ladder l)
        {
            CartVisuals.EnsureAssets();
            if (padMat == null)
            {
                var src = CartVisuals.FindVanillaLitMaterial();
                padMat = CartVisuals.MakeMaterial(src, "LadderPadBase",
                    new Color(0.16f, 0.16f, 0.17f), 0.7f, 0.45f);
                ringMat = CartVisuals.MakeMaterial(src, "LadderPadTop",
                    new Color(1f, 0.62f, 0.08f), 0.1f, PadRadius);
                ReactorVisuals.Emissive(ringMat, new Color(1f, 0.55f, 0.08f) * 1.2f);
                arrowMat = CartVisuals.MakeMaterial(src, "LadderPadArrow",
                    new Color(1f, 0.95f, 0.8f), 0f, 0.5f);
                ReactorVisuals.Emissive(arrowMat, new Color(1f, 0.9f, 0.7f) * 2f);
            }

            var pad = new GameObject("LadderJumpPad");
            pad.transform.position = PadPosition(l);
            // The pad's forward axis points back toward the ladder, so the chevrons aim at it.
            pad.transform.rotation = Quaternion.LookRotation(-Outward(l), Vector3.up);

            // anchored base: feet on the floor
            var baseParts = new List<CombineInstance>();
            CartVisuals.Cylinder(baseParts, new Vector3(0f, 0.03f, 0f), Quaternion.identity,
                PadRadius, 0.06f);
            for (int i = 0; i < 4; i++)
            {
                // Four small feet at 45°, 135°, 225° and 315°, each 0.88 × 0.6 = 0.528 m from the
                // centre.
                float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                CartVisuals.Cylinder(baseParts, new Vector3(
                    Mathf.Cos(a) * PadRadius * 0.88f, 0.07f, Mathf.Sin(a) * PadRadius * 0.88f),
                    Quaternion.identity, 0.035f, 0.03f);
            }
            CartVisuals.MakeRenderer(pad, "Base", baseParts, padMat!);

            // moving part: disc + arrows bouncing on a spring
            var springObj = new GameObject("Spring");
            springObj.transform.SetParent(pad.transform, false);
            var top = new List<CombineInstance>();
            CartVisuals.Cylinder(top, new Vector3(0f, 0.085f, 0f), Quaternion.identity, PadRadius * 0.8f, 0.04f);
            CartVisuals.MakeRenderer(springObj, "Top", top, ringMat!);
            var arrows = new List<CombineInstance>();
            // double chevrons
            for (int i = 0; i < 2; i++)
            {
                // Two chevrons along local z, at -0.12 and 0.08. Each is made of two bars angled
                // ±45°.
                float x = -0.12f + i * 0.2f;
                CartVisuals.Box(arrows, new Vector3(-0.08f, 0.11f, x),
                    Quaternion.Euler(0f, 45f, 0f), new Vector3(0.05f, 0.012f, 0.24f));
                CartVisuals.Box(arrows, new Vector3(0.08f, 0.11f, x),
                    Quaternion.Euler(0f, -45f, 0f), new Vector3(0.05f, 0.012f, 0.24f));
            }
            CartVisuals.MakeRenderer(springObj, "Arrows", arrows, arrowMat!);

            // All colliders under the pad are destroyed, so the pad cannot block players or the
            // cart.
            foreach (var col in pad.GetComponentsInChildren<Collider>())
                Destroy(col);

            // Launch plays its hop and boost sounds through this 3D source, which is audible out
            // to 25 m.
            var source = pad.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 25f;
            source.dopplerLevel = 0f;

            l.pad = pad;
            l.spring = springObj.transform;
        }

        /// <summary>
        /// Bounce is set to 1 by Launch and falls to 0 at 2.5 per second, taking 0.4 s. Above 0.8
        /// the spring squashes; for example, at 0.9 the scale is 1 − 0.1 × 3 = 0.7. Below 0.8 it
        /// wobbles in a sine whose size shrinks with bounce. Scale never goes under 0.3.
        /// </summary>
        private static void Animate(Ladder l)
        {
            if (l.spring == null)
                return;
            l.bounce = Mathf.MoveTowards(l.bounce, 0f, Time.deltaTime * 2.5f);
            float squash = l.bounce > 0.8f
                ? 1f - (1f - l.bounce) * 3f
                : 1f + Mathf.Sin(l.bounce * 20f) * l.bounce * PadRadius;
            l.spring.localScale = new Vector3(1f, Mathf.Max(0.3f, squash), 1f);
        }

        /// <summary>
        /// The flight has two phases. First the player rises straight up to the peak over riseTime.
        /// Then, for 0.45 s, they glide to the landing point. The flight stops early if the player
        /// is gone, dies or no longer pushes this cart. Fall values are cleared every frame so the
        /// flight causes no fall damage.
        /// </summary>
        private IEnumerator Launch(PlayerControllerB p, ShoppingCartItem cart, Ladder l)
        {
            Flying = true;
            Launches++;
            l.bounce = 1f;

            var source = l.pad!.GetComponent<AudioSource>();
            if (source != null)
            {
                if (CartAudio.Hop != null)
                    source.PlayOneShot(CartAudio.Hop, 1f);
                if (CartAudio.Boost != null)
                    source.PlayOneShot(CartAudio.Boost, 0.6f);
            }

            // Positions are worked out at the player's base without the cart lift; the lift is
            // added back each frame when the transform is set.
            var start = p.transform.position - Vector3.up * CartLift.Current;
            var end = l.top!.position;
            float ladderTop = end.y;
            var toLadder = Flat(end - start);
            if (toLadder.sqrMagnitude > 0.01f)
                end += toLadder.normalized * 0.35f;
            // For example, start y 0, top y 6 and an extra height of 1 give a peak of 7. The rise
            // then takes 0.3 + 7 × 0.08 = 0.86 s, and the whole flight 1.31 s.
            float peak = Mathf.Max(start.y, end.y) + CartConfig.LadderPadExtraHeight.Value;
            float riseTime = Mathf.Clamp(0.3f + (peak - start.y) * 0.08f, 0.4f, 1.3f);
            // face the ladder
            if (toLadder.sqrMagnitude > 0.01f)
                p.transform.rotation = Quaternion.LookRotation(toLadder.normalized, Vector3.up);

            // Tracks the highest base height reached, for the log and LastPeakAboveTop.
            float top = start.y;
            float t = 0f;
            while (t < riseTime + 0.45f)
            {
                if (p == null || p.isPlayerDead || PushedCart(p) != cart)
                    break;
                t += Time.deltaTime;
                Vector3 pos;
                if (t < riseTime)
                {
                    float u = t / riseTime;
                    // An ease-out curve: the rise is fast at first and slows toward the peak.
                    float v = 1f - (1f - u) * (1f - u);
                    pos = new Vector3(start.x, Mathf.Lerp(start.y, peak, v), start.z);
                }
                else
                {
                    float u = Mathf.Clamp01((t - riseTime) / 0.45f);
                    var flat = Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, u));
                    // Squaring u makes the drop from the peak start slowly and speed up, ending 5
                    // cm above the landing point.
                    float y = Mathf.Lerp(peak, end.y + 0.05f, u * u);
                    pos = new Vector3(flat.x, y, flat.z);
                }
                p.transform.position = pos + Vector3.up * CartLift.Current;
                top = Mathf.Max(top, pos.y);
                p.fallValue = 0f;
                p.fallValueUncapped = 0f;
                p.takingFallDamage = false;
                yield return null;
            }
            // This runs after a completed or an aborted flight and restores normal fall gravity.
            if (p != null)
            {
                p.fallValue = 0f;
                p.fallValueUncapped = 0f;
                p.takingFallDamage = false;
                p.ResetFallGravity();
            }
            // Can be negative if the flight was cut short below the ladder's top.
            LastPeakAboveTop = top - ladderTop;
            LastFlightSeconds = t;
            Plugin.Log.LogInfo($"Ladder jump pad: up {top - start.y:0.0} m "
                + $"({LastPeakAboveTop:0.00} m above the ladder's top) in {t:0.00} s");
            Flying = false;
            cooldown = 1.5f;
        }
    }
}
