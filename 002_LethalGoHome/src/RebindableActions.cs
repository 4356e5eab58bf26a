using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

// Handlers for the cart boost and the radio controls, acting for the local
// player only.
public static class RebindableActions
{
    // The local player when it may act. Menus and chat block presses, but a
    // release always passes through so a boost in progress can be finished.
    private static PlayerControllerB Player(bool released = false)
    {
        PlayerControllerB p = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;
        if (p == null || !p.IsOwner || !p.isPlayerControlled || p.isPlayerDead)
        {
            return null;
        }
        return !released && (p.inTerminalMenu || p.isTypingChat || p.inSpecialMenu) ? null : p;
    }

    public static void CartBoost(bool down)
    {
        // A release skips the menu and chat block, so a boost started before opening chat can
        // still be ended.
        PlayerControllerB p = Player(!down);
        // Only a cart that this player is holding at that moment is boosted.
        if (p != null && p.currentlyHeldObjectServer is ShoppingCartItem cart
            && cart.playerHeldBy == p && cart.isHeld)
        {
            CartNetwork.RequestBoundBoost(cart, down);
        }
    }

    /// <summary>
    /// The op byte tells RadioNetwork the action: 1 is power, 2 is next, 3 is previous.
    /// </summary>
    public static void RadioPower() => Radio(1);
    public static void RadioNext() => Radio(2);
    public static void RadioPrevious() => Radio(3);

    private static void Radio(byte op)
    {
        // Radio presses have no release path, so menus and chat always block them.
        PlayerControllerB p = Player();
        if (p != null && p.currentlyHeldObjectServer is RabbidRadio r && r.playerHeldBy == p && r.isHeld)
        {
            RadioNetwork.Request(r, op);
        }
    }
}
