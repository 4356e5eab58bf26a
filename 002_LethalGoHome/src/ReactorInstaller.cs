using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome;

// Fitting the jet reactor onto the cart: hold the reactor beside the cart and
// the player plays a short charge animation. Dying, dropping the reactor or
// moving away from the cart cancels the fitting.
internal static class ReactorInstaller
{
    /// <summary>
    /// Fitting lasts about 0.9 seconds of frame time, because the loop adds Time.deltaTime each
    /// frame.
    /// </summary>
    public const float Duration = 0.9f;
    public static bool Installing { get; private set; }

    public static void Begin(PlayerControllerB player, ShoppingCartItem cart, JetReactorItem reactor)
    {
        // Installing is static, so only one fitting runs at a time across all carts. A second
        // Begin while one runs does nothing.
        if (Installing || player == null || cart == null || reactor == null)
        {
            return;
        }
        // Run on the plugin, so a cart or player that goes away cancels the fitting below.
        Plugin.Instance.StartCoroutine(Run(player, cart, reactor));
    }

    private static IEnumerator Run(PlayerControllerB p, ShoppingCartItem cart, JetReactorItem reactor)
    {
        Installing = true;

        p.Crouch(false);
        p.UpdateSpecialAnimationValue(true, (short)p.transform.eulerAngles.y, 0f, false);
        p.inSpecialInteractAnimation = true;
        p.playerBodyAnimator.ResetTrigger("SA_ChargeItem");
        p.playerBodyAnimator.SetTrigger("SA_ChargeItem");
        CartNetwork.RequestFx(cart, 4);

        bool ok = true;
        float t = 0f;
        while (t < Duration)
        {
            // The fitting cancels if the player is gone or dead, the cart is gone, the held item
            // is no longer this reactor, or the player is more than 4 units from the cart.
            if (p == null || p.isPlayerDead || cart == null || p.currentlyHeldObjectServer != reactor
                || Vector3.Distance(p.transform.position, cart.transform.position) > 4f)
            {
                ok = false;
                break;
            }
            t += Time.deltaTime;
            yield return null;
        }

        // The animation state is undone whether the fitting finished or was cancelled.
        if (p != null)
        {
            p.playerBodyAnimator.SetTrigger("SA_stopAnimation");
            p.inSpecialInteractAnimation = false;
            p.UpdateSpecialAnimationValue(false, 0, 0f, false);
        }
        Installing = false;

        // The cart must still have no reactor when the timer ends, and the player must still hold
        // this one.
        if (ok && cart != null && cart.Reactor == null && p.currentlyHeldObjectServer == reactor)
        {
            p.DiscardHeldObject(true, cart.NetworkObject, JetReactorItem.MountLocal, false);
            HUDManager.Instance.DisplayTip("Jet reactor fitted",
                "Press " + ControlLabels.Activate + " while pushing to fire it. It kills anything in front of the cart, crewmates included.",
                true, false, "LC_Tip1");
        }
    }
}
