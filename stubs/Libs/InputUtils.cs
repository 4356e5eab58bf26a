// LethalCompanyInputUtils replacement: LcInputActions makes one enabled InputAction per [InputAction]
// property, bound to its default path, under the plug-in GUID the code names. Not the real mod.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace LethalCompanyInputUtils.Api
{
    /// <summary>Marks an InputAction property of an LcInputActions class; path is the default keyboard/mouse binding.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        /// <summary>The name players see; the property's name when not set.</summary>
        public string Name { get; set; }
        public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null || property.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction(attribute.Name ?? property.Name, InputActionType.Button, attribute.KbmPath);
                action.Enable();
                property.SetValue(this, action);
            }
        }
    }
}
