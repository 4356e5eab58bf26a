/*
 * Defines the gas tank scrap item. Using it while held asks the network layer to pour gas into a
 * shopping cart fitted with a jet turbine. GasTankVisuals gives the tank either the loaded model
 * or a fallback built from cylinders. Only the client that owns the holding player acts. The
 * target is the cart under the crosshair, or else the nearest fitted cart.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

public sealed class GasTankItem : GrabbableObject
{
    internal bool poured;

    public override void SetControlTipsForItem() => ControlLabels.ItemTips(new[] { "Fuel the turbine : " + ControlLabels.Activate }, itemProperties);

    public override void Start()
    {
        // Visuals are built before base.Start so mainObjectRenderer is already assigned when it
        // runs.
        GasTankVisuals.Build(this);
        base.Start();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Acts only on button press, only while poured is false, and only on the client that owns
        // the holding player.
        if (!buttonDown || poured || playerHeldBy == null || !playerHeldBy.IsOwner) return;
        var cart = TargetCart(playerHeldBy);
        if (cart == null) { HUDManager.Instance?.DisplayTip("Gas tank", "Look at a shopping cart with a jet turbine fitted to pour it in.", false, false, "LC_Tip1"); return; }
        // A turbine holds at most 3 gas, so a full one is refused locally before any request is
        // sent.
        if (cart.Reactor.Gas >= 3)
        {
            HUDManager.Instance?.DisplayTip("Gas tank", "The turbine is full (3/3).", false, false, "LC_Tip1");
            return;
        }
        CartNetwork.RequestPourGas(cart, this);
    }

    /// <summary>
    /// Prefers the cart under the crosshair if it has a reactor. Otherwise it picks the closest
    /// fitted cart strictly within 3 units: carts at 2.5 and 1.8 give the one at 1.8, and a single
    /// cart at 3.0 gives null.
    /// </summary>
    internal static ShoppingCartItem TargetCart(GameNetcodeStuff.PlayerControllerB player)
    {
        var looked = Patches.CartUnderCrosshair(player);
        if (looked != null && looked.Reactor != null) return looked;
        ShoppingCartItem nearest = null;
        float nearestDistance = 3f;
        foreach (var cart in Object.FindObjectsOfType<ShoppingCartItem>())
        {
            if (cart.Reactor == null) continue;
            float distance = Vector3.Distance(cart.transform.position, player.transform.position);
            if (distance < nearestDistance) { nearest = cart; nearestDistance = distance; }
        }
        return nearest;
    }
}

internal static class GasTankVisuals
{
    private static Material bodyMaterial, cap;

    internal static void Build(GasTankItem tank)
    {
        // Running this twice is harmless, because a tank that already has a Visuals child is left
        // unchanged.
        if (tank.transform.Find("Visuals") != null) return;
        if (GameVisuals.TryVerminatorTank(tank)) return;
        CartVisuals.EnsureAssets();
        // Fallback materials are static and created once, then shared by every fallback tank.
        if (bodyMaterial == null) bodyMaterial = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "GasTankBlack", new Color(.055f, .055f, .06f), .45f, .38f);
        if (cap == null) cap = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "GasTankCap", new Color(.12f, .12f, .13f), .8f, .5f);
        var main = new System.Collections.Generic.List<CombineInstance>();
        var trim = new System.Collections.Generic.List<CombineInstance>();
        // The two larger cylinders merge into the body mesh, and the two trim cylinders into a
        // second mesh that uses the cap material.
        CartVisuals.Cylinder(main, new Vector3(0, -.025f, 0), Quaternion.identity, .095f, .47f);
        CartVisuals.Cylinder(main, new Vector3(0, .22f, 0), Quaternion.identity, .075f, .035f);
        CartVisuals.Cylinder(trim, new Vector3(0, .255f, 0), Quaternion.identity, .038f, .05f);
        CartVisuals.Cylinder(trim, new Vector3(0, -.267f, 0), Quaternion.identity, .099f, .018f);
        var root = new GameObject("Visuals");
        root.transform.SetParent(tank.transform, false);
        tank.mainObjectRenderer = CartVisuals.MakeRenderer(root, "Body", main, bodyMaterial);
        CartVisuals.MakeRenderer(root, "Cap", trim, cap);
    }
}
