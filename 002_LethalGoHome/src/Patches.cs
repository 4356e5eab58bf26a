/*
 * Harmony patches that tie the mod into the game's lifecycle and player actions. A
 * StartOfRound.Start postfix registers the network handlers and optionally starts debug spawns. A
 * DiscardHeldObject prefix redirects a drop onto the cart under the crosshair. An OnDestroy prefix
 * and finalizer let cart ride zones tear down without logged errors, and a GetItemFloorPosition
 * prefix works out where a cart settles. The crosshair helpers cast one ray from the camera into a
 * shared hit buffer and return the nearest cart or Collector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

[HarmonyPatch]
internal static class Patches {
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void RegisterMessages() {
        // Handlers are registered on every StartOfRound.Start, before any of the optional debug
        // spawns below start.
        CartNetwork.Register();
        RadioNetwork.Register();
        CartMagnet.Register();
        CartUpgrades.Register();
        DebugMode.Register();
        CollectorNetwork.Register();
        if (CartConfig.CollectorPreview.Value) StartOfRound.Instance.StartCoroutine(CollectorPreview.SpawnTest());
        if (CartConfig.RabbidAvatarProbe.Value) RabbidAvatarProbe.Run();
        if (CartConfig.CollectorDebugSpawn.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) {
            StartOfRound.Instance.StartCoroutine(CollectorSpawning.SpawnDebugInShip());
        }
        // SelfTest takes precedence; when it is enabled, the radio debug spawn is skipped.
        if (SelfTest.Enabled) SelfTest.Begin();
        else if (CartConfig.RadioDebugSpawn.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) {
            StartOfRound.Instance.StartCoroutine(DebugSpawnRadio());
        }
    }

    [HarmonyPatch(typeof(IngamePlayerSettings), "UpdateGameToMatchSettings")]
    [HarmonyPostfix]
    private static void ForceWindowed() {
        if (CartConfig.ForceWindowed.Value) {
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
        }
    }

    private static IEnumerator DebugSpawnRadio() {
        yield return new WaitForSeconds(3f);
        var round = StartOfRound.Instance;
        // After a fixed 3 second wait, gives up silently if the round, the ship transform or the
        // radio item is missing.
        if (round == null || round.elevatorTransform == null || RadioPrefab.RadioItem == null) yield break;
        var pos = round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0
            ? round.playerSpawnPositions[0].position
            : round.elevatorTransform.position;
        // Placed 0.7 m to the ship's right and 0.4 m above the first player spawn point, or above
        // the ship origin when there is none.
        var radio = SpawnInShip(RadioPrefab.RadioItem.spawnPrefab, pos + round.elevatorTransform.right * 0.7f + Vector3.up * 0.4f);
        if (radio != null) radio.SetScrapValue(140);
    }

    /// <summary>
    /// Instantiates under the ship transform, marks the item as inside the ship with no fall, then
    /// spawns it on the network; the prefab must carry GrabbableObject and NetworkObject.
    /// </summary>
    private static GrabbableObject SpawnInShip(GameObject prefab, Vector3 pos) {
        if (prefab == null) return null;
        var round = StartOfRound.Instance;
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity, round.elevatorTransform);
        var grabbable = go.GetComponent<GrabbableObject>();
        grabbable.fallTime = 0f;
        grabbable.isInElevator = true;
        grabbable.isInShipRoom = true;
        go.GetComponent<NetworkObject>().Spawn();
        return grabbable;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
    [HarmonyPrefix]
    private static bool TossIntoCart(PlayerControllerB __instance,
        ref bool placeObject, ref NetworkObject parentObjectTo, ref Vector3 placePosition, ref bool matchRotationOfParent) {
        // Returning true runs the game's own discard, which happens when it is already placing the
        // object, when this is not the local owner, or mid-grab animation.
        if (placeObject || !__instance.IsOwner || __instance.isGrabbingObjectAnimation) return true;
        var held = __instance.currentlyHeldObjectServer;
        // While an install is in progress, a held reactor cannot be dropped at all.
        if (held is JetReactorItem && ReactorInstaller.Installing) return false;
        if (held == null || held is ShoppingCartItem) return true;

        var cart = CartUnderCrosshair(__instance);
        // A cart held by this same player is skipped, as is the case where nothing is under the
        // crosshair.
        if (cart == null || cart.playerHeldBy == __instance) return true;
        var reactor = held as JetReactorItem;
        // A reactor aimed at a cart that has none starts installation and cancels the normal drop.
        if (reactor != null && cart.Reactor == null) {
            ReactorInstaller.Begin(__instance, cart, reactor);
            return false;
        }
        // Full carts and two-handed items fall back to an ordinary drop.
        if (!cart.HasRoom || (held.itemProperties != null && held.itemProperties.twoHanded)) return true;

        // Rewriting the ref arguments makes the original discard place the item at the cart's next
        // pile slot instead of dropping it.
        placeObject = true;
        parentObjectTo = cart.NetworkObject;
        placePosition = cart.NextPileLocalPosition(held);
        matchRotationOfParent = false;
        return true;
    }

    /// <summary>
    /// Shared by both crosshair casts; RaycastNonAlloc drops any hits beyond 16.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    /// <summary>
    /// Cart ride zones whose OnDestroy is intercepted; the finalizer removes each entry.
    /// </summary>
    internal static readonly HashSet<PlayerPhysicsRegion> CartRegions = new HashSet<PlayerPhysicsRegion>();

    [HarmonyPatch(typeof(PlayerPhysicsRegion), "OnDestroy")]
    [HarmonyPrefix]
    private static bool SkipCartRegionTeardown(PlayerPhysicsRegion __instance) {
        // For a cart zone, the original teardown runs only while both round singletons exist and
        // the zone is still under a cart; otherwise it is skipped.
        if (!CartRegions.Contains(__instance)) return true;
        return !(StartOfRound.Instance == null || RoundManager.Instance == null
            || __instance.GetComponentInParent<ShoppingCartItem>() == null);
    }

    [HarmonyPatch(typeof(PlayerPhysicsRegion), "OnDestroy")]
    [HarmonyFinalizer]
    private static Exception QuietCartRegionTeardown(Exception __exception, PlayerPhysicsRegion __instance) {
        // Removal happens on every destroy so the set keeps no dead regions, and only exceptions
        // from cart zones are swallowed and logged.
        var cartRegion = CartRegions.Remove(__instance);
        if (__exception != null && cartRegion) {
            Plugin.Log.LogDebug("Cart ride zone teardown: ignored " + __exception.GetType().Name);
            return null;
        }
        return __exception;
    }

    internal static CollectorItem CollectorUnderCrosshair(PlayerControllerB player) {
        if (player.gameplayCamera == null) return null;
        var cam = player.gameplayCamera.transform;
        const int mask = 33556801;
        var hitCount = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, 4.5f, mask, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        CollectorItem hit = null;
        // Keeps the closest hit that is not on the player or the held item; its component lookup
        // may be null, so a nearer non-Collector surface hides one behind it.
        for (var i = 0; i < hitCount; i++) {
            var rh = Hits[i];
            if (rh.collider.transform.IsChildOf(player.transform)) continue;
            var held = player.currentlyHeldObjectServer;
            if (held != null && rh.collider.transform.IsChildOf(held.transform)) continue;
            if (rh.distance >= best) continue;
            best = rh.distance;
            hit = rh.collider.GetComponentInParent<CollectorItem>();
        }
        return hit;
    }

    /// <summary>
    /// Same cast as CollectorUnderCrosshair but without the camera null check; returns the nearest
    /// hit's ShoppingCartItem or null.
    /// </summary>
    internal static ShoppingCartItem CartUnderCrosshair(PlayerControllerB player) {
        var cam = player.gameplayCamera.transform;
        var mask = 33556801;
        var hitCount = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, 4.5f, mask, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        ShoppingCartItem hit = null;
        for (var i = 0; i < hitCount; i++) {
            var rh = Hits[i];
            if (rh.collider.transform.IsChildOf(player.transform)) continue;
            var held = player.currentlyHeldObjectServer;
            if (held != null && rh.collider.transform.IsChildOf(held.transform)) continue;
            if (rh.distance >= best) continue;
            best = rh.distance;
            hit = rh.collider.GetComponentInParent<ShoppingCartItem>();
        }
        return hit;
    }

    [HarmonyPatch(typeof(GrabbableObject), "GetItemFloorPosition")]
    [HarmonyPrefix]
    private static bool CartFloorPosition(GrabbableObject __instance, Vector3 startPosition, ref Vector3 __result) {
        if (!(__instance is ShoppingCartItem cart)) return true;
        // A zero startPosition is replaced by a point 0.15 m above the cart.
        var origin = startPosition == Vector3.zero ? cart.transform.position + Vector3.up * 0.15f : startPosition;
        var rayHits = Physics.RaycastAll(origin, Vector3.down, 80f, -1, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        var hit = origin;
        foreach (var rayHit in rayHits) {
            if (rayHit.collider.transform.IsChildOf(cart.transform)) continue;
            // Only hits on layers in the mask, or on a vehicle, count as floor, and the cart's own
            // colliders are skipped.
            if (((1 << rayHit.collider.gameObject.layer) & 268437761) == 0 && rayHit.collider.GetComponentInParent<VehicleController>() == null) continue;
            if (rayHit.distance >= best) continue;
            best = rayHit.distance;
            hit = rayHit.point;
        }
        // Returns the nearest floor plus 2 cm, e.g. a floor at y 1.00 gives 1.02, or the origin
        // when no floor is found; returning false skips the game's own calculation.
        __result = best < float.MaxValue ? hit + Vector3.up * 0.02f : origin;
        return false;
    }
}
