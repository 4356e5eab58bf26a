// LethalSettings replacement: a small working mod-settings menu (pages kept per menu, components that
// call back on initialize and on change), under the plug-in GUID the code names. Not the real mod.
using System;
using System.Collections.Generic;
using BepInEx;

namespace LethalSettings
{
    [BepInPlugin("com.willis.lc.lethalsettings", "LethalSettings", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace LethalSettings.UI
{
    using LethalSettings.UI.Components;

    public static class ModMenu
    {
        public class ModSettingsConfig
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string Version { get; set; }
            public string Description { get; set; }
            public MenuComponent[] MenuComponents { get; set; } = Array.Empty<MenuComponent>();
        }

        /// <summary>Pages shown in the main menu and in the in-game (quick) menu.</summary>
        public static readonly List<ModSettingsConfig> registeredMainMenuMods = new List<ModSettingsConfig>();
        public static readonly List<ModSettingsConfig> registeredQuickMenuMods = new List<ModSettingsConfig>();

        /// <summary>Keeps the page for the chosen menus and builds it: each component initializes.</summary>
        public static void RegisterMod(ModSettingsConfig config, bool showInMainMenu = true, bool showInQuickMenu = true)
        {
            if (showInMainMenu) registeredMainMenuMods.Add(config);
            if (showInQuickMenu) registeredQuickMenuMods.Add(config);
            foreach (MenuComponent component in config.MenuComponents) component?.Initialize();
        }
    }
}

namespace LethalSettings.UI.Components
{
    public abstract class MenuComponent
    {
        internal virtual void Initialize() { }
    }

    public class LabelComponent : MenuComponent
    {
        public string Text { get; set; }
        public float FontSize { get; set; } = 16f;
    }

    /// <summary>A component with a value: OnInitialize runs when the page is built, OnValueChanged when SetValue changes it.</summary>
    public abstract class ValueComponent<TSelf, TValue> : MenuComponent where TSelf : ValueComponent<TSelf, TValue>
    {
        public string Text { get; set; }
        public TValue Value { get; set; }
        public Action<TSelf> OnInitialize { get; set; }
        public Action<TSelf, TValue> OnValueChanged { get; set; }

        internal override void Initialize() => OnInitialize?.Invoke((TSelf)this);

        /// <summary>Stand-in for the player moving the control.</summary>
        public void SetValue(TValue value)
        {
            value = Limit(value);
            if (EqualityComparer<TValue>.Default.Equals(Value, value)) return;
            Value = value;
            OnValueChanged?.Invoke((TSelf)this, value);
        }

        protected virtual TValue Limit(TValue value) => value;
    }

    public class ToggleComponent : ValueComponent<ToggleComponent, bool> { }

    public class SliderComponent : ValueComponent<SliderComponent, float>
    {
        public float MinValue { get; set; }
        public float MaxValue { get; set; } = 100f;
        public bool ShowValue { get; set; } = true;
        public bool WholeNumbers { get; set; }

        protected override float Limit(float value)
        {
            value = Math.Clamp(value, MinValue, MaxValue);
            return WholeNumbers ? MathF.Round(value) : value;
        }
    }
}
