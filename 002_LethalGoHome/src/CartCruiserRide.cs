using System.Collections.Generic;
using UnityEngine;

namespace LethalGoHome;

// Your own cart riding the vehicle it came to rest on.
//
// Once the cart has nearly finished falling, this looks for a vehicle right
// beneath it, then keeps the cart in the same place relative to that vehicle
// and stops the cart's colliders from fighting the vehicle's. Picking the cart
// up lets go of the vehicle again.
[DefaultExecutionOrder(1000)]
internal sealed class CartCruiserRide : MonoBehaviour
{
    private ShoppingCartItem cart;
    private VehicleController vehicle;
    private readonly List<(Collider, Collider)> ignored = new();
    private Vector3 localPosition;
    private Quaternion localRotation;
    private float nextLook;

    private void Awake() => cart = GetComponent<ShoppingCartItem>();

    /// <summary>
    /// An execution order of 1000 makes this LateUpdate run after scripts at the default order, so
    /// the pose set here is the last one this frame.
    /// </summary>
    private void LateUpdate()
    {
        if (cart == null)
            return;
        if (cart.isHeld || cart.isPocketed)
        {
            Release();
            return;
        }

        if (vehicle is not null)
        {
            // The reference is still set but Unity reports the object destroyed, so the vehicle is
            // gone.
            if (vehicle == null)
            {
                Release();
                return;
            }

            transform.SetPositionAndRotation(
                vehicle.transform.TransformPoint(localPosition),
                vehicle.transform.rotation * localRotation);

            // Keep the cart's floor where it now is, so it doesn't fall back
            // to where it first landed.
            var parent = transform.parent;
            // The floor position is kept in the parent's space when the cart has a parent, and in
            // world space when it has none.
            cart.targetFloorPosition = parent != null
                ? parent.InverseTransformPoint(transform.position)
                : transform.position;
            cart.startFallingPosition = cart.targetFloorPosition;
            return;
        }

        // Only once the cart has had nearly its whole fall, and not every frame.
        if (cart.fallTime < 1f || Time.time < nextLook)
            return;
        // The check below repeats at most every 0.25 seconds.
        nextLook = Time.time + 0.25f;

        var under = Underneath();
        if (under == null)
            return;

        vehicle = under;
        localPosition = under.transform.InverseTransformPoint(transform.position);
        localRotation = Quaternion.Inverse(under.transform.rotation) * transform.rotation;

        // The vehicle's colliders and the cart's have to pass through each
        // other, or the two fight.
        foreach (var ours in GetComponentsInChildren<Collider>(true))
        {
            if (ours.isTrigger) continue;
            foreach (var theirs in under.GetComponentsInChildren<Collider>(true))
            {
                // The cart may sit among the vehicle's children, and its own colliders must not be
                // paired with themselves.
                if (theirs.isTrigger || theirs.transform.IsChildOf(transform))
                    continue;
                Physics.IgnoreCollision(ours, theirs, true);
                // Every pair is recorded so Release can undo exactly these.
                ignored.Add((ours, theirs));
            }
        }
    }

    // The vehicle the nearest thing below the cart belongs to, if any.
    private VehicleController Underneath()
    {
        VehicleController best = null;
        var near = float.MaxValue;
        // The ray starts 0.4 above the cart and runs 2 down, reaching 1.6 below it. It covers all
        // layers and skips triggers. RaycastAll returns hits in no fixed order, so the nearest is
        // found by hand.
        var hits = Physics.RaycastAll(transform.position + Vector3.up * 0.4f, Vector3.down, 2f,
            -1, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform))
                continue;
            if (hit.distance >= near)
                continue;
            near = hit.distance;
            // Only the nearest hit counts: if it isn't part of a vehicle, the result is null even
            // when a vehicle lies farther down.
            best = hit.collider.GetComponentInParent<VehicleController>();
        }

        return best;
    }

    private void Release()
    {
        // This is a reference check, so the release still runs after the vehicle has been
        // destroyed.
        if (vehicle is null)
            return;
        vehicle = null;

        // Let the cart and the vehicle collide again.
        foreach (var (ours, theirs) in ignored)
            if (ours != null && theirs != null)
                Physics.IgnoreCollision(ours, theirs, false);
        ignored.Clear();
    }

    private void OnDestroy()
    {
        Release();
    }
}
