using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

// Control while pushing a cart.
//
//  1. The move input is scaled by how well it lines up with the cart's
//     heading, and backing up can be switched off. The input is changed right
//     after Update reads it, before anything works with it.
//  2. How far the view may turn each frame is limited, and a turn the cart
//     can't make is refused.
//  3. Jumping is only let through when the cart allows it, and an allowed
//     jump that didn't take is retried for a short while.
[HarmonyPatch]
internal static class CartControlPatches
{
    private static readonly MethodInfo jumpPerformed = AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");

    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> isJumping =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> previousYRot =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("previousYRot");

    internal static int JumpsBlocked;
    internal static int JumpsAllowed;
    internal static int FilterCalls;
    internal static int JumpsRescued;
    internal static Vector2? TestMove;

    // Until when an allowed jump is retried if it didn't take.
    private static float pendingJumpUntil;
    private static bool retrying;
    private static float lookYawBefore;
    private static bool lookLimited;
    internal static int ViewTurnsLimited;

    // The cart being pushed, without crashing when there's nothing to push.
    internal static ShoppingCartItem PushedCart(PlayerControllerB p)
    {
        if (p == null || !p.isHoldingObject) return null;
        return p.currentlyHeldObjectServer as ShoppingCartItem;
    }

    internal static void FilterMove(PlayerControllerB p)
    {
        FilterCalls++;
        // The test override only ever replaces the local player's input, and it does so before any
        // cart check.
        if (TestMove != null && p == GameNetworkManager.Instance?.localPlayerController)
            p.moveInputVector = TestMove.Value;

        var cart = PushedCart(p);
        if (cart == null) return;

        // Backing up is zeroed before the alignment is measured, so a backward push never reaches
        // the scaling below.
        if (!CartConfig.AllowReverse.Value && p.moveInputVector.y < 0f)
            p.moveInputVector.y = 0f;

        var move = p.moveInputVector;
        // A near-zero input has no direction to compare, and scaling it would change nothing.
        if (move.sqrMagnitude < 0.0001f) return;

        // Turn the input from the player's own coordinates into the world's and
        // compare which way it points with which way the cart points.
        var desired = p.transform.rotation * new Vector3(move.x, 0f, move.y);
        var heading = cart.transform.forward;
        heading.y = 0f;
        // A cart pointing straight up or down has no flat heading to line up with.
        if (heading.sqrMagnitude < 0.0001f) return;

        var alignment = Vector3.Dot(desired.normalized, heading.normalized);

        // Scale by the fraction of the top speed that this alignment is worth.
        var ratio = CartCurves.SpeedByAlignment.Evaluate(alignment) / CartCurves.SpeedByAlignment.Evaluate(1f);
        // Ratios within 0.1% of full speed leave the input untouched, and Clamp01 keeps the
        // scaling from ever speeding the input up.
        if (ratio < 0.999f) p.moveInputVector = move * Mathf.Clamp01(ratio);
    }

    // Calls FilterMove right after the move input has been read into
    // moveInputVector.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> InsertMoveFilter(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(PlayerControllerB), "moveInputVector");
        var filter = AccessTools.Method(typeof(CartControlPatches), nameof(FilterMove));
        var list = new List<CodeInstruction>(instructions);
        var done = false;

        for (var i = 0; i < list.Count; i++)
        {
            yield return list[i];

            // Only the first store into moveInputVector whose value comes straight from a
            // ReadValue call is hooked. The done flag keeps the filter from being inserted twice.
            if (done || i == 0 || !list[i].StoresField(field)) continue;
            if (list[i - 1].opcode != OpCodes.Callvirt && list[i - 1].opcode != OpCodes.Call) continue;
            if ((list[i - 1].operand as MethodInfo)?.Name != "ReadValue") continue;

            // The inserted call comes after the store, so FilterMove sees the freshly read value
            // and the rest of Update sees the filtered one. Ldarg_0 passes the player as
            // FilterMove's argument.
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, filter);
            done = true;
        }

        if (!done)
            Plugin.Log.LogWarning("Couldn't hook the move input: S / back will still reverse while pushing.");
    }

    // Where you can look while pushing. The yaw is measured on either side of
    // PlayerLookInput, and on the way out the turn is clamped to the limit for
    // however long this frame was.
    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    [HarmonyPrefix]
    private static void BeforeLook(PlayerControllerB __instance)
    {
        // The flag is cleared first, so an early return here never leaves a stale yaw for the
        // postfix. The prefix and postfix share these statics within one call.
        lookLimited = false;
        if (!CartConfig.LimitViewTurn.Value)
            return;
        if (!__instance.IsOwner || __instance.inVehicleAnimation || PushedCart(__instance) == null)
            return;

        lookYawBefore = __instance.thisPlayerBody.eulerAngles.y;
        lookLimited = true;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    [HarmonyPostfix]
    private static void AfterLook(PlayerControllerB __instance)
    {
        if (!lookLimited) return;
        lookLimited = false;

        var cart = PushedCart(__instance);
        if (cart == null) return;

        var body = __instance.thisPlayerBody;
        var euler = body.eulerAngles;
        // DeltaAngle takes the short way round: from 350 to 10 gives 20, not -340.
        var turned = Mathf.DeltaAngle(lookYawBefore, euler.y);
        if (Mathf.Abs(turned) < 0.0001f) return;

        var wanted = turned;
        // Example: a limit of 90 with a deltaTime of 0.02 allows at most 1.8 this frame. A limit
        // of zero or less leaves the turn unclamped.
        var maxThisFrame = cart.ViewTurnLimit * Time.deltaTime;
        if (maxThisFrame > 0f) wanted = Mathf.Clamp(wanted, -maxThisFrame, maxThisFrame);

        // A turn the cart can't make is given up on entirely.
        if (wanted != 0f && !cart.CanTurnTo(lookYawBefore, lookYawBefore + wanted))
        {
            wanted = 0f;
            ShoppingCartItem.TurnsBlocked++;
        }

        // When neither the clamp nor the refusal changed anything, the body is left as
        // PlayerLookInput set it.
        if (wanted == turned) return;

        // Only the yaw is replaced; pitch and roll are kept.
        body.eulerAngles = new Vector3(euler.x, lookYawBefore + wanted, euler.z);
        ViewTurnsLimited++;

        // Keep the stored look yaw in step with the limited body angle.
        previousYRot(__instance) = body.localEulerAngles.y;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    [HarmonyPrefix]
    private static bool LimitJump(PlayerControllerB __instance)
    {
        if (!CartConfig.JumpOnlyAfterDrift.Value) return true;

        var cart = PushedCart(__instance);
        // Players without a cart, and players this client doesn't own, jump as normal.
        if (cart == null || !__instance.IsOwner) return true;

        if (cart.JumpAllowed)
        {
            // A retry from TickJumpBuffer passes through this prefix as well, so it isn't counted
            // again and doesn't extend the window.
            if (!retrying)
            {
                JumpsAllowed++;
                // The jump is retried for up to 0.3 seconds after it was allowed.
                pendingJumpUntil = Time.time + 0.3f;
            }
            return true;
        }

        JumpsBlocked++;
        // Returning false skips the game's own Jump_performed entirely.
        return false;
    }

    // Retries an allowed jump that didn't take, until it does, the window runs
    // out or the cart no longer allows it.
    internal static void TickJumpBuffer(PlayerControllerB p, ShoppingCartItem cart)
    {
        // Zero means no jump is waiting to be retried.
        if (pendingJumpUntil <= 0f) return;
        if (isJumping(p) || Time.time > pendingJumpUntil || !cart.JumpAllowed)
        {
            pendingJumpUntil = 0f;
            return;
        }

        // Exhaustion is cleared for the retry and put back if the jump still
        // doesn't take.
        var wasExhausted = p.isExhausted;
        p.isExhausted = false;

        retrying = true;
        try
        {
            // Invoking through reflection still runs the Harmony patches, so LimitJump checks this
            // retry too. A failure is only logged, and the next tick tries again while the window
            // lasts.
            jumpPerformed.Invoke(p, new object[] { default(UnityEngine.InputSystem.InputAction.CallbackContext) });
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Jump retry: {e.Message}");
        }
        finally
        {
            retrying = false;
        }

        if (isJumping(p))
        {
            JumpsRescued++;
            pendingJumpUntil = 0f;
        }
        else
        {
            // Exhaustion is only put back when the retry didn't take.
            p.isExhausted = wasExhausted;
        }
    }
}
