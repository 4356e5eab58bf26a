/*
 * Builds, at load time, the jet reactor's network prefab and the Item that describes it. The
 * prefab gets a physics box sized from JetReactorItem's dimensions, a JetReactorItem component
 * linked to the Item, a scan node and a second audio source for the jet placed behind the body.
 * The Item is two-handed scrap whose value range and spawn rarity come from config. It is
 * registered through LethalLib on every level type and kept in ReactorItem.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LethalGoHome
{
    // The jet reactor prefab
    internal static class ReactorPrefab
    {
        /// <summary>
        /// Null until Create runs; afterwards it holds the reactor's Item definition.
        /// </summary>
        public static Item? ReactorItem;

        // Creates the reactor prefab and registers it as scrap
        public static void Create()
        {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeJetReactor");
            prefab.layer = 6;
            CartPrefab.TrySetTag(prefab, "PhysicsProp");
            var net = prefab.GetComponent<NetworkObject>();
            // The network object does not sync its parent automatically, and it stays in the world
            // when its owner leaves.
            net.AutoObjectParentSync = false;
            net.DontDestroyWithOwner = true;

            // The prefab-level 3D source is heard from 1 to 30 m, with linear falloff and no
            // doppler.
            var source = prefab.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 30f;
            source.dopplerLevel = 0f;

            var physics = prefab.AddComponent<BoxCollider>();
            physics.center = Vector3.zero;
            // The box fits the cylinder's diameter on x and y, and its full length plus 0.2 m on
            // z. Its centre is then moved to ModelZ along the length.
            physics.size = new Vector3(
                JetReactorItem.Radius * 2f,
                JetReactorItem.Radius * 2f,
                JetReactorItem.HalfLength * 2f + 0.2f);
            physics.center = new Vector3(0f, 0f, JetReactorItem.ModelZ);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "LethalGoHomeJetReactorItem";
            item.itemName = "Jet reactor";
            item.itemId = 47191;
            item.isScrap = true;
            // The value range is copied from config once here, so later config changes do not
            // affect this Item.
            item.minValue = CartConfig.ReactorMinValue.Value;
            item.maxValue = CartConfig.ReactorMaxValue.Value;
            item.weight = 1.6f;
            item.twoHanded = true;
            item.twoHandedAnimation = true;
            item.grabAnim = "HoldLung";
            item.requiresBattery = false;
            item.automaticallySetUsingPower = false;
            item.itemSpawnsOnGround = true;
            item.isConductiveMetal = true;
            item.saveItemVariable = true;
            item.syncGrabFunction = true;
            item.syncUseFunction = false;
            item.syncDiscardFunction = true;
            item.syncInteractLRFunction = false;
            item.canBeInspected = false;
            item.allowDroppingAheadOfPlayer = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = new Vector3(0f, 90f, 0f);
            item.positionOffset = new Vector3(0f, 0.15f, -0.3f);
            item.verticalOffset = JetReactorItem.Radius;
            item.floorYOffset = 0;
            item.highestSalePercentage = 80;
            // The tooltip tells the player how to attach the reactor to a cart.
            item.toolTips = new[] { "Bolt onto a cart: look at it + [G]" };
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.clinkAudios = Array.Empty<AudioClip>();
            item.spawnPositionTypes = new List<ItemGroup>();
            item.itemIcon = CartIcon.CreateReactor();
            item.spawnPrefab = prefab;
            ReactorItem = item;

            var jet = prefab.AddComponent<JetReactorItem>();
            // Links the component to the Item defined above, so the game can read the item's
            // settings from the spawned object.
            jet.itemProperties = item;
            jet.grabbable = true;
            jet.grabbableToEnemies = true;
            jet.insertedBattery = new Battery(false, 1f);

            // A child on its own layer holds a trigger box sized 0.9 × Scale and the scan node,
            // which shows the item name and starts with a $0 value text.
            var scanRoot = new GameObject("ScanNode");
            scanRoot.transform.SetParent(prefab.transform, false);
            scanRoot.layer = 22;
            var trigger = scanRoot.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = Vector3.one * (0.9f * JetReactorItem.Scale);
            var node = scanRoot.AddComponent<ScanNodeProperties>();
            node.headerText = item.itemName;
            node.subText = "Value: $0";
            node.nodeType = 2;
            node.minRange = 1;
            node.maxRange = 13;
            node.requiresLineOfSight = true;
            node.creatureScanID = -1;

            // A separate source 1 m behind the pivot, heard from 2 to 45 m, is stored in jetAudio.
            // This keeps the jet sound apart from the prefab's main source.
            var jetAudioRoot = new GameObject("JetAudio");
            jetAudioRoot.transform.SetParent(prefab.transform, false);
            jetAudioRoot.transform.localPosition = new Vector3(0f, 0f, -1f);
            jet.jetAudio = jetAudioRoot.AddComponent<AudioSource>();
            var jetAudio = jet.jetAudio;
            jetAudio.playOnAwake = false;
            jetAudio.spatialBlend = 1f;
            jetAudio.rolloffMode = AudioRolloffMode.Linear;
            jetAudio.minDistance = 2f;
            jetAudio.maxDistance = 45f;
            jetAudio.dopplerLevel = 0f;

            // Registers the Item as scrap on all level types, with a rarity read from config at
            // this point.
            Items.RegisterScrap(item, CartConfig.ReactorRarity.Value, Levels.LevelTypes.All);
        }
    }
}
