/*
 * Runs the lightbulb health upgrade over Netcode named messages, with the host as the only side
 * that reads or writes progress. Clients send a one-byte operation and an object id through Send;
 * on the host OnRequest checks the request, writes the result to the save, and Reply sends back
 * the player's unlocked, installed and capacity values. OnState stores that reply in static
 * fields, which are this client's only copy. The Damage prefix and the HUD built in Update both
 * work from those fields. BulbRules holds the unlock, purchase and hit arithmetic as pure
 * functions.
 */
using System;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameNetcodeStuff;

namespace LethalGoHome;

// The lightbulb upgrade gives the local player a reserve of extra bulbs.
// While the reserve lasts, every hit spends one bulb instead of health.
// The reserve refills when dead players are revived.
// Another bulb can increase the reserve until the fixed limit is reached.
// Purchases, found upgrade items and used bulbs are checked and saved by the host.
[HarmonyPatch]
internal sealed class BulbHealth : MonoBehaviour {
    /// <summary>
    /// Message names for the two directions: Request goes from a client to the host and State goes
    /// from the host back to one client.
    /// </summary>
    const string Request = "LethalGoHome_BulbRequest_v1", State = "LethalGoHome_BulbState_v1";
    /// <summary>
    /// MaxExtra comes from BulbRules so both classes agree on the cap of 6 extra bulbs.
    /// </summary>
    const int WaitDays = 5, HitPointsPerBulb = 34, MaxExtra = BulbRules.MaxExtra;
    /// <summary>
    /// Operation byte sent first in every request. Sync matches no branch in OnRequest, so it only
    /// asks the host for a fresh State reply.
    /// </summary>
    const byte Sync = 0, Found = 1, Buy = 2, Use = 3, UseUpgrade = 4;
    /// <summary>
    /// Codes 2 to 5 equal the values returned by BulbRules.PurchaseCheck and FoundItemCheck. A 0
    /// from those checks means "allowed" and is later replaced by ResultInstalled.
    /// </summary>
    const byte ResultNone = 0, ResultInstalled = 1, ResultLocked = 2, ResultAlreadyInstalled = 3, ResultNoCredits = 4, ResultUnavailable = 5;
    static BulbHealth instance;
    /// <summary>
    /// Host-only progression: whether a bulb has been found and how many days have passed since
    /// then, loaded in Register.
    /// </summary>
    static bool serverFound; static int serverDays;
    static string saveFile; static bool registered, haveState, available, installed;
    /// <summary>
    /// The local client's view as last sent by the host. reserve is measured in hit points, at 34
    /// per extra bulb. nextSync limits how often Sync is re-sent.
    /// </summary>
    static int extra, reserve, shopPrice; static float nextSync;
    GameObject hud; Image[] icons; TextMeshProUGUI counter; Sprite glyph; Color hudColor;
    AudioClip lifeChangeSound; AudioSource hudAudio;
    /// <summary>
    /// graceUntil is a Time.time deadline set after each counted hit. The two counters only ever
    /// increase.
    /// </summary>
    static float graceUntil; internal static int BulbsLost, FallsIgnored;

    /// <summary>
    /// HUD placement in pixels from the bottom-right corner of the HUD container.
    /// </summary>
    const float HudMarginX = 44f, HudBottomY = 34f;
    const float IconStep = 20f, ZigZag = 13f;

    /// <summary>
    /// Adds the component to the plugin's object only once, so Update and the HUD have a single
    /// owner.
    /// </summary>
    internal static void Create(Plugin plugin) {
        if (instance == null) instance = plugin.gameObject.AddComponent<BulbHealth>();
    }

    /// <summary>
    /// Called after each StartOfRound.Start. It returns without setting registered when networking
    /// is not up, and then Send and Update stay idle.
    /// </summary>
    internal static void Register() {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        // Clearing haveState makes Update poll the host with Sync until a State message arrives.
        registered = true; installed = available = haveState = false; extra = reserve = 0; nextSync = 0;
        // A lobby/menu transition can recreate the NetworkManager while this
        // MonoBehaviour survives. Do not reuse positions or fade-out state that
        // referred to the previous HUD; the next frame recreates visuals fresh.
        if (instance != null) instance.ResetVisuals();
        saveFile = GameNetworkManager.Instance != null ?
            GameNetworkManager.Instance.currentSaveFileName : null;
        serverFound = false; serverDays = 0;
        // Only the host loads progression; clients learn it from State messages.
        if (nm.IsServer && !string.IsNullOrEmpty(saveFile)) {
            try {
                serverFound = ES3.Load("LGH_BulbFound", saveFile, false);
                serverDays = ES3.Load("LGH_BulbDays", saveFile, 0);
            } catch (Exception e) {
                Plugin.Log.LogWarning("Could not load bulb progression: " + e.Message);
            }
        }
        // Each side registers both handlers, but OnRequest ignores non-hosts and OnState ignores
        // anything not from the server.
        nm.CustomMessagingManager.RegisterNamedMessageHandler(Request, OnRequest);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(State, OnState);
    }

    /// <summary>
    /// Per-player save key: the Steam id when it is non-zero, otherwise "name_" plus the username.
    /// </summary>
    static string PlayerKey(PlayerControllerB p) =>
        p.playerSteamId != 0 ? p.playerSteamId.ToString() : "name_" + p.playerUsername;

    /// <summary>
    /// Maps a network client id to its controlled player. It returns null for unknown senders, and
    /// OnRequest then drops their request without a reply.
    /// </summary>
    static PlayerControllerB Player(ulong client) {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null) return null;
        foreach (var p in start.allPlayerScripts)
            if (p != null && p.isPlayerControlled && p.actualClientId == client) return p;
        return null;
    }

    /// <summary>
    /// Any load error or missing save name counts as "not installed".
    /// </summary>
    static bool ReadInstalled(PlayerControllerB p) {
        if (string.IsNullOrEmpty(saveFile)) return false;
        try { return ES3.Load("LGH_BulbInstalled_" + PlayerKey(p), saveFile, false); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not read bulb upgrade: " + e.Message); return false; }
    }

    /// <summary>
    /// The stored capacity is clamped to 0..6, so a bad value in the save cannot give more bulbs.
    /// </summary>
    static int ReadExtra(PlayerControllerB p) {
        if (string.IsNullOrEmpty(saveFile)) return 0;
        try { return Mathf.Clamp(ES3.Load("LGH_BulbExtra_" + PlayerKey(p), saveFile, 0), 0, MaxExtra); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not read bulb capacity: " + e.Message); return 0; }
    }

    /// <summary>
    /// Returns false when there is no save name or writing throws. OnRequest relies on this to
    /// refuse a change instead of granting it unsaved.
    /// </summary>
    static bool Save<T>(string key, T value) {
        if (string.IsNullOrEmpty(saveFile)) return false;
        try { ES3.Save(key, value, saveFile); return true; }
        catch (Exception e) { Plugin.Log.LogWarning("Could not save bulb progression: " + e.Message); return false; }
    }

    /// <summary>
    /// A request is 9 bytes (byte + ulong) and a State reply is 19 bytes (bool, bool, int, ulong,
    /// byte, int), so 64 bytes is enough.
    /// </summary>
    static FastBufferWriter Writer() => new FastBufferWriter(64, Allocator.Temp);

    /// <summary>
    /// Does nothing before Register succeeds or while networking is not listening, so early calls
    /// are dropped rather than queued.
    /// </summary>
    static void Send(byte operation, ulong id = 0) {
        var nm = NetworkManager.Singleton;
        if (!registered || nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
        using (var writer = Writer()) {
            writer.WriteValueSafe(operation); writer.WriteValueSafe(id);
            // The host does not message itself. It wraps the same bytes in a reader and calls
            // OnRequest directly with its own client id.
            if (nm.IsServer) {
                using (var reader = new FastBufferReader(writer, Allocator.Temp)) OnRequest(nm.LocalClientId, reader);
            } else {
                nm.CustomMessagingManager.SendNamedMessage(Request, 0, writer);
            }
        }
    }

    internal static void SendFound() => Send(Found);

    /// <summary>
    /// id is the upgrade item's network object id, which the host uses to find and check that item.
    /// </summary>
    internal static void SendFoundUpgrade(HealthUpgradeItem item) {
        if (item != null && item.NetworkObject != null) Send(UseUpgrade, item.NetworkObjectId);
    }

    /// <summary>
    /// Both return false until the first State arrives, whatever the defaults are.
    /// </summary>
    internal static bool IsAvailable => haveState && available;
    internal static bool IsInstalled => haveState && installed;
    /// <summary>
    /// True only when the upgrade is installed, no reserve is left and health is at or below zero.
    /// </summary>
    internal static bool HealthIsExhausted(PlayerControllerB p) => haveState && installed &&
        reserve <= 0 && p != null && p.health <= 0;
    internal static bool IsServerAvailable => BulbRules.Unlocked(serverFound, serverDays);
    internal static bool ServerHasUpgrade(PlayerControllerB player) =>
        player != null && ReadInstalled(player);
    internal static int Price => shopPrice;
    internal static void BuyUpgrade() => Send(Buy);

    internal static void SendUse(LightbulbItem item) {
        // Without the upgrade, using a bulb only shows a hint.
        if (!installed) {
            // Skips the request entirely, so the host never sees bulb use from a player without
            // the upgrade.
            HUDManager.Instance?.DisplayTip("Lightbulb",
                "The bulb can be sold as scrap.", false, false, "LC_Tip1");
            return;
        }
        if (item != null && item.NetworkObject != null) Send(Use, item.NetworkObjectId);
    }

    /// <summary>
    /// Host handler for every operation. Each request that has a known sender gets exactly one
    /// Reply, even when nothing changed.
    /// </summary>
    static void OnRequest(ulong sender, FastBufferReader r) {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        r.ReadValueSafe(out byte operation);
        r.ReadValueSafe(out ulong id);
        // Resolving the sender through player scripts ties the save key to whoever sent the
        // message, not to any id inside it.
        var player = Player(sender);
        if (player == null) return;
        // The first Found restarts the day count at 0. Repeated finds do not reset it.
        if (operation == Found && !serverFound) { serverFound = true; serverDays = 0;
            Save("LGH_BulbFound", true); Save("LGH_BulbDays", 0); }
        byte purchase = 0;
        if (operation == Buy || operation == UseUpgrade) {
            bool unlocked = BulbRules.Unlocked(serverFound, serverDays);
            bool upgraded = ReadInstalled(player);
            if (operation == Buy) {
                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                // The price is read from config on every request and never allowed below 0.
                int wanted = Mathf.Max(0, CartConfig.LightbulbUpgradePrice.Value);
                purchase = BulbRules.PurchaseCheck(unlocked, upgraded,
                    terminal != null ? terminal.groupCredits : -1, wanted);
                if (terminal == null && (purchase == 0 || purchase == ResultNoCredits))
                    purchase = ResultUnavailable;
                // The install is written before credits are taken, so a failed save never costs
                // credits.
                if (purchase == 0 && !Save("LGH_BulbInstalled_" + PlayerKey(player), true))
                    purchase = ResultUnavailable;
                // Deducts the price and pushes the new total to clients. For example, 500 credits
                // and price 200 gives 300.
                if (purchase == 0) {
                    terminal.groupCredits -= wanted;
                    terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, -1);
                    purchase = ResultInstalled;
                }
            } else {
                // A missing id leaves no null, and the item lookup below then yields null and
                // counts as invalid.
                nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no);
                var item = no != null ? no.GetComponent<HealthUpgradeItem>() : null;
                // The item must exist, be unused, be owned by the sender and be held on the
                // server, so one item cannot install for two players.
                bool valid = item != null && !item.healthUsed && no.OwnerClientId == sender &&
                    item.heldByPlayerOnServer;
                purchase = BulbRules.FoundItemCheck(unlocked, upgraded, valid);
                if (purchase == 0 && !Save("LGH_BulbInstalled_" + PlayerKey(player), true))
                    purchase = ResultUnavailable;
                if (purchase == 0) { item.healthUsed = true; purchase = ResultInstalled; }
            }
        }
        // Use needs the upgrade, capacity below 6 and a spawned object. No result code is set
        // here; the client reads success from the capacity rising.
        if (operation == Use && ReadInstalled(player) && ReadExtra(player) < MaxExtra &&
            nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned)) {
            var item = spawned != null ? spawned.GetComponent<LightbulbItem>() : null;
            // The item is marked used only after the new capacity (old + 1) has been saved.
            if (item != null && !item.healthUsed && spawned.OwnerClientId == sender && item.heldByPlayerOnServer &&
                Save("LGH_BulbExtra_" + PlayerKey(player), ReadExtra(player) + 1)) {
                item.healthUsed = true;
            }
        }
        // The id is echoed only for item operations so OnState can mark the local copy of that
        // item as spent.
        Reply(sender, player, operation == Use || operation == UseUpgrade ? id : 0, purchase);
    }

    /// <summary>
    /// Sends the host's current saved values for player p, not values computed from the request, so
    /// every reply also acts as a full resync.
    /// </summary>
    static void Reply(ulong client, PlayerControllerB p, ulong id, byte result = 0) {
        var nm = NetworkManager.Singleton;
        using (var w = Writer()) {
            bool a = BulbRules.Unlocked(serverFound, serverDays);
            w.WriteValueSafe(a); w.WriteValueSafe(ReadInstalled(p)); w.WriteValueSafe(ReadExtra(p));
            w.WriteValueSafe(id); w.WriteValueSafe(result);
            int price = Mathf.Max(0, CartConfig.LightbulbUpgradePrice.Value);
            w.WriteValueSafe(price);
            // For the host's own player the reply is read locally. Sender 0 passes OnState's
            // server check.
            if (client == nm.LocalClientId) {
                using (var r = new FastBufferReader(w, Allocator.Temp)) OnState(0, r);
            } else {
                nm.CustomMessagingManager.SendNamedMessage(State, client, w);
            }
        }
    }

    /// <summary>
    /// Sets days straight to the wait count and tells every player, making the upgrade available at
    /// once.
    /// </summary>
    internal static void DebugUnlock() { serverFound = true; serverDays = WaitDays; Broadcast(); }

    /// <summary>
    /// Sends a plain state reply (no id, no result) to every controlled player. It is host-only.
    /// </summary>
    static void Broadcast() {
        var nm = NetworkManager.Singleton; var start = StartOfRound.Instance;
        if (nm == null || !nm.IsServer || start == null || start.allPlayerScripts == null) return;
        foreach (var p in start.allPlayerScripts)
            if (p != null && p.isPlayerControlled) Reply(p.actualClientId, p, 0);
    }

    /// <summary>
    /// Client-side receiver. It fields must be read in the same order Reply writes them.
    /// </summary>
    static void OnState(ulong sender, FastBufferReader r) {
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out bool a); r.ReadValueSafe(out bool i); r.ReadValueSafe(out int e);
        r.ReadValueSafe(out ulong id); r.ReadValueSafe(out byte result);
        r.ReadValueSafe(out int price); shopPrice = Mathf.Max(0, price);
        // Remembers the old values so the reserve can be topped up by the difference instead of
        // refilled.
        bool firstState = !haveState;
        int oldExtra = extra; bool oldInstalled = installed;
        available = a; installed = i; extra = Mathf.Clamp(e, 0, MaxExtra); haveState = true;
        // A first state or a fresh install fills the reserve. A capacity increase adds only the
        // new bulbs, e.g. extra 2 to 3 with reserve 20 gives 54.
        if (firstState || (!oldInstalled && i)) reserve = extra * HitPointsPerBulb;
        else if (extra > oldExtra) reserve += (extra - oldExtra) * HitPointsPerBulb;
        // Keeps the reserve within 0..extra*34, e.g. at most 102 with 3 extra bulbs.
        reserve = Mathf.Clamp(reserve, 0, extra * HitPointsPerBulb);
        // Marks the client's copy of the item as spent so it is not offered again before the
        // host's change reaches it.
        if (id != 0 && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) {
            var item = no.GetComponent<LightbulbItem>();
            if (item != null && extra > oldExtra) item.healthUsed = true;
            var upgrade = no.GetComponent<HealthUpgradeItem>();
            if (upgrade != null && result == ResultInstalled) upgrade.healthUsed = true;
        }
        // Destroys the HUD so the next Update rebuilds it with the new bulb count.
        if (instance != null) instance.ResetVisuals();
        // A Use that comes back with no code and no capacity change was refused by the host.
        if (id != 0 && result == 0 && extra == oldExtra)
            HUDManager.Instance?.DisplayTip("Lightbulb", "This bulb could not add capacity; it may already have been used or you may be at the limit.", false, false, "LC_Tip1");
        if (result == ResultInstalled)
            HUDManager.Instance?.DisplayTip("Lightbulb health",
                "Installed! Use a lightbulb to increase your capacity.", false, false, "LC_Tip1");
        else if (result == ResultLocked)
            HUDManager.Instance?.DisplayTip("Lightbulb health",
                "The upgrade is not available yet.", false, false, "LC_Tip1");
        else if (result == ResultAlreadyInstalled)
            HUDManager.Instance?.DisplayTip("Lightbulb health",
                "You already have this upgrade.", false, false, "LC_Tip1");
        else if (result == ResultNoCredits)
            HUDManager.Instance?.DisplayTip("Lightbulb health",
                "The crew does not have enough credits.", false, false, "LC_Tip1");
        else if (result == ResultUnavailable)
            HUDManager.Instance?.DisplayTip("Lightbulb health",
                "Could not install the upgrade. Check the item or host save.", false, false, "LC_Tip1");
    }

    [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
    static void StartRound() => Register();

    [HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay"), HarmonyPostfix]
    static void DayPassed() {
        var nm = NetworkManager.Singleton;
        // Counting stops at the wait count, and only the host advances it.
        if (nm == null || !nm.IsServer || !serverFound || serverDays >= WaitDays) return;
        // Advance adds one day, e.g. 4 becomes 5, which makes Unlocked true; the change is then
        // saved and broadcast.
        serverDays = BulbRules.Advance(serverFound, serverDays);
        Save("LGH_BulbDays", serverDays); Broadcast();
    }

    /// <summary>
    /// After revival the reserve is refilled to the full extra*34 hit points.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers"), HarmonyPostfix]
    static void Revived() { if (installed) reserve = extra * HitPointsPerBulb; }

    // DamagePlayer is also the path used by falls. Falls can be ignored
    // entirely; other hits that arrive within the grace period after a
    // counted hit are ignored.
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix]
    static bool Damage(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath) {
        // Returning true runs the game's damage unchanged. That covers players without the
        // upgrade, remote players, dead players, players who cannot die and non-positive damage.
        if (!installed || !__instance.IsOwner || __instance.isPlayerDead ||
            !__instance.AllowPlayerDeath() || damageNumber <= 0) return true;
        // Falls are detected from the flag or from gravity damage while already taking fall
        // damage.
        bool fall = fallDamage || (causeOfDeath == CauseOfDeath.Gravity && __instance.takingFallDamage);
        if (fall && CartConfig.BulbNoFallDamage.Value) {
            __instance.takingFallDamage = false; FallsIgnored++;
            return false;
        }
        // Returning false skips the game's damage method entirely during the grace window.
        if (Time.time < graceUntil) return false;
        // Rewrites the damage so one hit costs one bulb: 0 while the reserve lasts, otherwise
        // enough to drop to the next third.
        damageNumber = BulbRules.Hit(ref reserve, __instance.health, damageNumber);
        // The grace window starts only after a counted hit, so skipped hits never extend it.
        graceUntil = Time.time + CartConfig.BulbHitGrace.Value;
        BulbsLost++;
        return true;
    }

    internal static int Reserve => reserve;

    /// <summary>
    /// -1 means "no previous value", so no sound plays on the first visible frame.
    /// </summary>
    int previousLit = -1;
    void Update() {
        var nm = NetworkManager.Singleton;
        // While not networked the HUD is hidden but kept, and Register clears it later.
        if (!registered || nm == null || !nm.IsListening) {
            if (hud != null) hud.SetActive(false); return;
        }
        // Re-sends Sync every 3 unscaled seconds until the first State arrives, so a lost reply is
        // retried.
        if (!haveState && Time.unscaledTime >= nextSync) {
            nextSync = Time.unscaledTime + 3f; Send(Sync);
        }
        if (installed && hud == null) BuildHud();
        if (hud == null) return;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // The HUD shows only with the upgrade installed and the local player alive.
        bool visible = installed && local != null && !local.isPlayerDead && HUDManager.Instance != null;
        if (hud.activeSelf != visible) hud.SetActive(visible);
        if (!visible || icons == null) { previousLit = -1; return; }
        // Health thirds plus reserve bulbs, clamped to the number of icons built (3 + extra).
        int lit = Mathf.Clamp(BulbRules.Lit(local.health, reserve), 0, 3 + extra);
        if (previousLit >= 0 && lit != previousLit && hudAudio != null && lifeChangeSound != null)
            hudAudio.PlayOneShot(lifeChangeSound, 0.7f);
        previousLit = lit;
        // Lit icons are opaque, and the rest use alpha 0.16 in the same colour.
        for (int i = 0; i < icons.Length; i++)
            icons[i].color = new Color(hudColor.r, hudColor.g, hudColor.b,
                i < lit ? 1f : 0.16f);
        counter.text = "BULBS  " + lit + " / " + (3 + extra);
    }

    internal static float IconSpacing => IconStep;
    internal static RectTransform HudRect => instance != null && instance.hud != null ?
        (RectTransform)instance.hud.transform : null;

    /// <summary>
    /// Clearing icons and previousLit together keeps Update from writing to destroyed images.
    /// </summary>
    void ResetVisuals() {
        if (hud != null) Destroy(hud);
        hud = null; icons = null; hudAudio = null; previousLit = -1;
    }

    internal static Sprite OriginalBulbGlyph => instance != null ? instance.Glyph() : null;

    /// <summary>
    /// The result is cached, including the fallback, so the file is read at most once per
    /// successful load.
    /// </summary>
    Sprite Glyph() {
        if (glyph != null) return glyph;
        try {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RGHHealthBulb" };
            texture.filterMode = FilterMode.Bilinear;
            if (texture.LoadImage(File.ReadAllBytes(AssetPaths.Resolve("health_bulb_glyph.png")))) {
                // The project pixels use y as increasing downward. Unity UI and
                // sprite rects use y upward, so vertically flip the whole image.
                var pixels = texture.GetPixels32();
                int width = texture.width, height = texture.height;
                var flipped = new Color32[pixels.Length];
                // Copies whole rows in reverse order: with height 4, row 0 goes to row 3 and row 3
                // to row 0.
                for (int row = 0; row < height; row++)
                    Array.Copy(pixels, row * width, flipped, (height - 1 - row) * width, width);
                texture.SetPixels32(flipped); texture.Apply();
                return glyph = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
        } catch (Exception e) { Plugin.Log.LogWarning("Could not load original bulb HUD icon: " + e.Message); }
        // Used when the PNG cannot be decoded or loading throws.
        return glyph = CartIcon.CreateLightbulb();
    }

    /// <summary>
    /// Builds the HUD once for the current count. A count change needs ResetVisuals and a rebuild.
    /// </summary>
    void BuildHud() {
        var manager = HUDManager.Instance;
        if (manager == null || manager.HUDContainer == null) return;
        var sprite = Glyph(); if (sprite == null) return;
        // With extra 2 this builds 5 icons.
        int count = BulbRules.BaseBulbs + extra;
        // Width is fixed for the maximum 9 bulbs: 9*20+8 = 188, above the 120 minimum.
        float width = Mathf.Max(BulbRules.MaxBulbs * IconStep + 8, 120f);
        hud = new GameObject("BulbHealthHud", typeof(RectTransform));
        hud.transform.SetParent(manager.HUDContainer.transform, false);
        hudAudio = hud.AddComponent<AudioSource>();
        hudAudio.playOnAwake = false; hudAudio.spatialBlend = 0f;
        // The sound is loaded only once and kept across HUD rebuilds.
        if (lifeChangeSound == null) lifeChangeSound = CartAudio.TryLoadWav("bulb_life_change");
        var rect = (RectTransform)hud.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = new Vector2(-HudMarginX, HudBottomY); rect.sizeDelta = new Vector2(width, 64);
        hud.AddComponent<AdaptiveBulbHud>().Initialize();
        // Matches the game's weight counter colour, with a fixed orange used when it is missing.
        hudColor = manager.weightCounter != null ? manager.weightCounter.color : new Color(1f, 0.43f, 0f);

        // The count is drawn above the row of bulbs.
        var label = new GameObject("HealthLabel", typeof(RectTransform));
        label.transform.SetParent(hud.transform, false);
        var labelRect = (RectTransform)label.transform;
        labelRect.pivot = new Vector2(1f, 1f); labelRect.anchorMin = labelRect.anchorMax = new Vector2(1f, 1f);
        labelRect.anchoredPosition = Vector2.zero; labelRect.sizeDelta = new Vector2(width, IconStep);
        counter = label.AddComponent<TextMeshProUGUI>();
        if (manager.weightCounter != null) counter.font = manager.weightCounter.font;
        counter.fontSize = 14f; counter.color = hudColor; counter.raycastTarget = false;
        counter.alignment = TextAlignmentOptions.Right;

        icons = new Image[count];
        // Bulbs alternate up/down while keeping one horizontal row.
        for (int i = 0; i < icons.Length; i++) {
            var obj = new GameObject("Bulb" + i, typeof(RectTransform));
            obj.transform.SetParent(hud.transform, false);
            var r = (RectTransform)obj.transform;
            r.pivot = new Vector2(1, 0); r.anchorMin = r.anchorMax = new Vector2(1, 0);
            // Icons are laid out from the right edge: with 5 icons, index 4 sits at x 0 and index
            // 0 at x -80. Even indices are raised by 13.
            r.anchoredPosition = new Vector2(-(count - 1 - i) * IconStep, i % 2 == 0 ? ZigZag : 0f);
            r.sizeDelta = new Vector2(26, 29);
            // Keep the lower bulb on the bottom and render it above its
            // raised neighbour.
            if (i % 2 == 1) obj.transform.SetAsLastSibling();
            // The same sprite is shared by every icon.
            icons[i] = obj.AddComponent<Image>(); icons[i].sprite = sprite;
            icons[i].preserveAspect = true; icons[i].raycastTarget = false;
        }
    }
}

/// <summary>
/// Pure rules with no Unity state, used by BulbHealth on both host and client.
/// </summary>
internal static class BulbRules {
    internal const int WaitDays = 5, HitPointsPerBulb = 34, BaseBulbs = 3, MaxBulbs = 9, MaxExtra = 6;
    /// <summary>
    /// Example: found with 5 days passed is unlocked, and found with 4 days is not.
    /// </summary>
    internal static bool Unlocked(bool found, int days) => found && days >= WaitDays;
    /// <summary>
    /// Checks run in a fixed order, so a locked upgrade reports 2 even when the player lacks
    /// credits.
    /// </summary>
    internal static byte PurchaseCheck(bool unlocked, bool installed, int credits, int price) {
        if (!unlocked) return 2;
        if (installed) return 3;
        if (credits < price) return 4;
        return 0;
    }
    /// <summary>
    /// An invalid item is reported only after the lock and install checks pass.
    /// </summary>
    internal static byte FoundItemCheck(bool unlocked, bool installed, bool validUnusedItem) {
        if (!unlocked) return 2;
        if (installed) return 3;
        if (!validUnusedItem) return 5;
        return 0;
    }
    /// <summary>
    /// Stops at the wait count, and does not advance before a bulb is found.
    /// </summary>
    internal static int Advance(bool found, int days) => found && days < WaitDays ? days + 1 : days;
    // Flat damage absorption.
    internal static int Absorb(ref int reserve, int damage) {
        // Example: reserve 50 and damage 20 leave reserve 30 and return 0. Reserve 10 and damage
        // 25 leave reserve 0 and return 15.
        if (damage <= 0 || reserve <= 0) return damage;
        int spent = damage < reserve ? damage : reserve;
        reserve -= spent; return damage - spent;
    }

    // Every hit costs exactly one bulb, regardless of damage. Reserve bulbs
    // are spent first; after that each hit drops the bar to the next third.
    internal static int Hit(ref int reserve, int hp, int damage) {
        if (damage <= 0) return damage;
        // Any hit with reserve left removes 34 hit points, never going below 0, and deals no
        // damage. Reserve 40 becomes 6, and reserve 6 becomes 0.
        if (reserve > 0) { reserve = reserve > HitPointsPerBulb ? reserve - HitPointsPerBulb : 0; return 0; }
        // Without reserve, only the health thirds count: 67..100 gives 3, 34..66 gives 2, 1..33
        // gives 1.
        int lit = Lit(hp, 0);
        // At 33 hit points or less the damage is 50, so health ends at or below zero.
        if (lit <= 1) return hp <= 50 ? 50 : hp; // last bulb: the hit is fatal
        // Drops health to the top of the next lower third: 100 takes 100-66 = 34 and ends at 66,
        // and 66 takes 66-33 = 33 and ends at 33.
        return hp - (lit - 1) * 100 / BaseBulbs;
    }
    internal static int Lit(int hp, int shield) {
        // Base bulbs represent 33.333% of the vanilla bar each. The integer
        // ceiling formula is 0/34/67/100%, with no separate 50% phase.
        int bar = hp <= 0 ? 0 : (hp * 3 + 99) / 100;
        // Reserve bulbs round up, so even 1 hit point left shows a bulb: 35 gives 2 and 34 gives
        // 1.
        int extra = shield <= 0 ? 0 : (shield + HitPointsPerBulb - 1) / HitPointsPerBulb;
        return bar + extra;
    }
}
