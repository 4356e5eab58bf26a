/*
 * Builds a grabbable scrap item and registers it, but only when the lightbulb asset file is found
 * on disk. Create assembles a network prefab with a positional audio source, a physics box, an
 * Item definition, a LightbulbItem behaviour and a child scan node. It then stores the Item in
 * BulbItem and hands it to LethalLib's scrap registry with the configured rarity for all level
 * types.
 */
using System.IO;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

internal static class LightbulbPrefab {
    internal static Item BulbItem;

    public static void Create() {
        // Without the asset file, BulbItem stays null and no scrap is registered.
        if (!File.Exists(AssetPaths.Resolve("lightbulb.obj"))) {
            Plugin.Log.LogWarning("Lightbulb assets not found; skipping scrap registration.");
            return;
        }
        // LethalLib creates the prefab with a NetworkObject already attached, which the
        // GetComponent call below relies on.
        var prefab = NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeLightbulb");
        prefab.layer = 6;
        CartPrefab.TrySetTag(prefab, "PhysicsProp");
        var netObj = prefab.GetComponent<NetworkObject>();
        // Parent sync is off, and the object is not destroyed when its owner disconnects.
        netObj.AutoObjectParentSync = false;
        netObj.DontDestroyWithOwner = true;

        var sfx = prefab.AddComponent<AudioSource>();
        sfx.playOnAwake = false;
        // Fully 3D sound that fades linearly between 1 and 20 metres, with no pitch shift from
        // motion.
        sfx.spatialBlend = 1f;
        sfx.rolloffMode = AudioRolloffMode.Linear;
        sfx.minDistance = 1f;
        sfx.maxDistance = 20f;
        sfx.dopplerLevel = 0f;

        var col = prefab.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, -0.05f, 0f);
        col.size = new Vector3(0.38f, 0.48f, 0.38f);

        var props = ScriptableObject.CreateInstance<Item>();
        props.name = "LethalGoHomeLightbulbItem";
        props.itemName = "Lightbulb";
        props.itemId = 47192;
        props.isScrap = true;
        props.saveItemVariable = true;
        props.minValue = 30;
        props.maxValue = 70;
        props.weight = 1.03f;
        props.twoHanded = false;
        props.twoHandedAnimation = false;
        props.grabAnim = "HoldItem";
        props.itemSpawnsOnGround = true;
        props.requiresBattery = false;
        props.automaticallySetUsingPower = false;
        props.syncUseFunction = false;
        props.syncGrabFunction = true;
        props.syncDiscardFunction = true;
        props.canBeGrabbedBeforeGameStart = true;
        props.allowDroppingAheadOfPlayer = true;
        props.verticalOffset = 0.26f;
        props.floorYOffset = 0;
        props.highestSalePercentage = 80;
        props.restingRotation = Vector3.zero;
        props.rotationOffset = Vector3.zero;
        props.positionOffset = Vector3.zero;
        // Empty arrays and lists are assigned so these fields are never null.
        props.meshVariants = System.Array.Empty<Mesh>();
        props.materialVariants = System.Array.Empty<Material>();
        props.clinkAudios = System.Array.Empty<AudioClip>();
        props.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();
        props.toolTips = new[] { "Use for health: [LMB] after upgrade" };
        props.itemIcon = CartIcon.CreateLightbulb();
        props.spawnPrefab = prefab;

        // The behaviour and the Item point at each other: props.spawnPrefab is this prefab and
        // item.itemProperties is props.
        var item = prefab.AddComponent<LightbulbItem>();
        item.itemProperties = props;
        item.grabbable = true;
        item.grabbableToEnemies = true;

        // A child trigger box carries the scan node; SetParent with false keeps its local position
        // at the prefab's origin.
        var scanRoot = new GameObject("ScanNode");
        scanRoot.transform.SetParent(prefab.transform, false);
        scanRoot.layer = 22;
        var scanCol = scanRoot.AddComponent<BoxCollider>();
        scanCol.isTrigger = true;
        scanCol.size = Vector3.one * 0.5f;
        var scan = scanRoot.AddComponent<ScanNodeProperties>();
        scan.headerText = "Lightbulb";
        scan.subText = "Value: $0";
        scan.nodeType = 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;

        // BulbItem is set before registration, and the rarity is read from config only once, at
        // this call.
        BulbItem = props;
        LethalLib.Modules.Items.RegisterScrap(props, CartConfig.LightbulbRarity.Value, Levels.LevelTypes.All);
    }
}
