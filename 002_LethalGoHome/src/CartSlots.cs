using System.Collections;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

[HarmonyPatch]
internal static class CartSlots
{
    /// <summary>
    /// True from the first E press until the drops finish; shared by all players, but only the
    /// local player sets it.
    /// </summary>
    private static bool taking;

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    [HarmonyPrefix]
    private static bool DropTreasureFirst(PlayerControllerB __instance)
    {
        // While the scrap is still being dropped, further grabs are swallowed.
        if (taking)
        {
            return false;
        }

        // Only the local player's own grab is handled.
        if (__instance != GameNetworkManager.Instance?.localPlayerController || __instance.ItemSlots == null)
        {
            return true;
        }

        if (!__instance.ItemSlots.Any(IsTreasure))
        {
            return true;
        }

        // Two-handed, mid-grab, in a special animation or at the terminal: leave the vanilla
        // behaviour rather than silently dropping items in the background.
        if (__instance.twoHanded || __instance.isGrabbingObjectAnimation ||
            __instance.inSpecialInteractAnimation || __instance.inTerminalMenu)
        {
            return true;
        }

        ShoppingCartItem cart = LookedAtCart(__instance);
        if (cart == null)
        {
            return true;
        }

        // Drop the carried scrap first, *then* take the cart.
        taking = true;
        // Run on the plugin, so a player destroyed mid-drop still ends the coroutine and clears taking.
        Plugin.Instance.StartCoroutine(DropThenTake(__instance, cart));
        // False skips the vanilla grab for this press; the coroutine grabs later.
        return false;
    }

    // Scrap the player is carrying, never the cart itself.
    private static bool IsTreasure(GrabbableObject item) =>
        item != null && item.itemProperties != null &&
        item.itemProperties.isScrap && item is not ShoppingCartItem;

    // What the player would grab with [E] this frame: the player's own grab ray with the same
    // interactable mask.
    private static ShoppingCartItem LookedAtCart(PlayerControllerB p)
    {
        if (p.gameplayCamera == null)
        {
            return null;
        }

        Transform looking = p.gameplayCamera.transform;
        // Private field, read by name.
        int mask = Traverse.Create(p).Field("interactableObjectsMask").GetValue<int>();
        if (!Physics.Raycast(looking.position, looking.forward, out RaycastHit hit, p.grabDistance, mask))
        {
            return null;
        }

        // Only the collider's own GameObject is searched, so a hit must land on a collider on the
        // cart root.
        ShoppingCartItem cart = hit.collider.GetComponent<GrabbableObject>() as ShoppingCartItem;
        if (cart == null || cart.isHeld)
        {
            return null;
        }

        return cart;
    }

    private static IEnumerator DropThenTake(PlayerControllerB p, ShoppingCartItem cart)
    {
        // Private methods looked up by name; SwitchToItemSlot is passed the slot and null.
        MethodInfo switchSlot = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        MethodInfo begin = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");

        // Put the carried scrap down first.
        int returnTo = p.currentItemSlot;
        for (int slot = 0; slot < p.ItemSlots.Length && p != null && !p.isPlayerDead; slot++)
        {
            GrabbableObject item = p.ItemSlots[slot];
            if (!IsTreasure(item))
            {
                continue;
            }

            // Every scrap slot, not only the one in the hand: switch to it so it can be dropped.
            if (p.currentItemSlot != slot || p.currentlyHeldObjectServer != item)
            {
                switchSlot.Invoke(p, new object[] { slot, null });
                // Each scrap slot costs about 0.65 s (0.3 to switch, 0.35 after dropping); two
                // such slots plus the return take about 1.5 s.
                yield return new WaitForSeconds(0.3f);
            }

            // Discards only if the switch actually put this item in hand.
            if (p.currentlyHeldObjectServer == item)
            {
                p.DiscardHeldObject();
            }

            yield return new WaitForSeconds(0.35f);
        }

        // Hand back whatever was out when we pressed E, so switching is transparent.
        if (p != null && !p.isPlayerDead && p.ItemSlots.Length > returnTo &&
            p.ItemSlots[returnTo] != null && p.currentItemSlot != returnTo)
        {
            switchSlot.Invoke(p, new object[] { returnTo, null });
            yield return new WaitForSeconds(0.2f);
        }

        // Must be cleared before the retry loop: begin.Invoke below goes through DropTreasureFirst
        // again, which would swallow the grab while taking is set.
        taking = false;

        // The drop is async: the network object has to come out of the slot before it is free.
        // Re-check the cart as well, because someone else can take it first.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            if (p == null || p.isPlayerDead || cart == null || cart.isHeld)
            {
                yield break;
            }

            if (LookedAtCart(p) == cart && !p.isGrabbingObjectAnimation)
            {
                // Every slot still full is the only reason to stop here; say so rather
                // than leaving E dead
                if (p.ItemSlots.All(i => i != null))
                {
                    HUDManager.Instance?.DisplayTip("Shopping cart", "Free up a slot to take the cart.",
                        isWarning: false, useSave: false, prefsKey: "LGH_CartSlots");
                    yield break;
                }

                // With the scrap gone, DropTreasureFirst finds nothing to drop and lets the
                // vanilla grab run.
                begin.Invoke(p, null);
                yield break;
            }

            yield return new WaitForSeconds(0.15f);
        }
    }
}
