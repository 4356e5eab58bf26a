/*
 * Turns input action names into bracketed prompt text for the device the player is using. Binding
 * finds the action in the game's PlayerInput and returns the display string of the first
 * non-composite binding whose effective path matches gamepad or keyboard and mouse. The named
 * properties wrap common actions with keyboard fallbacks. ItemTips sets an item's control tips and
 * then rewrites the first tip line as a drop prompt.
 */
using System;
using UnityEngine.InputSystem;

namespace LethalGoHome
{
    // Player-visible action prompts follow the player's current controller/rebinding state.
    internal static class ControlLabels
    {
        /// <summary>
        /// Gamepad mode is read from StartOfRound. When nothing matches, including a missing
        /// PlayerInput or action, gamepad players get "[unbound]" and keyboard players get the
        /// caller's fallback.
        /// </summary>
        internal static string Binding(string actionName, string fallback)
        {
            PlayerInput input = IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.playerInput : null;
            InputAction action = input != null && input.actions != null ? input.actions.FindAction(actionName, false) : null;
            bool gamepad = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
            if (action != null)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    InputBinding binding = action.bindings[i];
                    // Composite parents carry no device path; their part bindings are not
                    // composite and are still checked.
                    if (binding.isComposite)
                    {
                        continue;
                    }
                    // effectivePath includes any runtime override, so the prompt follows rebound
                    // keys.
                    string path = binding.effectivePath;
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    // The device is matched by a case-insensitive substring of the path, so any
                    // path containing one of these names counts.
                    bool deviceMatches = gamepad
                        ? path.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                            || path.IndexOf("XInputController", StringComparison.OrdinalIgnoreCase) >= 0
                            || path.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0
                            || path.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0
                            || path.IndexOf("SwitchProController", StringComparison.OrdinalIgnoreCase) >= 0
                        : path.IndexOf("<Keyboard>", StringComparison.OrdinalIgnoreCase) >= 0
                            || path.IndexOf("<Mouse>", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!deviceMatches)
                    {
                        continue;
                    }
                    // The binding's index in the action's full list is passed, so the display
                    // string matches the binding tested here.
                    string text = action.GetBindingDisplayString(i);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return "[" + text + "]";
                    }
                }
            }
            return gamepad ? "[unbound]" : fallback;
        }

        internal static string Interact { get { return Binding("Interact", "[E]"); } }
        internal static string Activate { get { return Binding("ActivateItem", "[LMB]"); } }
        internal static string Drop { get { return Binding("Discard", "[G]"); } }
        internal static string Jump { get { return Binding("Jump", "[Space]"); } }
        internal static string Previous { get { return Binding("ItemSecondaryUse", "[Q]"); } }
        /// <summary>
        /// Shares the "[E]" fallback with Interact.
        /// </summary>
        internal static string Next { get { return Binding("ItemTertiaryUse", "[E]"); } }

        /// <summary>
        /// Does nothing without a HUD or an item. After ChangeControlTipMultiple fills the tips,
        /// the first line is replaced with "Drop", the item name and the current Discard binding.
        /// </summary>
        internal static void ItemTips(string[] tips, Item item)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || item == null)
            {
                return;
            }
            hud.ChangeControlTipMultiple(tips, true, item);
            if (hud.controlTipLines != null && hud.controlTipLines.Length > 0
                && hud.controlTipLines[0] != null)
            {
                hud.controlTipLines[0].text = "Drop " + item.itemName + " : " + Drop;
            }
        }
    }
}
