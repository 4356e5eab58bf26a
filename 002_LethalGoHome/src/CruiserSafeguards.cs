/*
 * Keeps the local player from sitting in a cruiser while holding or lifting a shopping cart. It
 * also clamps the gameplay camera's field of view to 46–68 while seated. A Harmony prefix on
 * InteractTrigger.Interact drops a held cart just before the local player enters a vehicle trigger
 * that plays a special animation. LateUpdate repeats the check every frame while Seated reports
 * true, which also clears CartLift state. Seated first checks the player's animation trigger, then
 * falls back to a cached list of cruisers.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalGoHome;

/// <summary>
/// Extra safeguards for the Company cruiser.
///
/// 1. Cart: a held shopping cart is let go before taking a cruiser seat, and again
///    whenever the local player is seated while holding or lifting one.
///
/// 2. FOV is capped to the 46-68 range while seated.
/// </summary>
[DefaultExecutionOrder(2000)]
[HarmonyPatch]
internal sealed class CruiserSafeguards : MonoBehaviour
{
    internal static void Create(Plugin plugin)
    {
        // Calling Create again keeps the existing component, so at most one is added through this
        // path.
        if (instance == null)
            instance = plugin.gameObject.AddComponent<CruiserSafeguards>();
    }

    private static CruiserSafeguards instance;
    private const float MinView = 46f;
    private const float MaxView = 68f;
    private float nextScan;
    private VehicleController[] vehicles = new VehicleController[0];

    private static PlayerControllerB Local => GameNetworkManager.Instance == null
        ? null
        : GameNetworkManager.Instance.localPlayerController;

    private bool Seated(PlayerControllerB player)
    {
        if (player.currentTriggerInAnimationWith != null
            && player.currentTriggerInAnimationWith.GetComponentInParent<VehicleController>() != null)
            return true;

        // Otherwise ask the cruisers, rescanning for them once a second.
        if (Time.time >= nextScan)
        {
            // The scene search runs at most once a second. Between scans, destroyed cruisers show
            // up as null entries, and the loop below skips them.
            nextScan = Time.time + 1f;
            vehicles = Object.FindObjectsOfType<VehicleController>();
        }
        foreach (var vehicle in vehicles)
        {
            if (vehicle == null)
                continue;
            if (vehicle.localPlayerInControl || vehicle.localPlayerInPassengerSeat)
                return true;
        }
        return false;
    }

    private static void LetGoOfCart(PlayerControllerB player)
    {
        // The drop is skipped while a grab animation is running. CartLift.Reset still runs either
        // way, so a lift in progress is cleared even when nothing is held.
        if (player.currentlyHeldObjectServer is ShoppingCartItem
            && !player.isGrabbingObjectAnimation)
        {
            Plugin.Log.LogInfo("Cruiser: let go of the cart before taking a seat.");
            player.DiscardHeldObject(false);
        }
        CartLift.Reset(player);
    }

    private void LateUpdate()
    {
        var player = Local;
        if (player == null || player.isPlayerDead || !Seated(player))
            return;
        if (player.currentlyHeldObjectServer is ShoppingCartItem || CartLift.Current != 0f)
            LetGoOfCart(player);
        var camera = player.gameplayCamera;
        if (camera != null)
            camera.fieldOfView = Mathf.Clamp(camera.fieldOfView, MinView, MaxView);
    }

    [HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
    [HarmonyPrefix]
    private static void BeforeSeat(InteractTrigger __instance, Transform __0)
    {
        var player = Local;
        // Only the local player's own body or transform counts, so other players using a seat
        // never drop this player's cart.
        if (player == null || __0 == null || (__0 != player.thisPlayerBody && __0 != player.transform))
            return;
        // Limits the drop to seat-like triggers: a special character animation plus a
        // VehicleController in the parents.
        if (!__instance.specialCharacterAnimation
            || __instance.GetComponentInParent<VehicleController>() == null)
            return;
        if (player.currentlyHeldObjectServer is ShoppingCartItem)
            LetGoOfCart(player);
    }
}
