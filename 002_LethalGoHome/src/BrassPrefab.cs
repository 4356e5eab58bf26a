/*
 * Builds network-spawnable scrap items at runtime and registers them with LethalLib for every
 * level type. Each prefab gets a 3D audio source, a box collider, an Item definition, a trigger
 * scan node and a BrassItem that carries the model name. Create skips an item whose .obj file
 * cannot be resolved, so missing assets leave that item unregistered without throwing. A rarity
 * below zero falls back to the configured brass rarity.
 */
using System.Collections.Generic;
using System.IO;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome
{
    public sealed class BrassItem : GrabbableObject
    {
        /// <summary>
        /// Set by Create to the same name used to find the .obj file.
        /// </summary>
        public string ModelName;
        public override void Start()
        {
            // Runs before base.Start so the visuals for ModelName are applied before the game's
            // own item start-up.
            GameVisuals.TryBrass(this, ModelName);
            base.Start();
        }
    }

    internal static class BrassPrefab
    {
        public static void CreateAll()
        {
            Create("brass_small", "Small fanfare horn", 47193);
            Create("brass_tuba", "Fanfare tuba horn", 47194);
            Create("brass_curled", "Curled fanfare horn", 47195);
            Create("wind_straight", "Fanfare wind instrument", 47196);
        }

        // Each item is given its own explicit id so several custom scrap items can
        // be registered side by side.
        internal static void Create(string modelName, string title, int id, int rarity = -1)
        {
            // Resolve returns the nested path even when neither location exists, so the existence
            // check below is still needed.
            string path = AssetPaths.Resolve(modelName + ".obj");
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Brass assets not found; skipping scrap registration."); return; }
            // The network prefab name is built from the model name, so each model yields a
            // distinct prefab.
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("LethalGoHome" + modelName);
            prefab.layer = 6;
            CartPrefab.TrySetTag(prefab, "PhysicsProp");
            NetworkObject net = prefab.GetComponent<NetworkObject>();
            // With AutoObjectParentSync off, Netcode does not replicate parent changes;
            // DontDestroyWithOwner keeps the item when its owning client leaves.
            net.AutoObjectParentSync = false;
            net.DontDestroyWithOwner = true;
            AudioSource source = prefab.AddComponent<AudioSource>();
            // Fully 3D sound that fades linearly to silence at 20 units, with no Doppler shift.
            source.playOnAwake = false; source.spatialBlend = 1f; source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f; source.maxDistance = 20f; source.dopplerLevel = 0f;

            // A tight, centred collider lets the game handle carry position and
            // floor/table offsets.
            bool juice = modelName == "juice_pouch";
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.center = Vector3.zero;
            collider.size = juice ? new Vector3(0.25f, 0.36f, 0.20f) : Vector3.one * 0.65f;

            Item props = ScriptableObject.CreateInstance<Item>();
            props.name = "LethalGoHome" + modelName + "Item";
            props.itemName = title; props.itemId = id; props.isScrap = true;
            // Sale value is drawn from the 45 to 115 range.
            props.minValue = 45; props.maxValue = 115; props.weight = 1.15f; props.twoHanded = false;
            props.twoHandedAnimation = false;
            props.grabAnim = "HoldItem";
            props.itemSpawnsOnGround = true;
            props.syncGrabFunction = true; props.syncDiscardFunction = true;
            props.canBeGrabbedBeforeGameStart = true;
            props.allowDroppingAheadOfPlayer = true;
            props.verticalOffset = juice ? 0.18f : 0.33f;
            props.floorYOffset = 0;
            props.highestSalePercentage = 80;
            props.restingRotation = Vector3.zero;
            props.rotationOffset = Vector3.zero;
            props.positionOffset = Vector3.zero;
            // Empty arrays and lists rather than nulls for the optional Item collections.
            props.meshVariants = new Mesh[0]; props.materialVariants = new Material[0];
            props.clinkAudios = new AudioClip[0];
            props.spawnPositionTypes = new List<ItemGroup>();
            props.toolTips = new string[0];
            // Inline icon only — see CartIcon: the game reads itemIcon during asset
            // loading, before any file-loaded texture could be ready.
            props.itemIcon = juice ? CartIcon.CreateJuicePouch() : CartIcon.CreateBrass();
            props.spawnPrefab = prefab;

            BrassItem item = prefab.AddComponent<BrassItem>();
            item.ModelName = modelName;
            item.itemProperties = props;
            item.grabbable = true; item.grabbableToEnemies = true;

            // Attach a scan node so the item shows up when scanned.
            GameObject scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.layer = 22;
            BoxCollider nodeCollider = scanNode.AddComponent<BoxCollider>();
            nodeCollider.isTrigger = true;
            nodeCollider.size = Vector3.one * 0.5f;
            ScanNodeProperties nodeProps = scanNode.AddComponent<ScanNodeProperties>();
            nodeProps.headerText = title;
            // Placeholder subtext on the scan node.
            nodeProps.subText = "Value: $0";
            nodeProps.nodeType = 2;
            nodeProps.minRange = 1; nodeProps.maxRange = 13;
            nodeProps.requiresLineOfSight = true;
            nodeProps.creatureScanID = -1;

            // The default rarity of -1 means the value from CartConfig.BrassRarity is used; any
            // value of 0 or above overrides it.
            Items.RegisterScrap(props, rarity >= 0 ? rarity : CartConfig.BrassRarity.Value, Levels.LevelTypes.All);
        }
    }
}
