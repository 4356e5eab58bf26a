/*
 * Declares four rebindable input actions through the LcInputActions base, each with a default
 * keyboard binding and a display name; InputPlugin subscribes to their callbacks.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace LethalGoHomeInput
{
    /// <summary>
    /// Rebindable actions registered with LethalCompanyInputUtils.
    /// </summary>
    public sealed class CartActions : LcInputActions
    {
        /// <summary>
        /// InputPlugin listens to both performed and canceled on this action, so it acts as a held
        /// key, not a single press.
        /// </summary>
        [InputAction("<Keyboard>/b", Name = "Cart boost / jet thrust")]
        public InputAction CartBoost { get; set; }

        [InputAction("<Keyboard>/leftBracket", Name = "Old radio previous track")]
        public InputAction RadioPrevious { get; set; }

        [InputAction("<Keyboard>/rightBracket", Name = "Old radio next track")]
        public InputAction RadioNext { get; set; }

        [InputAction("<Keyboard>/backslash", Name = "Old radio power")]
        public InputAction RadioPower { get; set; }
    }
}
