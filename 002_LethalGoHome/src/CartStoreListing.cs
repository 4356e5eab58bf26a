/*
 * Harmony prefix and postfix on Terminal.TextPostProcess move the shopping cart's store line into
 * a vehicles section. The prefix records in __state which list placeholders the page holds (1 for
 * items, 2 for vehicles) and wraps the vehicle placeholder in start and end markers. The postfix
 * then finds the cart in buyableItemsList and passes the text, flags, name, price and sale
 * percentage to StoreListingText.Move.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome
{
    [HarmonyPatch]
    internal static class CartStoreListing
    {
        [HarmonyPatch(typeof(Terminal), "TextPostProcess"), HarmonyPrefix]
        private static void MarkVehicleList(ref string modifiedDisplayText, out int __state)
        {
            __state = 0;
            if (modifiedDisplayText == null)
                return;
            if (modifiedDisplayText.Contains("[buyableItemsList]"))
                __state |= 1;
            if (modifiedDisplayText.Contains("[buyableVehiclesList]"))
            {
                __state |= 2;
                // The markers survive the game's expansion of the placeholder, so the postfix can
                // find where the vehicle list begins and ends.
                modifiedDisplayText = modifiedDisplayText.Replace("[buyableVehiclesList]",
                    "\nVEHICLES:\n<LGH_CART_VEHICLE_LIST_START>[buyableVehiclesList]<LGH_CART_VEHICLE_LIST_END>");
            }
        }

        [HarmonyPatch(typeof(Terminal), "TextPostProcess"), HarmonyPostfix]
        private static void MoveCartToVehicles(Terminal __instance, ref string __result, int __state)
        {
            if (__result == null)
                return;
            // Without a cart item, or below when the store does not list it, the markers are only
            // stripped so they never reach the screen.
            if (CartPrefab.CartItem == null)
            {
                __result = __result
                    .Replace("<LGH_CART_VEHICLE_LIST_START>", "")
                    .Replace("<LGH_CART_VEHICLE_LIST_END>", "");
                return;
            }

            var items = __instance.buyableItemsList ?? Array.Empty<Item>();
            int ownItem = Array.IndexOf(items, CartPrefab.CartItem);
            if (ownItem < 0)
            {
                __result = __result
                    .Replace("<LGH_CART_VEHICLE_LIST_START>", "")
                    .Replace("<LGH_CART_VEHICLE_LIST_END>", "");
                return;
            }
            // Falls back to 100 when the sale array is missing or shorter than the item list.
            int sale = __instance.itemSalesPercentages != null && ownItem < __instance.itemSalesPercentages.Length
                ? __instance.itemSalesPercentages[ownItem] : 100;
            __result = StoreListingText.Move(__result, __state, CartPrefab.CartItem.itemName,
                CartPrefab.CartItem.creditsWorth, sale);
        }
    }
}
