/*
 * Relays shopping-cart actions between peers through Unity Netcode named messages. Each Request
 * method writes an op byte, the cart's network id and fields for that op into a temporary buffer.
 * SendRequest either sends the buffer to the server or, on the host, passes it straight to
 * OnRequest. OnRequest reads the same layout, checks it against live server state, writes a
 * possibly adjusted payload, sends it to every other client and then applies it locally through
 * OnApply. OnApply only accepts messages from the server id and changes carts, items, reactor gas
 * and tanks on each peer. The fields each writer emits for an op must match, in order, what the
 * matching reader consumes.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Client->server->all relays for cart actions. A client sends a request, the server validates it and
/// broadcasts the accepted action, and every peer (the host included) applies it locally.
/// </summary>
internal static class CartNetwork
{
    /// <summary>
    /// Handlers are looked up by these strings, so every peer must register the same names.
    /// </summary>
    private const string RequestMsg = "LethalGoHome_CartRequest";
    private const string ApplyMsg = "LethalGoHome_CartApply";

    /// <summary>
    /// The op byte starts every request and apply payload, and both switches dispatch on it. OpGas
    /// covers both pouring a tank and setting the count directly. Any op not listed hits the
    /// server's default case and is dropped there.
    /// </summary>
    private const byte OpScoop = 0, OpSpill = 1, OpFx = 2, OpGas = 3, OpBoundBoost = 4;
    /// <summary>
    /// Fx codes travel as an opaque byte. The server forwards them unchanged, and
    /// ShoppingCartItem.PlayFx decides what each one does.
    /// </summary>
    public const byte FxCrash = 0, FxRam = 1, FxHop = 2, FxCancel = 3, FxRatchet = 4;

    public static void Register()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Without a NetworkManager or its messaging manager, registration quietly does nothing, so
        // calling this too early leaves both handlers unregistered.
        if (nm == null || nm.CustomMessagingManager == null) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(RequestMsg, OnRequest);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(ApplyMsg, OnApply);
    }

    // ---- client -> server requests ----------------------------------------------------------------

    public static void RequestScoop(ShoppingCartItem cart, GrabbableObject item, Vector3 localPos)
    {
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpScoop;
            // Scoop payload order: op, cart id, item id, then the landing position in the cart's
            // local space. ApplyScoop uses that position as a local floor target.
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            ulong item0 = item.NetworkObjectId; w.WriteValueSafe(in item0);
            w.WriteValueSafe(in localPos);
            SendRequest(w);
        }
    }

    public static void RequestSpill(ShoppingCartItem cart, List<(GrabbableObject item, Vector3 world)> items)
    {
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpSpill;
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            // The count comes before the pairs so the server knows how many to read. The server
            // clamps it to 0-64, so a count of 100 would read only 64 pairs.
            int count = items.Count; w.WriteValueSafe(in count);
            foreach ((GrabbableObject item, Vector3 world) in items)
            {
                ulong item0 = item.NetworkObjectId; w.WriteValueSafe(in item0);
                // Each pair carries the world-space point where that item should land after
                // leaving the cart.
                Vector3 world0 = world; w.WriteValueSafe(in world0);
            }
            SendRequest(w);
        }
    }

    public static void RequestFx(ShoppingCartItem cart, byte fx)
    {
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpFx;
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            w.WriteValueSafe(in fx);
            SendRequest(w);
        }
    }

    public static void RequestPourGas(ShoppingCartItem cart, GasTankItem tank)
    {
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpGas;
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            // A pour sends -1 as the count. The server replaces it with Gas+1 whenever the tank id
            // is non-zero, so this value is never applied.
            int nNow = -1; w.WriteValueSafe(in nNow);
            ulong tankId = tank.NetworkObjectId; w.WriteValueSafe(in tankId);
            SendRequest(w);
        }
    }

    /// <summary>Alt+scroll: set the turbine's current gas to an exact amount (server-clamped 0-3). Unlike a
    /// pour this does not consume a tank, it only re-aims how many charges are loaded.</summary>
    public static void RequestSetGas(ShoppingCartItem cart, int gas)
    {
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpGas;
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            w.WriteValueSafe(in gas);
            // A zero tank id marks a direct set rather than a pour. The server skips the tank
            // lookup and only clamps the value, so 5 becomes 3 and -2 becomes 0.
            ulong none = 0; w.WriteValueSafe(in none);
            SendRequest(w);
        }
    }

    internal static void RequestBoundBoost(ShoppingCartItem cart, bool down)
    {
        // The cart/NetworkObject could be gone (despawned or mid-teardown) when the request is
        // serialized. Bail rather than dereference null.
        if (cart == null || cart.NetworkObject == null || !cart.NetworkObject.IsSpawned) return;
        using (FastBufferWriter w = NewWriter())
        {
            byte op = OpBoundBoost;
            w.WriteValueSafe(in op); ulong cart0 = cart.NetworkObjectId; w.WriteValueSafe(in cart0);
            // The server forwards this flag only when the sender is the client actually holding
            // the cart.
            w.WriteValueSafe(in down);
            SendRequest(w);
        }
    }

    private static void SendRequest(FastBufferWriter w)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Nothing is sent while networking isn't running.
        if (nm == null || !nm.IsListening) return;
        if (nm.IsServer)
        {
            // On the server the request never goes over the network. A reader built over the
            // writer's bytes goes straight to OnRequest with the local client id as sender. This
            // way host requests pass through the same checks as remote ones.
            using (FastBufferReader r = new FastBufferReader(w, Allocator.Temp, -1, 0, Allocator.Temp)) OnRequest(nm.LocalClientId, r);
        }
        else nm.CustomMessagingManager.SendNamedMessage(RequestMsg, NetworkManager.ServerClientId, w);
    }

    /// <summary>
    /// Logging happens only while the SelfTest option is on. Callers still build the string before
    /// that check.
    /// </summary>
    private static void Trace(string s) { if (CartConfig.SelfTest.Value) Plugin.Log.LogInfo("[NET] " + s); }

    // ---- server: validate, broadcast, execute -----------------------------------------------------

    private static void OnRequest(ulong sender, FastBufferReader r)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Non-server peers ignore requests entirely.
        if (nm == null || !nm.IsServer) return;
        r.ReadValueSafe(out byte op);
        r.ReadValueSafe(out ulong cartId);
        // If the cart id no longer maps to a spawned object, the request ends here and nothing is
        // broadcast.
        ShoppingCartItem cart = Find<ShoppingCartItem>(cartId);
        Trace("request op " + op + " from " + sender + " for cart " + cartId + " (found=" + (cart != null) + ")");
        if (cart == null) return;

        using FastBufferWriter w = NewWriter();
        // The apply payload starts with the same op and cart id header, so OnApply reads it the
        // same way a request is read.
        w.WriteValueSafe(in op);
        w.WriteValueSafe(in cartId);

        switch (op)
        {
            case OpScoop:
            {
                r.ReadValueSafe(out ulong itemId);
                r.ReadValueSafe(out Vector3 pos);
                GrabbableObject item = Find<GrabbableObject>(itemId);
                // A scoop is accepted only if the item is spawned, the cart allows scooping it,
                // and the cart still has room. The position is passed on unchanged.
                if (item == null || !cart.CanScoop(item) || !cart.HasRoom) { Trace("scoop rejected: item=" + (item != null ? item.name : "null") + " canScoop=" + (item != null && cart.CanScoop(item)) + " room=" + cart.HasRoom); return; }
                w.WriteValueSafe(in itemId);
                w.WriteValueSafe(in pos);
                break;
            }
            case OpSpill:
            {
                r.ReadValueSafe(out int count);
                count = Mathf.Clamp(count, 0, 64);
                List<(ulong, Vector3)> valid = new List<(ulong, Vector3)>();
                for (int i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ulong itemId);
                    r.ReadValueSafe(out Vector3 world);
                    GrabbableObject item = Find<GrabbableObject>(itemId);
                    // Items already held, or no longer parented to this cart, are skipped. If one
                    // of three items was picked up in the meantime, only two are broadcast.
                    if (item == null || item.isHeld || item.transform.parent != cart.transform) continue;
                    valid.Add((itemId, world));
                }
                Trace("spill: " + count + " requested, " + valid.Count + " valid");
                // When nothing passes the check there is no broadcast at all, so no spill sound
                // plays either.
                if (valid.Count == 0) return;
                int validCount = valid.Count;
                w.WriteValueSafe(in validCount);
                foreach ((ulong itemId, Vector3 world) in valid)
                {
                    ulong itemId0 = itemId; w.WriteValueSafe(in itemId0);
                    Vector3 world0 = world; w.WriteValueSafe(in world0);
                }
                break;
            }
            case OpFx:
            {
                r.ReadValueSafe(out byte fx);
                // The fx byte is forwarded as-is, without any check against the Fx constants.
                w.WriteValueSafe(in fx);
                break;
            }
            case OpBoundBoost:
            {
                r.ReadValueSafe(out bool down);
                // Only the client holding the cart may drive the boost, and only while it actually holds it.
                bool drivable = cart.isHeld && cart.playerHeldBy != null && cart.playerHeldBy.actualClientId == sender && !cart.isPocketed;
                if (!drivable) return;
                w.WriteValueSafe(in down);
                break;
            }
            case OpGas:
            {
                r.ReadValueSafe(out int nNow);
                r.ReadValueSafe(out ulong tankId);
                JetReactorItem reactor = cart.Reactor;
                if (reactor == null) { Trace("gas rejected: no turbine"); return; }
                // A non-zero tank id means a pour. It needs the tank to exist and not already be
                // poured, and the turbine to be below 3. The new count is then the current one
                // plus 1, so 2 becomes 3.
                if (tankId != 0)
                {
                    GasTankItem tank = Find<GasTankItem>(tankId);
                    if (tank == null || tank.poured || reactor.Gas >= 3) { Trace("pour rejected: tank=" + (tank != null) + " gas=" + reactor.Gas); return; }
                    nNow = reactor.Gas + 1;
                }
                // The clamp covers both the pour and the direct-set path before the value is
                // broadcast.
                nNow = Mathf.Clamp(nNow, 0, 3);
                w.WriteValueSafe(in nNow);
                w.WriteValueSafe(in tankId);
                break;
            }
            default:
                return;
        }

        // Broadcast to everyone except the host, then run locally.
        foreach (ulong cid in nm.ConnectedClientsIds)
        {
            // The host is skipped here because it applies the action itself just below.
            if (cid == nm.LocalClientId) continue;
            nm.CustomMessagingManager.SendNamedMessage(ApplyMsg, cid, w);
        }
        using FastBufferReader local = new FastBufferReader(w, Allocator.Temp, -1, 0, Allocator.Temp);
        // Passing ServerClientId as the sender lets the host's own apply get past OnApply's sender
        // check.
        OnApply(NetworkManager.ServerClientId, local);
    }

    // ---- clients: execute a validated action ------------------------------------------------------

    private static void OnApply(ulong sender, FastBufferReader r)
    {
        if (sender != NetworkManager.ServerClientId) return; // only the host relays actions
        r.ReadValueSafe(out byte op);
        r.ReadValueSafe(out ulong cartId);
        ShoppingCartItem cart = Find<ShoppingCartItem>(cartId);
        if (cart == null) return;

        switch (op)
        {
            case OpScoop:
            {
                r.ReadValueSafe(out ulong itemId);
                r.ReadValueSafe(out Vector3 pos);
                GrabbableObject item = Find<GrabbableObject>(itemId);
                if (item != null) ApplyScoop(cart, item, pos);
                break;
            }
            case OpSpill:
            {
                r.ReadValueSafe(out int count);
                // This count was written by the server after its checks, so it holds only the
                // items it accepted.
                for (int i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ulong itemId);
                    r.ReadValueSafe(out Vector3 world);
                    GrabbableObject item = Find<GrabbableObject>(itemId);
                    if (item != null) ApplySpill(cart, item, world);
                }
                // One spill sound plays per message, after all items. It plays even if some items
                // couldn't be found on this peer.
                CartAudio.PlaySpill(cart.GetComponent<AudioSource>());
                break;
            }
            case OpFx:
            {
                r.ReadValueSafe(out byte fx);
                cart.PlayFx(fx);
                break;
            }
            case OpBoundBoost:
            {
                r.ReadValueSafe(out bool down);
                // Each peer replays the boost through ItemActivate, but only where it also sees
                // the cart as held.
                if (cart.isHeld && cart.playerHeldBy != null) cart.ItemActivate(true, down);
                break;
            }
            case OpGas:
            {
                r.ReadValueSafe(out int nNow);
                r.ReadValueSafe(out ulong tankId);
                JetReactorItem reactor = cart.Reactor;
                // Alt+scroll sends the whole-number 0-3 directly; a pour carries the new count the server computed.
                if (reactor != null) reactor.Gas = nNow;
                // Only a pour touches the tank; a direct set leaves tanks alone.
                if (tankId != 0)
                {
                    GasTankItem tank = Find<GasTankItem>(tankId);
                    if (tank != null)
                    {
                        // The poured flag is set on every peer. The server checks this flag to
                        // reject a second pour of the same tank.
                        tank.poured = true;
                        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
                        // Only the peer whose local player is holding the tank despawns it, so the
                        // despawn is started once, by its holder.
                        if (local != null && tank.playerHeldBy == local && local.currentlyHeldObjectServer == tank)
                            local.DespawnHeldObject();
                    }
                    // The fill sound plays only for pours, not for direct sets.
                    if (reactor != null) reactor.PlayFill();
                }
                break;
            }
        }
    }

    // Drop the item into the cart (server already validated).
    private static void ApplyScoop(ShoppingCartItem cart, GrabbableObject item, Vector3 localPos)
    {
        Trace("apply scoop " + item.name + " into cart");
        // Each peer checks again: an item grabbed by a player or enemy after validation stays
        // where it is.
        if (item.isHeld || item.isHeldByEnemy) return;
        item.parentObject = null;
        item.transform.SetParent(cart.transform, worldPositionStays: true);
        // The item starts 60% of the way from its current local position toward the target and 0.9
        // higher. For example, from (0,0,0) toward (1,0,1) it starts at (0.6,0.9,0.6) and falls to
        // (1,0,1).
        Vector3 pos = Vector3.Lerp(item.transform.localPosition, localPos, 0.6f) + Vector3.up * 0.9f;
        item.transform.localPosition = pos;
        item.startFallingPosition = pos;
        item.targetFloorPosition = localPos;
        // Resetting these fall fields restarts the item's falling motion from the new start point
        // toward localPos.
        item.floorYRot = -1;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
        // Physics is re-enabled so the item behaves as a loose object inside the cart again.
        item.EnablePhysics(true);
        CartAudio.PlayScoop(cart.GetComponent<AudioSource>());
    }

    // Drop the item out of the cart onto an exact target, so every client lands it identically.
    private static void ApplySpill(ShoppingCartItem cart, GrabbableObject item, Vector3 worldTarget)
    {
        Trace("apply spill " + item.name + ": held=" + item.isHeld + " parentIsCart=" + (item.transform.parent == cart.transform) + " -> " + worldTarget);
        if (item.isHeld || item.transform.parent != cart.transform) return;
        StartOfRound round = StartOfRound.Instance;
        // When the target lies within shipBounds, the item is parented to elevatorTransform;
        // otherwise it goes under propsContainer.
        bool outside = round.shipBounds.bounds.Contains(worldTarget);
        bool inship = round.shipInnerRoomBounds.bounds.Contains(worldTarget);
        Transform parent = outside ? round.elevatorTransform : round.propsContainer;
        // The start is the item's current world point raised 0.6. SetParent keeps the world
        // position, and both fall points are then converted into the new parent's local space.
        Vector3 pos = item.transform.position + Vector3.up * 0.6f;
        item.transform.SetParent(parent, worldPositionStays: true);
        item.transform.position = pos;
        item.startFallingPosition = parent.InverseTransformPoint(pos);
        item.targetFloorPosition = parent.InverseTransformPoint(worldTarget);
        item.floorYRot = -1;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        // Only the local player controller is used to record whether the item ended up in the ship
        // or its inner room.
        if (local != null) local.SetItemInElevator(inship, outside, item);
    }

    /// <summary>
    /// The buffer starts at 256 bytes and can grow to 8192. It uses Temp allocation, which is why
    /// every writer here is disposed by a using block in the same call.
    /// </summary>
    private static FastBufferWriter NewWriter() => new FastBufferWriter(256, Allocator.Temp, 8192);

    /// <summary>
    /// Returns null when there is no NetworkManager or spawn manager, when the id isn't spawned, or
    /// when the object has no component of type T.
    /// </summary>
    private static T? Find<T>(ulong id) where T : Component
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null) return null;
        if (nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj) && obj != null)
            return obj.GetComponent<T>();
        return null;
    }
}
