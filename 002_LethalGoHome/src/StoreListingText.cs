/*
 * Rewrites store terminal text for one cart listing. Bit 1 of sections strips an existing "* name
 * // Price" line, and bit 2 turns the vehicle list markers into a discounted price line for the
 * cart.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LethalGoHome {
    internal static class StoreListingText {
        internal const string VehicleStart = "<LGH_CART_VEHICLE_LIST_START>";
        internal const string VehicleEnd = "<LGH_CART_VEHICLE_LIST_END>";
        internal static string Move(string text, int sections, string name, int price, int sale) {
            if ((sections & 1) != 0) {
                string entry = "\\r?\\n\\* " + Regex.Escape(name) + "  //  Price: \\$[^\\r\\n]*";
                text = Regex.Replace(text, entry, "");
            }
            if ((sections & 2) == 0) return text;
            // The out-of-stock placeholder after the start marker is removed together with the
            // marker.
            text = text.Replace("<LGH_CART_VEHICLE_LIST_START>[No items in stock!]", VehicleStart);
            text = text.Replace(VehicleStart, "");
            // sale is the percentage paid. For example, price 400 with sale 80 gives 320 and "(20%
            // OFF!)".
            int discounted = (int)(price * (sale / 100f));
            string line = "\n* " + name + "  //  Price: $" + discounted;
            if (sale != 100) line += "   (" + (100 - sale) + "% OFF!)";
            return text.Replace(VehicleEnd, line);
        }
    }
}
