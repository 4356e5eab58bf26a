/*
 * Loads the mod once at startup. Awake sets the shared static handles and binds the config, then,
 * in order, creates the helper components, builds the item prefabs the config enables and loads
 * sounds, applying every Harmony patch in the assembly last.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Entry point. Binds the config, creates the mod's helper components and item prefabs,
/// registers the optional mod-settings page, loads custom sounds and applies the Harmony patches.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(LethalLib.Plugin.ModGUID)]
[BepInDependency("com.willis.lc.lethalsettings", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lethalgohome.shoppingcart";
    public const string Name = "GONEHome";
    public const string Version = "1.21.43";

    internal static Plugin Instance;
    internal static ManualLogSource Log;
    /// <summary>Folder the plugin DLL (and assets/sounds) live in.</summary>
    internal static string PluginDir;

    private void Awake()
    {
        // Set before anything else: PerfProbe.Install, for one, reads Plugin.Instance and logs
        // through Plugin.Log.
        Instance = this;
        Log = Logger;
        PluginDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        AssetPaths.RestoreFlatSuit();
        // Bound before any CartConfig value below is read.
        CartConfig.Bind(Config);
        if (CartConfig.PerfProbe.Value) PerfProbe.StartTicker(this);
        // The settings page is registered only when that soft dependency is actually loaded.
        if (Chainloader.PluginInfos.ContainsKey("com.willis.lc.lethalsettings")) ModSettingsPage.Register();
        SketchOutline.Init();
        BulbHealth.Create(this);
        BulbFailure.Create(this);
        CartLift.Create(this);
        CartMagnet.Create(this);
        LadderPads.Create(this);
        WaterSkim.Create(this);
        DebugMode.Create(this);
        CruiserSafeguards.Create(this);

        CartPrefab.Create();
        CollectorPrefab.Create();
        // A rarity of 0 or less skips building that item's prefab entirely.
        if (CartConfig.LightbulbRarity.Value > 0) LightbulbPrefab.Create();
        if (CartConfig.LightbulbUpgradeRarity.Value > 0) HealthUpgradePrefab.Create();
        if (CartConfig.RadioRarity.Value > 0) RadioPrefab.Create();
        if (CartConfig.BrassRarity.Value > 0) BrassPrefab.CreateAll();
        // The juice pouch is built through BrassPrefab with its own config rarity.
        if (CartConfig.JuicePouchRarity.Value > 0)
            BrassPrefab.Create("juice_pouch", "Juice pouch", 47199, CartConfig.JuicePouchRarity.Value);
        if (CartConfig.ReactorRarity.Value > 0) ReactorPrefab.Create();
        if (CartConfig.GasTankRarity.Value > 0) GasTankPrefab.Create();
        CartAudio.LoadCustomClips(this);

        // Patches go on last, after the helper components and prefabs exist; PerfProbe uses a
        // separate Harmony id.
        new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
        Log.LogInfo($"{Name} {Version} loaded: shopping cart is in the store for {CartConfig.Price.Value} credits.");
    }
}
