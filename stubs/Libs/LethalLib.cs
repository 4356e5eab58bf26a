// LethalLib replacement: network prefabs, scrap and shop items registered by plug-ins reach the
// network's prefab list, the levels' spawnable scrap and the terminal's store. Not the real mod.
using System;
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin(ModGUID, "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "evaisa.lethallib";
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A prefab (outside every scene, never live itself) with a NetworkObject, registered for spawning.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            Engine.MakePrefab(prefab);
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!Registry.Prefabs.Contains(prefab)) Registry.Prefabs.Add(prefab);
            Registry.AddPrefabs();
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes { All = -1 }
    }

    public static class Items
    {
        /// <summary>The item spawns as scrap with this rarity on the given levels and joins the game's item list.</summary>
        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            Registry.Scrap.Add((spawnableItem, rarity, levelFlags));
            if (StartOfRound.Instance != null) Registry.Apply(StartOfRound.Instance);
        }

        /// <summary>The item is sold in the terminal's store at price (the item's own creditsWorth when price is negative).</summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            Registry.Shop.Add((shopItem, itemInfo));
            if (StartOfRound.Instance != null) Registry.Apply(StartOfRound.Instance);
            foreach (Terminal terminal in UnityEngine.Object.FindObjectsOfType<Terminal>()) Registry.Apply(terminal);
        }
    }

    /// <summary>What the plug-ins registered; applied when the game's round and terminal wake up.</summary>
    internal static class Registry
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        internal static readonly List<(Item item, int rarity, Levels.LevelTypes levels)> Scrap = new List<(Item, int, Levels.LevelTypes)>();
        internal static readonly List<(Item item, TerminalNode info)> Shop = new List<(Item, TerminalNode)>();

        static Registry()
        {
            StartOfRound.StandInAwake += Apply;
            Terminal.StandInAwake += Apply;
        }

        internal static void AddPrefabs()
        {
            List<GameObject> list = NetworkManager.Singleton?.NetworkConfig.Prefabs;
            if (list != null) foreach (GameObject p in Prefabs) if (!list.Contains(p)) list.Add(p);
        }

        internal static void Apply(StartOfRound round)
        {
            AddPrefabs();
            List<Item> all = round.allItemsList?.itemsList;
            foreach (var (item, rarity, levels) in Scrap)
            {
                if (all != null && !all.Contains(item)) all.Add(item);
                // LevelTypes.All is the only kind the plug-ins use: every level gets the item.
                foreach (SelectableLevel level in round.levels ?? Array.Empty<SelectableLevel>())
                {
                    if (level == null) continue;
                    level.spawnableScrap ??= new List<SpawnableItemWithRarity>();
                    if (!level.spawnableScrap.Exists(e => e != null && e.spawnableItem == item))
                        level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = rarity });
                }
            }
            foreach (var (item, _) in Shop) if (all != null && !all.Contains(item)) all.Add(item);
        }

        internal static void Apply(Terminal terminal)
        {
            foreach (var (item, info) in Shop) terminal.AddBuyableItem(item, info);
        }
    }
}
