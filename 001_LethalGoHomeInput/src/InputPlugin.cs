/*
 * Forwards the actions in CartActions to static calls on LethalGoHome.RebindableActions. Awake
 * creates one CartActions instance and hooks each action to a small static forwarder, and
 * OnDestroy removes those same handlers. Boost reports both press and release, while the three
 * radio actions fire only on performed. The dependency attributes make BepInEx load the core
 * plugin and the input library before this plugin.
 */
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalGoHomeInput
{
    /// <summary>
    /// Sidecar plugin that forwards LethalCompanyInputUtils actions to the
    /// core's RebindableActions bridge.
    /// </summary>
    [BepInPlugin("lethalgohome.inputsupport", "Lethal Go Home Input Support", "1.0.0")]
    [BepInDependency("lethalgohome.shoppingcart")]
    [BepInDependency("com.rune580.LethalCompanyInputUtils")]
    public sealed class InputPlugin : BaseUnityPlugin
    {
        private CartActions actions;

        private void Awake()
        {
            actions = new CartActions();
            actions.CartBoost.performed += BoostDown;
            // Sending false on canceled tells the core the boost key was released, so boost does
            // not stay on.
            actions.CartBoost.canceled += BoostUp;
            actions.RadioPrevious.performed += Previous;
            actions.RadioNext.performed += Next;
            actions.RadioPower.performed += Power;
        }

        private void OnDestroy()
        {
            // If Awake never assigned the actions, there is nothing to unsubscribe.
            if (actions == null) return;
            actions.CartBoost.performed -= BoostDown;
            actions.CartBoost.canceled -= BoostUp;
            actions.RadioPrevious.performed -= Previous;
            actions.RadioNext.performed -= Next;
            actions.RadioPower.performed -= Power;
        }

        /// <summary>
        /// Each forwarder ignores the callback context and passes on only the event itself.
        /// </summary>
        private static void BoostDown(InputAction.CallbackContext c) =>
            LethalGoHome.RebindableActions.CartBoost(true);
        private static void BoostUp(InputAction.CallbackContext c) =>
            LethalGoHome.RebindableActions.CartBoost(false);
        private static void Previous(InputAction.CallbackContext c) =>
            LethalGoHome.RebindableActions.RadioPrevious();
        private static void Next(InputAction.CallbackContext c) =>
            LethalGoHome.RebindableActions.RadioNext();
        private static void Power(InputAction.CallbackContext c) =>
            LethalGoHome.RebindableActions.RadioPower();
    }
}
