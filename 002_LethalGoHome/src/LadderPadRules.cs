namespace LethalGoHome
{
    // A foot press can be delivered repeatedly by the input system. Once the cart is no longer actually
    // held by the player who mounted the Ladder Pad, any later press must not launch it.
    internal static class LadderPadRules
    {
        /// <summary>
        /// Every condition must hold. A single false one blocks the launch, for example a pocketed
        /// cart even while it is held.
        /// </summary>
        internal static bool CanLaunch(bool localOwner, bool controlled, bool alive, bool holdingCart,
            bool cartHeld, bool correctHolder, bool pocketed)
        {
            return localOwner && controlled && alive && holdingCart && cartHeld && correctHolder && !pocketed;
        }
    }
}
