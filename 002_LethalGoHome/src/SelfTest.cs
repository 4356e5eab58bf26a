/*
 * Runs an unattended test session when the config entry is on. Postfixes on the pre-init and main
 * menu Start methods launch delayed coroutines that pick LAN and host a lobby. Begin later starts
 * either the item bench or the test routine on the StartOfRound instance, on the server only.
 * Helpers pass a command to the terminal through HealthUpgradeAccess's ParseCommand, found by
 * reflection, and read or write BulbHealth's static fields by name.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using HarmonyLib;
using Unity.Netcode;

namespace LethalGoHome
{
    // Optional automated smoke test, switched on by the "SelfTest" config entry: picks the LAN launch mode,
    // hosts a lobby on its own save file and, once the round begins on the server, runs the test routine.
    [HarmonyPatch]
    internal static partial class SelfTest
    {
        private static int passed;
        private static int failed;
        private static int modErrors;
        private static bool weaving;

        private static string ShotDir => Path.Combine(Plugin.PluginDir, "selftest");

        public static bool Enabled => CartConfig.SelfTest.Value;

        [HarmonyPatch(typeof(PreInitSceneScript), "Start")]
        [HarmonyPostfix]
        private static void AutoLaunchMode(PreInitSceneScript __instance)
        {
            if (Enabled)
                __instance.StartCoroutine(ChooseLan(__instance));
        }

        private static IEnumerator ChooseLan(PreInitSceneScript s)
        {
            yield return new WaitForSeconds(1.5f);
            Log("Choosing LAN launch mode");
            s.ChooseLaunchOption(false);
        }

        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void AutoHost(MenuManager __instance)
        {
            if (Enabled && !__instance.isInitScene)
                __instance.StartCoroutine(Host(__instance));
        }

        private static IEnumerator Host(MenuManager menu)
        {
            yield return new WaitForSeconds(2.5f);
            Log("Hosting a LAN lobby on save file LGH_SelfTest (your normal save slots are not touched)");
            GameNetworkManager.Instance.currentSaveFileName = "LGH_SelfTest";
            menu.ClickHostButton();
            // Waits one frame after ClickHostButton before filling the lobby name field and
            // confirming.
            yield return null;
            if (string.IsNullOrEmpty(menu.lobbyNameInputField.text))
                menu.lobbyNameInputField.text = "LGH self-test";
            menu.ConfirmHostButton();
        }

        public static void Begin()
        {
            // Clients and disabled runs return before any state changes, so ScoopShipItemsForTest
            // is left as it was for them.
            if (!Enabled || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                return;
            ShoppingCartItem.ScoopShipItemsForTest = true;
            // The coroutine belongs to StartOfRound.Instance, so Unity stops it if that object is
            // destroyed or deactivated.
            StartOfRound.Instance.StartCoroutine(CartConfig.ItemBench.Value ? ItemBench() : Run());
        }

        private static string TypeTerminal(Terminal terminal, string command)
        {
            // Simulates typing: the screen text ends with the command and textAdded holds its
            // length, for example 4 for "scan".
            terminal.screenText.text = "\n\n" + command;
            terminal.textAdded = command.Length;
            // The null slot receives the node that ParseCommand writes back through its second
            // parameter, read below as args[1].
            var args = new object[] { terminal, null };
            var handled = (bool)AccessTools.Method(typeof(HealthUpgradeAccess), "ParseCommand").Invoke(null, args);
            var node = args[1] as TerminalNode;
            if (!handled && node != null)
                return node.displayText;
            return "(left to the game)";
        }

        private static T BulbField<T>(string name)
        {
            // A wrong field name or type parameter fails at run time, not at compile time.
            return (T)AccessTools.Field(typeof(BulbHealth), name).GetValue(null);
        }

        private static void SetBulbField(string name, object value)
        {
            AccessTools.Field(typeof(BulbHealth), name).SetValue(null, value);
        }
    }
}
