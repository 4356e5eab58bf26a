/*
 * Two purchasable cart upgrades keep their owned flags in static Upgrade objects, with the host as
 * the authority. Register clears the flags, loads them from the save file on the host and
 * registers two named messages. Tick, when run on a client, asks the host for the current state
 * every 3 seconds until one arrives. The buy command sends a purchase request to the host, whose
 * OnRequest saves, charges the group credits and answers through SendState, and OnState applies
 * the flags and shows the result as a HUD tip. On the host both messages go straight to the local
 * handler instead of over the network.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

namespace LethalGoHome
{
    // Cart upgrades sold through the ship terminal:
    // STEERING: the cart turns twice as fast.
    // DRIFT: the cart keeps its speed and slides on its momentum while drifting.
    // The host owns the purchase, stores it in the save file and sends the owned state to every client.
    [HarmonyPatch]
    internal static class CartUpgrades
    {
        /// <summary>
        /// Owned is the only field that changes at runtime; it is set from the save file, from
        /// State messages, or by the debug and test helpers.
        /// </summary>
        internal sealed class Upgrade
        {
            internal string Key;
            internal string Name;
            internal string Command;
            internal string Details;
            /// <summary>
            /// Price reads the config each time it is called and clamps negative values to 0.
            /// </summary>
            internal Func<int> Price;
            internal bool Owned;
        }
        internal static readonly Upgrade Steering = new Upgrade
        {
            Key = "LGH_CartSteering", Name = "CART STEERING", Command = "cart steering",
            Details = "Better wheels: the shopping cart turns twice as fast, and so does your view while pushing.",
            Price = () => Mathf.Max(0, CartConfig.SteeringUpgradePrice.Value)
        };
        internal static readonly Upgrade Drift = new Upgrade
        {
            Key = "LGH_CartDrift", Name = "CART DRIFT", Command = "cart drift",
            Details = "Slippery drifts: the cart keeps its speed and slides on its momentum while drifting, and reaches the drift boosts sooner.",
            Price = () => Mathf.Max(0, CartConfig.DriftUpgradePrice.Value)
        };
        /// <summary>
        /// An upgrade's index in this array is the which byte in both messages and the position of
        /// its owned flag in a State message, so host and clients need the same order.
        /// </summary>
        private static readonly Upgrade[] All = { Steering, Drift };

        internal static float TurnMultiplier => Steering.Owned ? 2f : 1f;

        /// <summary>
        /// Handlers are registered under these names, so a message only reaches a peer that
        /// registered the same string.
        /// </summary>
        private const string Req = "LGH_CartUpgrade_Req_v1", State = "LGH_CartUpgrade_State_v1";
        /// <summary>
        /// Only the host uses saveFile; purchases end with result 4 while it is null or empty.
        /// </summary>
        private static string saveFile;
        /// <summary>
        /// synced stops Tick from polling; it is set when a State message arrives, or at once on
        /// the host.
        /// </summary>
        private static bool synced;
        private static float nextSync;

        internal static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Flags are cleared first so a previous session's state never carries over; if a load
            // throws, that upgrade stays unowned.
            foreach (var u in All) u.Owned = false;
            synced = false;
            nextSync = 0f;
            saveFile = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (nm.IsServer && !string.IsNullOrEmpty(saveFile))
                foreach (var u in All)
                {
                    try { u.Owned = ES3.Load(u.Key, saveFile, false); }
                    catch (Exception e) { Plugin.Log.LogWarning(u.Name + " save load: " + e.Message); }
                }
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Req, OnRequest);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(State, OnState);
            if (nm.IsServer) synced = true;
        }
        /// <summary>
        /// Example: a client calls Tick at 10.0 s, sends a query and tries again at 13.0 s,
        /// repeating until OnState sets synced.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (synced || nm == null || !nm.IsListening || nm.IsServer || Time.time < nextSync) return;
            nextSync = Time.time + 3f;
            // Op 0 is a state query; 255 is out of range for which, so the reply shows no tip.
            Request(0, 255);
        }

        private static FastBufferWriter Writer()
        {
            // 64 bytes covers both layouts: Req is 2 bytes, State is 3 bytes plus one per upgrade.
            return new FastBufferWriter(64, Allocator.Temp, -1);
        }
        private static void Request(byte op, byte which)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            using (FastBufferWriter w = Writer())
            {
                w.WriteValueSafe(op);
                w.WriteValueSafe(which);
                // The host skips the network: it reads its own writer back through a
                // FastBufferReader and calls OnRequest directly.
                if (nm.IsServer)
                {
                    using (FastBufferReader r = new FastBufferReader(w, Allocator.Temp, -1, 0, Allocator.Temp))
                        OnRequest(nm.LocalClientId, r);
                }
                else nm.CustomMessagingManager.SendNamedMessage(Req, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
        }
        /// <summary>
        /// Runs only on the server. Op 1 buys upgrade which and op 0 only asks for the state; any
        /// other op, or a purchase with which out of range, is dropped with no reply. Result codes:
        /// 0 none, 1 installed, 2 already owned, 3 not enough credits, 4 no terminal, no save file
        /// or a failed save.
        /// </summary>
        private static void OnRequest(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            r.ReadValueSafe(out byte op);
            r.ReadValueSafe(out byte which);
            byte result = 0;
            if (op == 1)
            {
                // purchase: stored in the save file, then paid from the group credits
                if (which >= All.Length) return;
                Upgrade u = All[which];
                Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
                int price = u.Price();
                if (u.Owned) result = 2;
                else if (t == null || string.IsNullOrEmpty(saveFile)) result = 4;
                else if (t.groupCredits < price) result = 3;
                else
                {
                    // The save comes first: if it throws, the upgrade is neither owned nor paid
                    // for. Example: with 500 credits and a price of 200 the group keeps 300,
                    // pushed to the clients by SyncGroupCreditsClientRpc.
                    try
                    {
                        ES3.Save(u.Key, true, saveFile);
                        u.Owned = true;
                        t.groupCredits -= price;
                        t.SyncGroupCreditsClientRpc(t.groupCredits, -1);
                        result = 1;
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning(u.Name + " save failed: " + ex.Message); result = 4; }
                }
            }
            else if (op != 0) return;
            // After a purchase every connected client receives the new flags, but only the buyer
            // gets result 1 and its tip; any other outcome goes back to the sender alone.
            if (result == 1)
                foreach (ulong c in nm.ConnectedClientsIds)
                    SendState(c, c == sender ? result : (byte)0, which);
            else SendState(sender, result, which);
        }
        /// <summary>
        /// Layout: upgrade count, one owned flag per upgrade, result, which. For the local client
        /// the message is read back and handled directly with sender 0.
        /// </summary>
        private static void SendState(ulong client, byte result, byte which)
        {
            NetworkManager nm = NetworkManager.Singleton;
            using (FastBufferWriter w = Writer())
            {
                byte n = (byte)All.Length;
                w.WriteValueSafe(n);
                foreach (var u in All) w.WriteValueSafe(u.Owned);
                w.WriteValueSafe(result);
                w.WriteValueSafe(which);
                if (client == nm.LocalClientId)
                {
                    using (FastBufferReader r = new FastBufferReader(w, Allocator.Temp, -1, 0, Allocator.Temp)) OnState(0, r);
                }
                else nm.CustomMessagingManager.SendNamedMessage(State, client, w, NetworkDelivery.ReliableSequenced);
            }
        }
        private static void OnState(ulong sender, FastBufferReader r)
        {
            // Only messages from client id 0, the server in Netcode, are accepted; the local
            // loopback passes 0 as well.
            if (sender != 0) return;
            r.ReadValueSafe(out byte n);
            // All n flags are read even past the known upgrades so result and which stay aligned;
            // extra flags are ignored and missing ones leave the flag unchanged.
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out bool owned);
                if (i < All.Length) All[i].Owned = owned;
            }
            r.ReadValueSafe(out byte res);
            r.ReadValueSafe(out byte which);
            synced = true;
            // Result 0 means no tip, which keeps state queries and broadcasts to other clients
            // silent.
            if (res != 0 && which < All.Length && HUDManager.Instance != null)
            {
                Upgrade u = All[which];
                string text = res == 1 ? u.Name + " installed."
                    : res == 2 ? "The ship already has " + u.Name + "."
                    : res == 3 ? "Not enough credits."
                    : u.Name + " could not be purchased.";
                HUDManager.Instance.DisplayTip("Cart upgrade", text, false, false, "LGH_CartUpgrade");
            }
        }

        // The store page lists the upgrades the ship does not own yet.
        [HarmonyPatch(typeof(Terminal), "TextPostProcess"), HarmonyPostfix]
        private static void AddToStore(TerminalNode node, ref string __result)
        {
            // Only pages built from the items list placeholder get the extra lines, appended after
            // the rest of the page; owned upgrades are left out.
            if (node == null || node.displayText == null || !node.displayText.Contains("[buyableItemsList]"))
                return;
            foreach (Upgrade u in All)
            {
                if (u.Owned) continue;
                __result += string.Format(
                    "\n* {0} // Price: ${1}\n  Type {2} for details.\n", u.Name, u.Price(), u.Name);
            }
        }

        // Typing an upgrade's name shows its details, "buy" followed by the name purchases it.
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence"), HarmonyPrefix]
        private static bool Command(Terminal __instance, ref TerminalNode __result)
        {
            string text = __instance.screenText != null ? __instance.screenText.text : null;
            if (text == null) return true;
            // textAdded counts the characters the player typed at the end of screenText; the clamp
            // keeps Substring in range when it exceeds the text length.
            int len = Mathf.Clamp(__instance.textAdded, 0, text.Length);
            string[] words = text.Substring(text.Length - len)
                .ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Lowercasing, splitting on whitespace and joining with single spaces lets "Buy   CART
            // drift" match "buy cart drift".
            string input = string.Join(" ", words);
            for (byte n = 0; n < All.Length; n++)
            {
                Upgrade u = All[n];
                // Input matching no upgrade falls through to the game's parser by returning true.
                if (input != u.Command && input != "buy " + u.Command) continue;
                TerminalNode r = ScriptableObject.CreateInstance<TerminalNode>();
                r.clearPreviousText = true;
                // Owned is checked first, so buying an installed upgrade sends no request.
                if (u.Owned)
                    r.displayText = "\n" + u.Name + "\n\nAlready installed on the ship.\n\n";
                else if (input == u.Command)
                    r.displayText = string.Format(
                        "\n{0}\n\n{1}\nInstall for ${2}. Type BUY {3} to purchase.\n\n",
                        u.Name, u.Details, u.Price(), u.Name);
                else
                {
                    // The outcome is not known here; it arrives later through OnState as a HUD
                    // tip.
                    Request(1, n);
                    r.displayText = "\n" + u.Name + "\n\nPurchase requested. The host will confirm the result.\n\n";
                }
                __result = r;
                // Returning false skips the game's ParsePlayerSentence and shows this node
                // instead.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Flips the flag and broadcasts it with result 0, so no tip appears; nothing is written to
        /// the save file.
        /// </summary>
        internal static bool DebugToggle(Upgrade u)
        {
            u.Owned = !u.Owned;
            foreach (ulong c in NetworkManager.Singleton.ConnectedClientsIds) SendState(c, 0, 0);
            return u.Owned;
        }
        /// <summary>
        /// Sets the flag locally only, with no message and no save.
        /// </summary>
        internal static void SetForTest(Upgrade u, bool owned)
        {
            u.Owned = owned;
        }
    }
}
