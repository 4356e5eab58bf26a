/*
 * Lets the local player ride a pushed shopping cart over water. While the cart moves fast and is
 * drifting, boosting or thrusting, a single component on the plugin object raycasts onto water
 * quicksand triggers and places a thin box collider just above the surface under the player. The
 * static OnWater flag set in Update is read by a Harmony prefix that skips OnTriggerStay for the
 * local player. Any sinking already under way is stopped through a reflected private method.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome {
    [HarmonyPatch]
    internal sealed class WaterSkim : MonoBehaviour {
        /// <summary>
        /// Resolved once. The call site checks for null before invoking.
        /// </summary>
        private static readonly MethodInfo stopSinking = AccessTools.Method(
            typeof(QuicksandTrigger), "StopSinkingLocalPlayer");
        internal static bool Active;
        internal static bool OnWater;
        private static WaterSkim instance;
        private readonly List<QuicksandTrigger> waters = new List<QuicksandTrigger>();
        private GameObject floor;
        private float grace, nextScan;

        internal static void Create(Plugin plugin) {
            if (instance == null) instance = plugin.gameObject.AddComponent<WaterSkim>();
        }
        private void Update() {
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            ShoppingCartItem cart = player != null && !player.isPlayerDead
                ? CartControlPatches.PushedCart(player) : null;
            bool skimming = cart != null && CartConfig.SkimWater.Value && cart.Speed > 2.5f
                && (cart.IsDrifting || cart.IsBoosting || cart.IsThrusting);
            // Reset to 0.4 s while skimming, counted down while a cart is still pushed, and zeroed
            // otherwise, so a lapse in drifting keeps the effect for about 24 frames at 60 fps.
            grace = skimming ? 0.4f : cart != null ? grace - Time.deltaTime : 0f;
            Active = grace > 0f;
            if (!Active) { Hide(); return; }
            // Water triggers are rescanned every 1.5 s instead of every frame.
            if (Time.time >= nextScan) {
                nextScan = Time.time + 1.5f;
                waters.Clear();
                foreach (QuicksandTrigger trigger in FindObjectsOfType<QuicksandTrigger>())
                    if (trigger.isWater) waters.Add(trigger);
            }
            CharacterController body = player.thisController;
            float footY = body.bounds.min.y, surfaceY = float.NegativeInfinity;
            // Starts 3 m above the feet and casts 6 m, reaching surfaces up to 3 m below. The
            // highest hit wins.
            Ray probe = new Ray(new Vector3(player.transform.position.x, footY + 3f, player.transform.position.z), Vector3.down);
            foreach (QuicksandTrigger trigger in waters) {
                if (trigger == null || !trigger.isActiveAndEnabled) continue;
                Collider collider = trigger.GetComponent<Collider>();
                if (collider != null && collider.Raycast(probe, out RaycastHit hit, 6f) && hit.point.y > surfaceY)
                    surfaceY = hit.point.y;
            }
            // Gives up when there is no water underneath or the feet are more than 0.6 m under the
            // surface.
            if (float.IsNegativeInfinity(surfaceY) || footY < surfaceY - 0.6f) { Hide(); return; }
            float floorY = surfaceY + 0.05f;
            if (floor == null) {
                floor = new GameObject("LGH_WaterSkimFloor") { layer = 8 };
                floor.AddComponent<BoxCollider>().size = new Vector3(6f, 0.2f, 6f);
            }
            // Lifts the body by the gap, with the floor disabled so Move does not collide with it.
            // For example, surface 10, floor 10.05 and feet 9.8 give a move of 0.25.
            if (footY < floorY - 0.01f && footY > surfaceY - 0.6f) {
                floor.SetActive(false);
                body.Move(Vector3.up * (floorY - footY));
            }
            // The 0.2 m box sits 0.1 m below floorY, so its top is at floorY.
            floor.transform.position = new Vector3(player.transform.position.x, floorY - 0.1f, player.transform.position.z);
            floor.SetActive(true);
            OnWater = true;
            foreach (QuicksandTrigger trigger in waters)
                if (trigger != null && trigger.sinkingLocalPlayer && stopSinking != null)
                    stopSinking.Invoke(trigger, new object[] { player });
        }
        private void Hide() {
            OnWater = false;
            if (floor != null && floor.activeSelf) floor.SetActive(false);
        }
        private void OnDestroy() { if (floor != null) Destroy(floor); }
        /// <summary>
        /// Returning false skips OnTriggerStay for the local player's collider while OnWater is
        /// set.
        /// </summary>
        [HarmonyPatch(typeof(QuicksandTrigger), "OnTriggerStay"), HarmonyPrefix]
        private static bool NoSinkingWhileSkimming(QuicksandTrigger __instance, Collider __0) {
            if (!OnWater || !__instance.isWater) return true;
            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            return player == null || __0.gameObject != player.gameObject;
        }
    }
}
