/*
 * Builds the gas tank network prefab and its Item definition in code, then registers it with
 * LethalLib as scrap on every level type at the configured rarity. The prefab carries a spatial
 * audio source, a box collider, a GasTankItem pointing at the Item, and a scan node child. GasItem
 * keeps the Item available to other code.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

internal static class GasTankPrefab
{
    internal static Item GasItem;

    public static void Create()
    {
        var go = NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeGasTank");
        go.layer = 6;
        CartPrefab.TrySetTag(go, "PhysicsProp");
        var noa = go.GetComponent<NetworkObject>();
        // Parent syncing is turned off, and DontDestroyWithOwner keeps the tank alive when its
        // owner disconnects.
        noa.AutoObjectParentSync = false;
        noa.DontDestroyWithOwner = true;
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1;
        // Linear rolloff fades sound from full volume at 1 unit to silence at 20 units, and
        // Doppler shift is disabled.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1;
        source.maxDistance = 20;
        source.dopplerLevel = 0;
        var collider = go.AddComponent<BoxCollider>();
        collider.center = Vector3.zero;
        collider.size = new Vector3(.34f, .57f, .32f);

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "LethalGoHomeGasTankItem"; item.itemName = "Gas tank"; item.itemId = 47198;
        item.isScrap = true; item.minValue = 14; item.maxValue = 36; item.weight = 1.08f;
        item.twoHanded = false; item.twoHandedAnimation = false; item.grabAnim = "HoldItem"; item.itemSpawnsOnGround = true;
        item.requiresBattery = false; item.automaticallySetUsingPower = false; item.syncUseFunction = false; item.syncGrabFunction = true; item.syncDiscardFunction = true;
        item.canBeGrabbedBeforeGameStart = true; item.allowDroppingAheadOfPlayer = true; item.verticalOffset = .28f; item.floorYOffset = 0;
        item.highestSalePercentage = 80;
        item.restingRotation = Vector3.zero; item.rotationOffset = Vector3.zero; item.positionOffset = Vector3.zero;
        item.meshVariants = new Mesh[0]; item.materialVariants = new Material[0]; item.clinkAudios = new AudioClip[0];
        // The icon is generated in code. This static tooltip names LMB, while
        // SetControlTipsForItem builds its label from ControlLabels.Activate at runtime.
        item.spawnPositionTypes = new List<ItemGroup>(); item.toolTips = new[] { "Fuel the turbine : [LMB]" }; item.itemIcon = CartIcon.CreateGasTank();
        item.spawnPrefab = go;
        // The component is added after the Item exists so itemProperties can be set right away.
        var gas = go.AddComponent<GasTankItem>();
        gas.itemProperties = item; gas.grabbable = true; gas.grabbableToEnemies = true;
        var scan = new GameObject("ScanNode"); scan.transform.SetParent(go.transform, false); scan.layer = 22;
        // A half-unit trigger box gives the scan node its hit area; it can be scanned from 1 to 13
        // units away with line of sight.
        var scanCollider = scan.AddComponent<BoxCollider>(); scanCollider.isTrigger = true; scanCollider.size = Vector3.one * .5f;
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = "Gas tank"; node.subText = "Value: $0"; node.nodeType = 2; node.minRange = 1; node.maxRange = 13;
        node.requiresLineOfSight = true; node.creatureScanID = -1;
        GasItem = item;
        // Registration comes last, after GasItem is set and the prefab is fully assembled.
        Items.RegisterScrap(item, CartConfig.GasTankRarity.Value, Levels.LevelTypes.All);
    }
}
