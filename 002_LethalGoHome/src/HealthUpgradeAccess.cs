/*
 * Controls where the lightbulb health upgrade can be found and bought, and defines the upgrade as
 * a scrap item. While the server side of `BulbHealth` is unavailable, a prefix swaps the current
 * level's scrap list for a copy without the upgrade item and keeps the original in Harmony's
 * `__state`. The finalizer puts it back once `SpawnScrapInLevel` finishes, whether or not it
 * threw. Two terminal patches add a store line and catch the "bulb upgrade" commands.
 * `HealthUpgradePrefab.Create` builds the network prefab, item data and scan node, registers the
 * scrap, and sets `UpgradeItem`, which the spawn filter compares against.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace LethalGoHome
{
    [HarmonyPatch]
    internal static class HealthUpgradeAccess
    {
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        static void FilterLockedScrap(RoundManager __instance, out List<SpawnableItemWithRarity> __state)
        {
            // A null `__state` tells the finalizer there is nothing to restore.
            __state = null;
            SelectableLevel level = __instance.currentLevel;
            // No filtering when the server side is available, the upgrade was never created, or
            // the level or its scrap list is missing.
            if (BulbHealth.IsServerAvailable || HealthUpgradePrefab.UpgradeItem == null || level == null || level.spawnableScrap == null) { return; }

            __state = level.spawnableScrap;
            // `FindAll` builds a new list, leaving the stored original intact. Null entries are
            // dropped along with the upgrade: [A, upgrade, null, B] becomes [A, B].
            level.spawnableScrap = __state.FindAll((SpawnableItemWithRarity entry) => entry != null && entry.spawnableItem != HealthUpgradePrefab.UpgradeItem);
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyFinalizer]
        static Exception RestoreScrap(Exception __exception, RoundManager __instance, List<SpawnableItemWithRarity> __state)
        {
            // Runs as a finalizer, so the list is restored even when spawning throws.
            if (__state != null && __instance.currentLevel != null)
            {
                __instance.currentLevel.spawnableScrap = __state;
            }
            // Returning the caught exception passes it on unchanged, so errors from the original
            // method still surface.
            return __exception;
        }

        [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
        [HarmonyPostfix]
        static void AddToStore(TerminalNode node, ref string __result)
        {
            // Only pages whose node text contains the "[buyableItemsList]" placeholder get the
            // line, and only while the upgrade is available and not yet installed.
            if (!BulbHealth.IsAvailable || BulbHealth.IsInstalled || node == null || node.displayText == null || !node.displayText.Contains("[buyableItemsList]")) { return; }
            __result += "\n* LIGHTBULB HEALTH  //  Price: $" + BulbHealth.Price + "\n  Type BULB UPGRADE for details.\n";
        }

        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPrefix]
        static bool ParseCommand(Terminal __instance, ref TerminalNode __result)
        {
            // Returning true hands the input to the game's own parser.
            if (!BulbHealth.IsAvailable || __instance.screenText == null) { return true; }

            // The command is whatever has been typed since the last word that produced a result.
            string screen = __instance.screenText.text ?? "";
            // `textAdded` is clamped to the screen length so `Substring` cannot go out of range.
            int added = Mathf.Clamp(__instance.textAdded, 0, screen.Length);
            // The typed tail is lowercased, split on spaces, tabs and line breaks, and rejoined
            // with single spaces: "  Bulb\tUPGRADE " becomes "bulb upgrade".
            string entered = string.Join(" ", screen.Substring(screen.Length - added).ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            if (entered != "bulb upgrade" && entered != "buy bulb upgrade") { return true; }

            // A new node is created on each matching command; `clearPreviousText` makes it replace
            // the screen contents.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.clearPreviousText = true;

            if (BulbHealth.IsInstalled)
            {
                node.displayText = "\nLIGHTBULB HEALTH\n\nYou already have this upgrade. Use collected lightbulbs to expand your health.\n\n";
            }
            else if (entered == "bulb upgrade")
            {
                node.displayText = "\nLIGHTBULB HEALTH\n\nInstall for one player: $" + BulbHealth.Price + ".\nType BUY BULB UPGRADE to purchase.\n\nA rare upgrade item can also be found on moons.\n\n";
            }
            else
            {
                // Only sends the request. The text shown does not depend on whether the purchase
                // succeeds.
                BulbHealth.BuyUpgrade();
                node.displayText = "\nLIGHTBULB HEALTH\n\nPurchase requested. The host will confirm the result.\n\n";
            }

            __result = node;
            // Returning false skips the original parser, so the node set above is what the
            // terminal shows.
            return false;
        }
    }

    /// <summary>
    /// The scrap item form of the upgrade. Activating it while held asks `BulbHealth` to apply it.
    /// </summary>
    public sealed class HealthUpgradeItem : GrabbableObject
    {
        /// <summary>
        /// Saved as 1 or 0. On load, any value other than 1 reads as false.
        /// </summary>
        internal bool healthUsed;

        public override void SetControlTipsForItem()
        {
            ControlLabels.ItemTips(new[] { "Install upgrade : " + ControlLabels.Activate }, itemProperties);
        }

        public override int GetItemDataToSave() => healthUsed ? 1 : 0;

        public override void LoadItemSaveData(int data) => healthUsed = data == 1;

        public override void Start()
        {
            GameVisuals.TryLightbulb(this);
            CartVisuals.EnsureAssets();

            // The base disc is added before `base.Start()` so the item starts up with it already
            // attached as a child.
            GameObject baseObject = new GameObject("UpgradeBase");
            baseObject.transform.SetParent(transform, false);
            baseObject.transform.localPosition = new Vector3(0f, -0.23f, 0f);
            baseObject.transform.localScale = new Vector3(0.35f, 0.045f, 0.35f);
            baseObject.AddComponent<MeshFilter>().sharedMesh = CartVisuals.cylinder;
            baseObject.AddComponent<MeshRenderer>().sharedMaterial = CartVisuals.metal;

            base.Start();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Acts on the press only, and only on the client that owns the holding player, so one
            // activation sends one request.
            if (!buttonDown || playerHeldBy == null || !playerHeldBy.IsOwner) { return; }

            BulbHealth.SendFoundUpgrade(this);
        }
    }

    internal static class HealthUpgradePrefab
    {
        internal static Item UpgradeItem;

        public static void Create()
        {
            // Without the model file nothing is created and `UpgradeItem` stays null, which also
            // turns off the spawn filter.
            if (!System.IO.File.Exists(AssetPaths.Resolve("lightbulb.obj"))) { Plugin.Log.LogWarning("Lightbulb assets not found; skipping scrap registration."); return; }

            GameObject upgrade = NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeHealthUpgrade");
            upgrade.layer = 6;
            CartPrefab.TrySetTag(upgrade, "PhysicsProp");
            var upgradeNetObj = upgrade.GetComponent<Unity.Netcode.NetworkObject>();
            // Netcode does not sync parent changes of this object automatically.
            // `DontDestroyWithOwner` keeps it spawned when the owning client leaves.
            upgradeNetObj.AutoObjectParentSync = false;
            upgradeNetObj.DontDestroyWithOwner = true;

            var audioSource = upgrade.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 20f;
            audioSource.dopplerLevel = 0f;

            BoxCollider collider = upgrade.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, -0.05f, 0f);
            collider.size = new Vector3(0.38f, 0.48f, 0.38f);

            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "LethalGoHomeHealthUpgradeItem";
            item.itemName = "Lightbulb health upgrade";
            item.itemId = 47197;
            item.isScrap = true;
            item.saveItemVariable = true;
            // Scrap value is rolled in the range 70 to 120.
            item.minValue = 70;
            item.maxValue = 120;
            item.weight = 1.05f;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.grabAnim = "HoldItem";
            item.itemSpawnsOnGround = true;
            item.requiresBattery = false;
            item.automaticallySetUsingPower = false;
            item.syncUseFunction = false;
            item.syncGrabFunction = true;
            item.syncDiscardFunction = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.allowDroppingAheadOfPlayer = true;
            item.verticalOffset = 0.26f;
            item.floorYOffset = 0;
            item.highestSalePercentage = 80;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            item.positionOffset = Vector3.zero;
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.clinkAudios = Array.Empty<AudioClip>();
            item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
            item.toolTips = new[] { "Install upgrade: [LMB]" };
            item.itemIcon = CartIcon.CreateLightbulb();
            // The item data points back at this prefab, which the game instantiates whenever the
            // scrap spawns.
            item.spawnPrefab = upgrade;

            HealthUpgradeItem upgradeItem = upgrade.AddComponent<HealthUpgradeItem>();
            upgradeItem.itemProperties = item;
            upgradeItem.grabbable = true;
            upgradeItem.grabbableToEnemies = true;

            GameObject scan = new GameObject("ScanNode");
            scan.transform.SetParent(upgrade.transform, false);
            scan.layer = 22;
            BoxCollider scanCollider = scan.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = Vector3.one * 0.5f;
            ScanNodeProperties scanNode = scan.AddComponent<ScanNodeProperties>();
            scanNode.headerText = "Lightbulb health upgrade";
            scanNode.subText = "Value: $0";
            scanNode.nodeType = 2;
            scanNode.minRange = 1;
            scanNode.maxRange = 13;
            scanNode.requiresLineOfSight = true;
            scanNode.creatureScanID = -1;

            // Set before registration so the spawn filter and store checks can recognise this
            // exact item.
            UpgradeItem = item;
            // Registered on every level type, with its rarity taken from the config value.
            Items.RegisterScrap(item, CartConfig.LightbulbUpgradeRarity.Value, Levels.LevelTypes.All);
        }
    }
}
