/*
 * Runs an in-game debug menu, gated by CartConfig.MultiplayerDebug, that lists host actions
 * followed by local actions above a live state readout. Update reads the keys and runs local
 * actions directly. Host actions are sent as the action's index byte to the server over the Req
 * message; the server runs RunHost and answers over Msg with a status line, or with a roster when
 * the byte is Hello. Every request carries the sender's mod version, which the server stores per
 * client id for the roster. A host delivers its own requests and replies by calling the handlers
 * directly. Register must run once the messaging manager exists, before any request is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalGoHome;

/// <summary>
/// Debug menu (CartConfig.MultiplayerDebug). Press F8 in game to
/// open it, Up/Down to choose, Right to run.
///
/// Host-side actions go to the server, which does the spawning and then tells the
/// asker, so everyone in the lobby has to run the mod. The roster lists every
/// client's mod version.
///
/// The "state" text under the menu shows live values of the local player and cart.
/// It updates on its own and can be narrated to the log every 2 seconds.
/// </summary>
internal sealed class DebugMode : MonoBehaviour
{
    /// <summary>
    /// Req carries client-to-server requests as an op byte plus a version string. Msg carries
    /// server-to-client replies as a roster flag plus text.
    /// </summary>
    private const string Req = "LGH_Debug_Req_v1";
    private const string Msg = "LGH_Debug_Msg_v1";
    /// <summary>
    /// The op value that asks for the roster. It lies above every action index, so it never
    /// collides with a HostActions entry.
    /// </summary>
    private const byte Hello = 255;
    private const string ModVersion = "1.21.43";

    private static DebugMode instance;
    private static bool open;
    private static int selected;
    private static string status = "";
    private static float statusUntil;
    private static float nextHello;
    private static string roster = "";
    private static float nextLog;
    private static bool logging;
    /// <summary>
    /// Server side only: maps each client id to the version it last reported. It is filled by every
    /// request, including refused ones.
    /// </summary>
    private static readonly Dictionary<ulong, string> versions = new();
    private const string HostOff = "The host has Debug/MultiplayerDebug off.";

    /// <summary>
    /// An entry's index is the op byte sent to the server and the case number in RunHost. The last
    /// entry, index 13, reaches RunHost's default case. Reordering entries changes which action
    /// each index runs.
    /// </summary>
    private static readonly string[] HostActions =
    {
        "Spawn shopping cart",
        "Spawn jet reactor",
        "Spawn gas tank",
        "Spawn lightbulb",
        "Spawn health upgrade item",
        "Spawn old radio",
        "Spawn scrap (pouch + horns)",
        "Spawn Collector",
        "Spawn test enemy (6 m ahead)",
        "Add 1000 credits",
        "Toggle CART STEERING",
        "Toggle CART DRIFT",
        "Toggle cart magnet",
        "Unlock bulb health upgrade",
    };

    /// <summary>
    /// Selections past HostActions.Length map here after subtracting that length. With 14 host
    /// actions, selection 16 runs local action 2, the teleport.
    /// </summary>
    private static readonly string[] LocalActions =
    {
        "Fill my cart's gas",
        "Refill my health and stamina",
        "Teleport me to the ship",
        "Toggle state logging (every 2 s)",
    };

    internal static void Create(Plugin plugin)
    {
        if (instance == null)
            instance = plugin.gameObject.AddComponent<DebugMode>();
    }

    internal static void Register()
    {
        var manager = NetworkManager.Singleton?.CustomMessagingManager;
        if (manager == null)
            return;
        // Clearing here stops versions and roster text from an earlier session showing up in a new
        // one, and the menu starts closed.
        versions.Clear();
        roster = "";
        open = false;
        manager.RegisterNamedMessageHandler(Req, OnRequest);
        manager.RegisterNamedMessageHandler(Msg, OnMessage);
    }

    private static PlayerControllerB Local => GameNetworkManager.Instance == null
        ? null
        : GameNetworkManager.Instance.localPlayerController;

    private void Update()
    {
        if (!CartConfig.MultiplayerDebug.Value)
        {
            // Turning the setting off also closes the menu, so it does not come back already open
            // when turned on again.
            open = false;
            return;
        }
        var keyboard = Keyboard.current;
        var player = Local;
        var net = NetworkManager.Singleton;
        if (keyboard == null || player == null || net == null || !net.IsListening)
        {
            return;
        }
        // State logging is checked before the chat and terminal early return, so it keeps
        // narrating while the player types.
        if (logging && Time.time >= nextLog)
        {
            nextLog = Time.time + 2f;
            Plugin.Log.LogInfo("[DEBUG] " + State(player).Replace("\n", " | "));
        }
        if (player.isTypingChat || player.inTerminalMenu)
            return;
        if (keyboard.f8Key.wasPressedThisFrame)
        {
            open = !open;
            // Zeroing nextHello sends a Hello on the first open frame. After that, Hellos go out
            // every 3 seconds while the menu stays open, which keeps the roster current.
            nextHello = 0f;
        }
        if (!open)
            return;
        if (Time.time >= nextHello)
        {
            nextHello = Time.time + 3f;
            Send(Hello);
        }
        var count = HostActions.Length + LocalActions.Length;
        // Selection wraps both ways. With 18 entries, Up from 0 gives (0 + 18 - 1) % 18 = 17, and
        // Down from 17 gives 0.
        if (keyboard.upArrowKey.wasPressedThisFrame)
            selected = (selected + count - 1) % count;
        if (keyboard.downArrowKey.wasPressedThisFrame)
            selected = (selected + 1) % count;
        if (keyboard.rightArrowKey.wasPressedThisFrame)
        {
            if (selected < HostActions.Length)
                Send((byte)selected);
            else
                RunLocal(selected - HostActions.Length, player);
        }
    }

    // The host's refusal repeats, keep it off the log
    private static void Say(string text)
    {
        // A repeat only skips the log line. The status text and its 6-second display timer are
        // still refreshed.
        var repeat = text == HostOff && status == HostOff;
        status = text;
        statusUntil = Time.time + 6f;
        if (!repeat)
            Plugin.Log.LogInfo("[DEBUG] " + text);
    }

    private static void RunLocal(int i, PlayerControllerB p)
    {
        try
        {
            if (i == 0)
            {
                var cart = CartControlPatches.PushedCart(p);
                if (cart == null || cart.Reactor == null)
                    Say("Push a cart with a jet reactor first.");
                else
                {
                    // The gas value 3 goes through CartNetwork's request path. The status is shown
                    // right away rather than on confirmation.
                    CartNetwork.RequestSetGas(cart, 3);
                    Say("Gas filled.");
                }
            }
            else if (i == 1)
            {
                // These changes touch only the local controller. The HUD call updates this
                // player's health display only.
                p.health = 100;
                p.sprintMeter = 1f;
                p.isExhausted = false;
                HUDManager.Instance?.UpdateHealthUI(100, false);
                Say("Health and stamina refilled (health on your screen only).");
            }
            else if (i == 2)
            {
                // Moves the player to the first spawn position, then sets the elevator and
                // ship-room flags by hand so the player counts as aboard.
                p.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position);
                p.isInElevator = true;
                p.isInHangarShipRoom = true;
                p.isInsideFactory = false;
                Say("Teleported to the ship.");
            }
            else
            {
                logging = !logging;
                Say("State logging " + (logging ? "on" : "off"));
            }
        }
        catch (Exception e)
        {
            // Any exception becomes a status line instead of escaping Update.
            Say("Failed: " + e.Message);
        }
    }

    private static void Send(byte op)
    {
        var net = NetworkManager.Singleton;
        if (net?.CustomMessagingManager == null)
            return;
        // The buffer starts at 256 bytes and may grow to 1024, which holds one op byte plus the
        // version string.
        using var writer = new FastBufferWriter(256, Allocator.Temp, 1024);
        writer.WriteValueSafe(op);
        writer.WriteValueSafe(ModVersion);
        if (net.IsServer)
        {
            // A named message to yourself disconnects the host with
            // ServerHandlerNotRegistered, so the local copy is delivered directly
            using var reader = new FastBufferReader(writer, Allocator.Temp);
            OnRequest(net.LocalClientId, reader);
        }
        else
        {
            // Client id 0 is Netcode's server id, so requests always go to the host.
            net.CustomMessagingManager.SendNamedMessage(Req, 0, writer);
        }
    }

    private static void Reply(ulong client, bool isRoster, string text)
    {
        var net = NetworkManager.Singleton;
        // The limit is larger here because roster text grows with the player count. Fragmented
        // reliable delivery lets a reply span several packets.
        using var writer = new FastBufferWriter(1024, Allocator.Temp, 8192);
        writer.WriteValueSafe(isRoster);
        writer.WriteValueSafe(text);
        if (client == net.LocalClientId)
        {
            using var reader = new FastBufferReader(writer, Allocator.Temp);
            // A local reply is handed straight to OnMessage with sender 0, which passes its server
            // id check.
            OnMessage(0, reader);
        }
        else
        {
            net.CustomMessagingManager.SendNamedMessage(Msg, client, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    private static void OnMessage(ulong sender, FastBufferReader r)
    {
        // Only the server's messages are accepted. Roster text replaces the previous roster, and
        // anything else becomes the status line.
        if (sender != NetworkManager.ServerClientId)
            return;
        r.ReadValueSafe(out bool isRoster);
        r.ReadValueSafe(out string text);
        if (isRoster)
            roster = text;
        else
            Say(text);
    }

    private static PlayerControllerB Player(ulong id)
    {
        var sor = StartOfRound.Instance;
        // Matches controlled players by actualClientId. It returns null when the sender has no
        // controlled player, and OnRequest then drops the request without a reply.
        return sor?.allPlayerScripts?.FirstOrDefault(x =>
            x != null && x.isPlayerControlled && x.actualClientId == id);
    }

    private static void OnRequest(ulong sender, FastBufferReader r)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer)
            return;
        r.ReadValueSafe(out byte op);
        r.ReadValueSafe(out string version);
        // The version is stored before the setting check, so refused clients still appear with
        // their version in the host's roster.
        versions[sender] = version;
        if (!CartConfig.MultiplayerDebug.Value)
        {
            // Clients send a Hello every 3 seconds while their menu is open, so this refusal comes
            // back repeatedly; Say keeps the repeats out of the log.
            Reply(sender, false, HostOff);
            return;
        }
        var player = Player(sender);
        if (player == null)
            return;
        if (op == Hello)
        {
            // One line per controlled player. A player who has never sent a request shows a prompt
            // instead of a version, and the host's own line is tagged.
            var lines = StartOfRound.Instance.allPlayerScripts
                .Where(x => x != null && x.isPlayerControlled)
                .Select(x => string.Format("{0} (client {1}): mod {2}{3}",
                    x.playerUsername, x.actualClientId,
                    versions.TryGetValue(x.actualClientId, out var v)
                        ? v : "unknown: open F8 on their game",
                    x.actualClientId == nm.LocalClientId ? " [host]" : ""));
            Reply(sender, true, string.Join("\n", lines));
            return;
        }
        // Any op past the action list, other than Hello, is ignored without a reply.
        if (op >= HostActions.Length)
            return;
        try
        {
            Reply(sender, false, RunHost(op, player));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[DEBUG] " + e);
            Reply(sender, false, "Failed: " + e.Message);
        }
    }

    private static string RunHost(int op, PlayerControllerB p)
    {
        var sor = StartOfRound.Instance;
        var forward = p.thisPlayerBody.forward;
        // Items spawn 2 m ahead of the player's body and 0.6 m up. The Collector below uses 2.5 m
        // and is rotated to face the player.
        var at = p.transform.position + forward * 2f + Vector3.up * 0.6f;
        switch (op)
        {
            case 0:
                return Spawn(new[] { CartPrefab.CartItem.itemName }, sor, p, at);
            case 1:
                return ReactorPrefab.ReactorItem == null
                    ? "Reactor disabled."
                    : Spawn(new[] { ReactorPrefab.ReactorItem.itemName }, sor, p, at);
            case 2:
                return GasTankPrefab.GasItem == null
                    ? "Gas tanks disabled."
                    : Spawn(new[] { GasTankPrefab.GasItem.itemName }, sor, p, at);
            case 3:
                return Spawn(new[] { "Lightbulb" }, sor, p, at);
            case 4:
                return Spawn(new[] { "Lightbulb health upgrade" }, sor, p, at);
            case 5:
                return Spawn(new[] { "Old radio" }, sor, p, at);
            case 6:
                return Spawn(new[] { "Juice pouch", "Small fanfare horn", "Curled fanfare horn" }, sor, p, at);
            case 7:
            {
                var device = UnityEngine.Object.Instantiate(CollectorPrefab.Prefab,
                    p.transform.position + forward * 2.5f, Quaternion.LookRotation(-forward));
                // Spawned with destroyWithScene set to true, so the Collector is removed when its
                // scene unloads.
                device.GetComponent<NetworkObject>().Spawn(true);
                return "Collector spawned.";
            }
            case 8:
            {
                var enemies = Resources.FindObjectsOfTypeAll<EnemyType>()
                    .Where(e => e != null && e.enemyPrefab != null && e.canDie)
                    .ToList();
                // Prefers a type whose name contains "Hoarding". Otherwise it takes the first
                // killable type that has a prefab.
                var enemy = enemies.FirstOrDefault(e => e.enemyName.Contains("Hoarding"))
                    ?? enemies.FirstOrDefault();
                if (enemy == null)
                    return "No enemy type found.";
                // The spawn is 6 m ahead, and the yaw plus 180 degrees turns the enemy to face the
                // player.
                RoundManager.Instance.SpawnEnemyGameObject(
                    p.transform.position + forward * 6f,
                    p.thisPlayerBody.eulerAngles.y + 180f, -1, enemy);
                return "Spawned " + enemy.enemyName;
            }
            case 9:
            {
                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null)
                    return "No terminal.";
                terminal.groupCredits += 1000;
                // The credits change on the server first, then the new total is pushed to clients
                // through the terminal's RPC.
                terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, -1);
                return "Credits: " + terminal.groupCredits;
            }
            case 10:
                return "CART STEERING " + (CartUpgrades.DebugToggle(CartUpgrades.Steering) ? "on" : "off");
            case 11:
                return "CART DRIFT " + (CartUpgrades.DebugToggle(CartUpgrades.Drift) ? "on" : "off");
            case 12:
                return "Cart magnet " + (CartMagnet.DebugToggle() ? "on" : "off");
            default:
                // Only op 13 reaches this case, because OnRequest rejects anything at or above
                // HostActions.Length.
                BulbHealth.DebugUnlock();
                return "Bulb health upgrade unlocked: buy it at the terminal or use the item.";
        }
    }

    private static string State(PlayerControllerB p)
    {
        var net = NetworkManager.Singleton;
        var cart = CartControlPatches.PushedCart(p);
        // A host reports ping 0. A client reads the transport's round-trip time to the server.
        var ping = net.IsServer
            ? 0UL
            : net.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId);
        return $"{(net.IsServer ? "HOST" : "CLIENT")} mod {ModVersion}, " +
            $"ping {ping} ms, players {StartOfRound.Instance.connectedPlayersAmount + 1}, " +
            $"carts {ShoppingCartItem.AllCarts.Count}\n" +
            $"Upgrades: steering {CartUpgrades.Steering.Owned}, drift {CartUpgrades.Drift.Owned}\n" +
            (cart != null
                ? $"Pushing: speed {cart.Speed:0.0}, drifting {cart.IsDrifting} (level {cart.DriftLevel}), " +
                    $"boosting {cart.IsBoosting}, jet {cart.IsThrusting}, " +
                    $"gas {(cart.Reactor != null ? cart.Reactor.Gas.ToString() : "-")}, " +
                    $"items {cart.ContentCount}\n"
                : "Not pushing" + (p.inVehicleAnimation ? " (riding)" : "") + "\n") +
            $"Water skim: armed {WaterSkim.Active}, on water {WaterSkim.OnWater}; " +
            $"underwater {p.isUnderwater}, ladder pad flying {LadderPads.Flying}";
    }

    private void OnGUI()
    {
        if (!open || !CartConfig.MultiplayerDebug.Value || Local == null || NetworkManager.Singleton == null)
        {
            return;
        }
        // "> " marks the selected entry. The list is host actions then local actions, the same
        // order Update's index mapping uses.
        var all = HostActions.Concat(LocalActions)
            .Select((a, i) => (i == selected ? "> " : "   ") + a);
        var text = "LETHAL GO HOME DEBUG   [Up/Down] choose  [Right] run  [F8] close\n\n"
            + State(Local) + "\n\n"
            + (roster.Length > 0 ? roster + "\n\n" : "")
            + string.Join("\n", all)
            + (Time.time < statusUntil ? "\n\n" + status : "");
        GUI.Box(new Rect(20, 20, 640, 600), GUIContent.none);
        GUI.Label(new Rect(32, 28, 620, 590), text);
    }

    private static string Spawn(string[] names, StartOfRound sor,
        PlayerControllerB p, Vector3 at)
    {
        var spawnedNames = new List<string>();
        var spawned = 0;
        foreach (var name in names)
        {
            var item = sor.allItemsList.itemsList
                .FirstOrDefault(x => x != null && x.itemName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item?.spawnPrefab == null)
                continue;
            var ship = p.isInHangarShipRoom;
            // In the ship, items parent to elevatorTransform. Elsewhere they use propsContainer
            // when it exists, then spawnedScrapContainer, then elevatorTransform.
            var parent = ship || RoundManager.Instance.spawnedScrapContainer == null
                ? sor.elevatorTransform
                : RoundManager.Instance.spawnedScrapContainer;
            if (!ship && sor.propsContainer != null)
                parent = sor.propsContainer;
            var instance = UnityEngine.Object.Instantiate(item.spawnPrefab,
                at + p.thisPlayerBody.right * (0.5f * spawned++), Quaternion.identity, parent);
            var grab = instance.GetComponent<GrabbableObject>();
            // A zero fall time and ship flags matching the player's location let the item start
            // where it was placed, counted as inside or outside the ship.
            grab.fallTime = 0f;
            grab.isInElevator = ship;
            grab.isInShipRoom = ship;
            var networkObject = instance.GetComponent<NetworkObject>();
            networkObject.Spawn();
            // Scrap gets a random value synced to all clients. The int overload of Random.Range
            // excludes its maximum, so values run from 30 to 89.
            if (item.isScrap)
                RoundManager.Instance.SyncScrapValuesClientRpc(
                    new[] { (NetworkObjectReference)networkObject },
                    new[] { UnityEngine.Random.Range(30, 90) });
            spawnedNames.Add(item.itemName);
        }
        // An empty list means none of the names matched a spawnable item.
        if (spawnedNames.Count <= 0)
            return "That item is not available (check its spawn weight setting).";
        return "Spawned " + string.Join(", ", spawnedNames);
    }
}
