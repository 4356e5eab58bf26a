/*
 * Adds a settings page to the LethalSettings mod purely through reflection, without naming any of
 * its types at compile time. Register finds the plugin's assembly by its GUID and looks up the
 * menu and component types. It then calls RegisterMod twice with freshly built configs, one for
 * the main menu and one for the in-game menu. Each row binds a BepInEx ConfigEntry: the component
 * shows the entry's value, and a small generic adapter object supplies the OnInitialize and
 * OnValueChanged delegates that read from and write back to the entry. Any failure is logged as a
 * warning and leaves registered false, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace LethalGoHome;

internal static class ModSettingsPage
{
    /// <summary>
    /// Set only after both RegisterMod calls succeed, so the page is not added twice.
    /// </summary>
    private static bool registered;
    /// <summary>
    /// Reflected component types used by the Label, Toggle and slider factories; they must be
    /// filled before build is first invoked.
    /// </summary>
    private static Type toggleType;
    private static Type sliderType;
    private static Type labelType;
    private static Type menuComponentType;

    internal static void Register()
    {
        if (registered) return;
        try
        {
            var assembly = Chainloader.PluginInfos["com.willis.lc.lethalsettings"].Instance.GetType().Assembly;
            var menu = assembly.GetType("LethalSettings.UI.ModMenu", true);
            var config = assembly.GetType("LethalSettings.UI.ModMenu+ModSettingsConfig", true);
            // Only the closure is created here; the component type fields it depends on are
            // assigned after this lambda but before build actually runs.
            Func<object> build = () =>
            {
                var items = new List<object>();
                items.Add(Label("Lethal Go Home", 28));
                items.Add(Label("Host controls shared settings. Some prices, spawn weights and visual sizes require restart.", 17));
                items.Add(SliderInt("Cart store price", CartConfig.Price, 0, 1000));
                items.Add(SliderInt("Maximum cart items", CartConfig.MaxItems, 1, 15));
                items.Add(Slider("Cart turn rate (higher = snappier)", CartConfig.TurnSpeed, 1f, 30f));
                items.Add(Slider("Cart max turn speed (deg/s, 0 = none)", CartConfig.MaxTurnDegrees, 0f, 720f));
                items.Add(Toggle("Reverse with S / back (slow)", CartConfig.AllowReverse));
                items.Add(Toggle("View turns with the cart while pushing", CartConfig.LimitViewTurn));
                items.Add(SliderInt("CART STEERING upgrade price", CartConfig.SteeringUpgradePrice, 0, 1000));
                items.Add(SliderInt("CART DRIFT upgrade price", CartConfig.DriftUpgradePrice, 0, 1000));
                items.Add(Slider("Boost speed (m/s)", CartConfig.BoostSpeed, 1f, 20f));
                items.Add(Slider("One-tank boost (share of full)", CartConfig.Tier1BoostSpeed, 0f, 1f));
                items.Add(Slider("Two-tank boost (share of full)", CartConfig.Tier2BoostSpeed, 0f, 1f));
                items.Add(Slider("Full boost ram: enemy hit points", CartConfig.RamEnemyDamage, 0f, 5f));
                items.Add(SliderInt("Full boost ram: player health", CartConfig.RamForce, 0, 100));
                items.Add(Toggle("Ladder bounce pads for carts", CartConfig.LadderJumpPads));
                items.Add(Slider("Turbine step height (m)", CartConfig.TurbineStepHeight, 0.2f, 1f));
                items.Add(Slider("Ladder launch height (m)", CartConfig.LadderPadExtraHeight, 0.2f, 3f));
                items.Add(Toggle("Automatic cart scoop", CartConfig.AutoScoop));
                items.Add(Toggle("Scoop equipment", CartConfig.ScoopEquipment));
                items.Add(Toggle("Spill items when hurt", CartConfig.SpillOnDamage));
                items.Add(Toggle("Spill items on crashes", CartConfig.SpillOnCrash));
                items.Add(Slider("Turbine cruise bonus (m/s)", CartConfig.TurbineCruiseBonus, 0f, 6f));
                items.Add(Slider("Gas tank burn time (s)", CartConfig.GasBurnTime, 0.5f, 10f));
                items.Add(Toggle("Turbine can hurt other players", CartConfig.ReactorKillsPlayers));
                items.Add(Toggle("Original turbine animation", CartConfig.OriginalJetAnimation));
                items.Add(Toggle("Loose-item sketch circles", CartConfig.SketchOutlines));
                items.Add(Toggle("Animate sketch circles", CartConfig.OutlineWobble));
                items.Add(Slider("Circle width", CartConfig.OutlineWidth, 0.002f, 0.05f));
                items.Add(Toggle("Collector Rabbids", CartConfig.CollectorEnabled));
                items.Add(Slider("Collector volume", CartConfig.CollectorVolume, 0f, 1f));
                items.Add(Slider("Collector spawn chance", CartConfig.CollectorSpawnChance, 0f, 1f));
                items.Add(Slider("Collector indoor preference", CartConfig.CollectorIndoorChance, 0f, 1f));
                items.Add(Slider("Ship magnet range (m)", CartConfig.MagnetRange, 1f, 20f));
                items.Add(SliderInt("Ship magnet price", CartConfig.MagnetPrice, 0, 1000));
                items.Add(SliderInt("Old radio spawn weight", CartConfig.RadioRarity, 0, 100));
                items.Add(SliderInt("Lightbulb spawn weight", CartConfig.LightbulbRarity, 0, 100));
                items.Add(Slider("Lightbulb hit grace (s)", CartConfig.BulbHitGrace, 0f, 5f));
                items.Add(Toggle("Bulb upgrade prevents fall damage", CartConfig.BulbNoFallDamage));
                items.Add(Slider("Enemy item-drop chance", CartConfig.EnemyDropChance, 0f, 1f));
                items.Add(SliderInt("Turbine spawn weight", CartConfig.ReactorRarity, 0, 100));
                // The array is created with the reflected MenuComponent element type rather than
                // as object[], so each slot is filled with SetValue, and each component must be
                // assignable to that type.
                var array = Array.CreateInstance(menuComponentType, items.Count);
                for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                var settings = Activator.CreateInstance(config);
                Set(settings, "Name", "Lethal Go Home");
                Set(settings, "Id", "lethalgohome.shoppingcart");
                Set(settings, "Version", "1.21.43");
                Set(settings, "Description", "Cart, Collector, radio and visual settings.");
                Set(settings, "MenuComponents", array);
                return settings;
            };
            menuComponentType = assembly.GetType("LethalSettings.UI.Components.MenuComponent", true);
            toggleType = assembly.GetType("LethalSettings.UI.Components.ToggleComponent", true);
            sliderType = assembly.GetType("LethalSettings.UI.Components.SliderComponent", true);
            labelType = assembly.GetType("LethalSettings.UI.Components.LabelComponent", true);
            // The overload is picked by exact parameter types: the reflected config type followed
            // by two bools.
            var register = menu.GetMethod("RegisterMod", new[] { config, typeof(bool), typeof(bool) });
            // build runs once per call, so each menu gets its own settings object and component
            // instances; the two calls differ only in which bool is true.
            register.Invoke(null, new object[] { build(), true, false });
            register.Invoke(null, new object[] { build(), false, true });
            Plugin.Log.LogInfo("LethalSettings page registered for the main menu and the in-game menu.");
            registered = true;
        }
        catch (Exception e)
        {
            // Any failure lands here, including a missing LethalSettings plugin, since the
            // PluginInfos dictionary indexer throws on an unknown key.
            Plugin.Log.LogWarning("Could not register LethalSettings page: " + e);
        }
    }

    /// <summary>
    /// A missing property makes GetProperty return null, so this throws a NullReferenceException
    /// instead of silently doing nothing.
    /// </summary>
    private static void Set(object target, string name, object value)
    {
        target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public).SetValue(target, value);
    }

    /// <summary>
    /// Wraps the adapter's named public method in a delegate of the property's own type, so the
    /// method's parameters must match that delegate exactly or CreateDelegate throws.
    /// </summary>
    private static void Handler(object target, string property, object adapter, string method)
    {
        var info = target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
        info.SetValue(target, Delegate.CreateDelegate(info.PropertyType, adapter, adapter.GetType().GetMethod(method)));
    }

    private static object Label(string text, float size)
    {
        var label = Activator.CreateInstance(labelType);
        Set(label, "Text", text);
        Set(label, "FontSize", size);
        return label;
    }

    private static object Toggle(string text, ConfigEntry<bool> entry)
    {
        var component = Activator.CreateInstance(toggleType);
        Set(component, "Text", text);
        Set(component, "Value", entry.Value);
        // The adapter is closed over the reflected toggle type, so Init and Change take the
        // component itself as their first parameter.
        var adapter = Activator.CreateInstance(typeof(ToggleAdapter<>).MakeGenericType(toggleType), entry);
        Handler(component, "OnInitialize", adapter, "Init");
        Handler(component, "OnValueChanged", adapter, "Change");
        return component;
    }

    private static object Slider(string text, ConfigEntry<float> entry, float min, float max)
    {
        // The starting value is clamped for display only; the entry is unchanged until the slider
        // moves, e.g. a turn rate stored as 45 shows as 30 but stays 45.
        var component = SliderBase(text, min, max, Mathf.Clamp(entry.Value, min, max), false);
        var adapter = Activator.CreateInstance(typeof(FloatAdapter<>).MakeGenericType(sliderType), entry, min, max);
        Handler(component, "OnInitialize", adapter, "Init");
        Handler(component, "OnValueChanged", adapter, "Change");
        return component;
    }

    private static object SliderInt(string text, ConfigEntry<int> entry, int min, int max)
    {
        // Same clamping for whole numbers, e.g. a stored price of 1500 shows as 1000 while the
        // entry keeps 1500.
        var component = SliderBase(text, min, max, Mathf.Clamp(entry.Value, min, max), true);
        var adapter = Activator.CreateInstance(typeof(IntAdapter<>).MakeGenericType(sliderType), entry, min, max);
        Handler(component, "OnInitialize", adapter, "Init");
        Handler(component, "OnValueChanged", adapter, "Change");
        return component;
    }

    /// <summary>
    /// Shared by float and int sliders; int bounds arrive widened to float, and whole switches on
    /// integer stepping.
    /// </summary>
    private static object SliderBase(string text, float min, float max, float value, bool whole)
    {
        var component = Activator.CreateInstance(sliderType);
        Set(component, "Text", text);
        Set(component, "MinValue", min);
        Set(component, "MaxValue", max);
        Set(component, "Value", value);
        Set(component, "ShowValue", true);
        Set(component, "WholeNumbers", whole);
        return component;
    }

    /// <summary>
    /// Each adapter holds its ConfigEntry, so the delegates built from it keep writing to that same
    /// entry; T is the reflected component type supplied through MakeGenericType.
    /// </summary>
    public sealed class ToggleAdapter<T>
    {
        private readonly ConfigEntry<bool> entry;
        public ToggleAdapter(ConfigEntry<bool> e) { entry = e; }
        /// <summary>
        /// Init reads the entry when it is invoked, not when the page is built, so it shows the
        /// value at that moment.
        /// </summary>
        public void Init(T self) { Set(self, "Value", entry.Value); }
        public void Change(T self, bool value) { entry.Value = value; }
    }

    public sealed class FloatAdapter<T>
    {
        private readonly ConfigEntry<float> entry;
        private readonly float min;
        private readonly float max;
        public FloatAdapter(ConfigEntry<float> e, float a, float b) { entry = e; min = a; max = b; }
        public void Init(T self) { Set(self, "Value", Mathf.Clamp(entry.Value, min, max)); }
        /// <summary>
        /// Change stores the slider value with no clamping of its own.
        /// </summary>
        public void Change(T self, float value) { entry.Value = value; }
    }

    public sealed class IntAdapter<T>
    {
        private readonly ConfigEntry<int> entry;
        private readonly int min;
        private readonly int max;
        public IntAdapter(ConfigEntry<int> e, int a, int b) { entry = e; min = a; max = b; }
        public void Init(T self) { Set(self, "Value", (float)Mathf.Clamp(entry.Value, min, max)); }
        /// <summary>
        /// The slider reports floats, so the value is rounded, e.g. 14.6 becomes 15;
        /// Mathf.RoundToInt sends exact halves to the even number, so 2.5 becomes 2.
        /// </summary>
        public void Change(T self, float value) { entry.Value = Mathf.RoundToInt(value); }
    }
}
