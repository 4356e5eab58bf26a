/*
 * Hands a held shopping cart's contents over to the Collector and into the ship, using two named
 * custom messages: clients send requests to the server, and the server either answers one client
 * or broadcasts results that each machine applies locally. Every message starts with a kind byte
 * and the Collector's network object id, followed by a payload that depends on the kind. On a
 * host, requests and replies skip the network and call OnRequest or OnApply directly, passing the
 * sender ids each handler expects. Only the server decides a delivery and sets the Collector's
 * used flag; clients copy that flag and move the items when the result arrives. Register must run
 * after the network manager exists, or neither handler is ever reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

internal static class CollectorNetwork {
    /// <summary>
    /// Requests are sent only to the server under this name, and OnApply accepts messages under the
    /// apply name only when the server sent them.
    /// </summary>
    const string RequestName = "LGH_Collector_Request_v1";
    const string ApplyName = "LGH_Collector_Apply_v1";
    /// <summary>
    /// Request and apply kinds share one byte space, and each handler reads the kind first.
    /// </summary>
    const byte Stage = 0, Deliver = 1, Approved = 2, Delivered = 3, StageFx = 4, Release = 5, Sync = 6, State = 7, Rejected = 8;

    /// <summary>
    /// The writer starts at 256 bytes and may grow to 4096. A full Delivered message for 15 items
    /// needs 1 + 8 + 4 + 15 × (8 + 12) = 313 bytes, so it relies on that growth.
    /// </summary>
    static FastBufferWriter Writer() => new(256, Allocator.Temp, 4096);

    internal static void Register() {
        NetworkManager manager = NetworkManager.Singleton;
        // Returns silently while networking is not up, so nothing is registered.
        if (manager == null || manager.CustomMessagingManager == null) return;
        manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(ApplyName, OnApply);
    }

    /// <summary>
    /// Returns the component on the spawned object with this id, or null if the manager, the object
    /// or the component is missing.
    /// </summary>
    internal static T Find<T>(ulong id) where T : Component {
        NetworkManager manager = NetworkManager.Singleton;
        return manager != null && manager.SpawnManager != null &&
               manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject found) && found != null
            ? found.GetComponent<T>() : null;
    }
    /// <summary>
    /// The server ends every Stage request in a rejection, so on the requesting client this only
    /// produces a hint.
    /// </summary>
    internal static void RequestStage(CollectorItem collector, GrabbableObject item) {
        if (collector == null || collector.Net == null || item == null || item.NetworkObject == null) return;
        using FastBufferWriter writer = Writer();
        byte kind = Stage;
        ulong collectorId = collector.Net.NetworkObjectId;
        ulong itemId = item.NetworkObjectId;
        writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref collectorId); writer.WriteValueSafe(ref itemId);
        SendRequest(writer);
    }
    /// <summary>
    /// Only the Collector id is sent, because the server finds the cart from the sender's held
    /// object.
    /// </summary>
    internal static void RequestDelivery(CollectorItem collector) {
        if (collector == null || collector.Net == null) return;
        using FastBufferWriter writer = Writer();
        byte kind = Deliver; ulong collectorId = collector.Net.NetworkObjectId;
        writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref collectorId);
        SendRequest(writer);
    }
    /// <summary>
    /// The server answers only this client, with a State message that holds the used flag and the
    /// Collector's contents.
    /// </summary>
    internal static void RequestState(CollectorItem collector) {
        using FastBufferWriter writer = Writer();
        byte kind = Sync; ulong collectorId = collector.Net.NetworkObjectId;
        writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref collectorId);
        SendRequest(writer);
    }
    /// <summary>
    /// On a server or host, the buffer is read back in place and handled with the local client id
    /// as sender, so the same checks run as for a remote client.
    /// </summary>
    static void SendRequest(FastBufferWriter writer) {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening) return;
        if (manager.IsServer) {
            using FastBufferReader inside = new(writer, Allocator.Temp);
            OnRequest(manager.LocalClientId, inside);
        } else {
            manager.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Returns null for an unknown client id, an index outside the player array, or a player who is
    /// dead or not controlled; OnRequest then drops the request without a reply.
    /// </summary>
    static PlayerControllerB Player(ulong sender) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.ClientPlayerList.TryGetValue(sender, out int index) ||
            index < 0 || index >= round.allPlayerScripts.Length) return null;
        PlayerControllerB player = round.allPlayerScripts[index];
        return player != null && player.isPlayerControlled && !player.isPlayerDead ? player : null;
    }
    static void OnRequest(ulong sender, FastBufferReader reader) {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer) return;
        reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong id);
        CollectorItem collector = Find<CollectorItem>(id); PlayerControllerB player = Player(sender);
        if (collector == null || player == null) return;
        // The State reply holds the kind, the id, the used flag and a count, then an id and a
        // local position for each item.
        if (kind == Sync) {
            List<GrabbableObject> loadedItems = collector.Contents();
            using FastBufferWriter writer = Writer();
            byte reply = State;
            writer.WriteValueSafe(ref reply);
            writer.WriteValueSafe(ref id);
            writer.WriteValueSafe(ref collector.used);
            int loadedCount = loadedItems.Count;
            writer.WriteValueSafe(ref loadedCount);
            foreach (GrabbableObject loadedItem in loadedItems) {
                ulong itemId = loadedItem.NetworkObjectId;
                Vector3 position = loadedItem.transform.localPosition;
                writer.WriteValueSafe(ref itemId);
                writer.WriteValueSafe(ref position);
            }
            SendOne(sender, writer);
            return;
        }
        // The checks run in this order, so a Collector that has already delivered reports
        // Delivered even when the player is also more than 5 units away.
        if (collector.used) { Reject(sender, id, CollectorRules.Reason.Delivered); return; }
        if (Vector3.Distance(player.transform.position, collector.transform.position) > 5f) { Reject(sender, id, CollectorRules.Reason.DistantPlayer); return; }
        collector.ExpireReservations();
        if (kind == Stage) { Reject(sender, id, CollectorRules.Reason.MissingCart); return; }
        if (kind != Deliver) return;
        // The cart must be the sender's own held object on the server and must be within 5 units,
        // so a cart that is left nearby or held by someone else is refused.
        ShoppingCartItem cart = player.currentlyHeldObjectServer as ShoppingCartItem;
        if (cart == null || !cart.isHeld || cart.playerHeldBy != player) { Reject(sender, id, CollectorRules.Reason.MissingCart); return; }
        if (Vector3.Distance(cart.transform.position, collector.transform.position) > 5f) { Reject(sender, id, CollectorRules.Reason.DistantPlayer); return; }
        // Only loose, spawned items with item properties count, and at most 15 of them, which
        // matches the limit that OnApply checks.
        List<GrabbableObject> items = cart.RefreshContents().Where(g => g != null && !g.isHeld && !g.isHeldByEnemy &&
            g.itemProperties != null && g.NetworkObject != null && g.NetworkObject.IsSpawned).Take(15).ToList();
        if (!CollectorRules.CanDeliver(collector.used, items.Count)) { Reject(sender, id, CollectorRules.Reason.Empty); return; }
        StartOfRound round = StartOfRound.Instance;
        // No reply is sent here, so a missing ship reference or a ship that is leaving just drops
        // the request.
        if (round == null || round.elevatorTransform == null || round.shipInnerRoomBounds == null || round.shipIsLeaving) return;
        // A capacity of zero or less turns the limit off. With a capacity of 45, 40 items aboard
        // and 6 in the cart, 46 exceeds 45 and the request is refused.
        if (round.maxShipItemCapacity > 0 && round.currentShipItemCount + items.Count > round.maxShipItemCapacity) {
            Reject(sender, id, CollectorRules.Reason.ShipFull); return;
        }
        Bounds bounds = round.shipInnerRoomBounds.bounds;
        Vector3 origin = new(bounds.center.x, bounds.min.y + 0.25f, bounds.center.z);
        // The flag is set before broadcasting, so any later request gets a Delivered rejection.
        collector.used = true;
        using FastBufferWriter result = Writer();
        byte value = Delivered; result.WriteValueSafe(ref value); result.WriteValueSafe(ref id);
        int count = items.Count; result.WriteValueSafe(ref count);
        for (int i = 0; i < items.Count; i++) {
            // Items fill a grid five wide and three deep, 0.28 apart along the elevator's axes.
            // Item 0 gets column −2 and row −1, and item 7 gets 7 % 5 − 2 = 0 and 7 / 5 − 1 = 0,
            // which is the center spot.
            Vector3 slot = round.elevatorTransform.right * ((i % 5 - 2) * 0.28f) +
                           round.elevatorTransform.forward * ((i / 5 - 1) * 0.28f);
            ulong itemId = items[i].NetworkObjectId;
            Vector3 target = origin + slot;
            result.WriteValueSafe(ref itemId); result.WriteValueSafe(ref target);
        }
        // Broadcast also applies the message locally, so the server moves the items through the
        // same path as the clients.
        Broadcast(result);
    }
    static void Reject(ulong recipient, ulong id, byte reason) {
        using FastBufferWriter writer = Writer();
        byte kind = Rejected;
        writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref id); writer.WriteValueSafe(ref reason);
        SendOne(recipient, writer);
    }
    static void SendOne(ulong recipient, FastBufferWriter writer) {
        NetworkManager manager = NetworkManager.Singleton;
        // A recipient that is this machine is handled in place, and the server id is passed so
        // that OnApply's sender check accepts it.
        if (recipient == manager.LocalClientId) {
            using FastBufferReader local = new(writer, Allocator.Temp);
            OnApply(NetworkManager.ServerClientId, local);
        } else manager.CustomMessagingManager.SendNamedMessage(ApplyName, recipient, writer, NetworkDelivery.ReliableSequenced);
    }
    static void Broadcast(FastBufferWriter writer) {
        NetworkManager manager = NetworkManager.Singleton;
        // Every other connected client gets the bytes over the network, and then the local machine
        // applies the same bytes.
        foreach (ulong id in manager.ConnectedClientsIds)
            if (id != manager.LocalClientId)
                manager.CustomMessagingManager.SendNamedMessage(ApplyName, id, writer, NetworkDelivery.ReliableSequenced);
        using FastBufferReader local = new(writer, Allocator.Temp);
        OnApply(NetworkManager.ServerClientId, local);
    }

    static void OnApply(ulong sender, FastBufferReader reader) {
        // Anything not sent by the server is dropped, so clients cannot send apply messages to one
        // another.
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong id);
        CollectorItem collector = Find<CollectorItem>(id); if (collector == null) return;
        if (kind == Rejected) {
            reader.ReadValueSafe(out byte reason);
            // Reasons that have no text of their own, Empty among them, fall back to the
            // empty-cart tip.
            string message = reason switch {
                CollectorRules.Reason.MissingCart => "Push your cart to the Collector to hand over its load.",
                CollectorRules.Reason.ShipFull => "The ship is full. Make space before sending these items.",
                CollectorRules.Reason.Staging => "Wait for the last item to settle.",
                CollectorRules.Reason.Unhandleable => "Only one-handed items can be loaded.",
                CollectorRules.Reason.TooMany => "This Collector already has 15 items.",
                CollectorRules.Reason.DistantPlayer => "Move closer to the Collector.",
                CollectorRules.Reason.Delivered => "This Collector has already delivered its load.",
                _ => "Your cart is empty.",
            };
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Collector", message, false, false, "LC_Collector");
            return;
        }
        if (kind == State) {
            reader.ReadValueSafe(out bool delivered);
            reader.ReadValueSafe(out int count);
            // A count outside 0 to 15 ends handling before the used flag or any item is changed.
            if (count < 0 || count > 15) return;
            collector.used = delivered;
            if (delivered) collector.visual?.SetState(2);
            for (int i = 0; i < count; i++) {
                reader.ReadValueSafe(out ulong itemId);
                reader.ReadValueSafe(out Vector3 position);
                GrabbableObject loadedItem = Find<GrabbableObject>(itemId);
                // Items now held by a player or an enemy are skipped, so they are not pulled out
                // of a hand.
                if (loadedItem == null || loadedItem.isHeld || loadedItem.isHeldByEnemy) continue;
                loadedItem.parentObject = null;
                // Because worldPositionStays is false, the local position that was sent places the
                // item relative to the Collector, and the fall start and target are set to that
                // same spot.
                loadedItem.transform.SetParent(collector.transform, false);
                loadedItem.transform.localPosition = position;
                loadedItem.startFallingPosition = position;
                loadedItem.targetFloorPosition = position;
                loadedItem.fallTime = 1f;
            }
            return;
        }
        if (kind == Approved) {
            reader.ReadValueSafe(out ulong cartId); reader.ReadValueSafe(out Vector3 position);
            GrabbableObject cart = Find<GrabbableObject>(cartId);
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // The cart is dropped onto the Collector only while this player still holds that exact
            // cart and the Collector is unused.
            if (cart == null || local == null || local.currentlyHeldObjectServer != cart ||
                !cart.isHeld || collector.used) return;
            local.DiscardHeldObject(true, collector.Net, position, false); return;
        }
        if (kind == StageFx) {
            // Each staging effect takes a new generation number, so an older timer cannot reset
            // the visual after a newer staging effect or a delivery.
            if (!collector.used) collector.StartCoroutine(PlayStaging(collector, ++collector.visualGeneration));
            return;
        }
        if (kind == Delivered) {
            reader.ReadValueSafe(out int count);
            if (count < 1 || count > 15) return;
            // Raising the generation and stopping the coroutines cancels any staging timer that is
            // still running before the delivery effect starts.
            collector.used = true; collector.visualGeneration++; collector.StopAllCoroutines();
            for (int i = 0; i < count; i++) {
                reader.ReadValueSafe(out ulong itemId); reader.ReadValueSafe(out Vector3 target);
                GrabbableObject item = Find<GrabbableObject>(itemId);
                if (item != null) {
                    // Items still flagged as held on this client are handed to a waiting coroutine
                    // instead of being moved out of a hand.
                    if (item.isHeld) collector.StartCoroutine(WaitAndPutInShip(item, target));
                    else PutInShip(item, target);
                }
            }
            collector.StartCoroutine(PlayDelivery(collector));
            return;
        }
        if (kind == Release) {
            StartOfRound round = StartOfRound.Instance;
            // Contents keep their world position when they move to the props container, so they
            // stay in place when the Collector despawns.
            if (round != null && round.propsContainer != null)
                foreach (GrabbableObject item in collector.Contents())
                    item.transform.SetParent(round.propsContainer, true);
        }
    }
    static IEnumerator WaitAndPutInShip(GrabbableObject item, Vector3 target) {
        // The wait uses real time, so changes to the game clock's scale do not stretch the
        // five-second limit.
        float until = Time.realtimeSinceStartup + 5f;
        while (item != null && item.isHeld && Time.realtimeSinceStartup < until) yield return null;
        if (item != null && !item.isHeld) PutInShip(item, target);
        else Plugin.Log.LogWarning("Collector delivery: item was still held on this client after five seconds.");
    }
    static void PutInShip(GrabbableObject item, Vector3 target) {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null || item.isHeld) return;
        Transform elevator = round.elevatorTransform;
        // The item starts 0.35 above its target and falls onto it. Both points are turned into
        // elevator-local positions because the item is now a child of the elevator.
        Vector3 offset = target + Vector3.up * 0.35f;
        item.parentObject = null;
        item.transform.SetParent(elevator, true);
        item.transform.position = offset;
        item.startFallingPosition = elevator.InverseTransformPoint(offset);
        item.targetFloorPosition = elevator.InverseTransformPoint(target);
        item.floorYRot = -1;
        item.fallTime = 0f;
        item.hasHitGround = false; item.reachedFloorTarget = false;
        item.EnablePhysics(true);
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (local != null) local.SetItemInElevator(true, true, item);
        // Scrap is added to this round's collection only if it did not carry over from earlier
        // rounds and the ship is not in its ship phase.
        if (RoundManager.Instance != null && item.itemProperties != null && item.itemProperties.isScrap &&
            !item.scrapPersistedThroughRounds && !round.inShipPhase)
            RoundManager.Instance.CollectNewScrapForThisRound(item);
    }
    static IEnumerator PlayStaging(CollectorItem collector, int generation) {
        // State 1 shows for 2.5 seconds, and the visual returns to 0 only if no delivery and no
        // newer staging effect happened in the meantime.
        collector.visual?.SetState(1); yield return new WaitForSeconds(2.5f);
        if (collector != null && !collector.used && collector.visualGeneration == generation) collector.visual?.SetState(0);
    }
    static IEnumerator PlayDelivery(CollectorItem collector) {
        collector.visual?.SetState(1); yield return new WaitForSeconds(2.5f);
        if (collector != null) collector.visual?.SetState(2);
    }

    /// <summary>
    /// Broadcasts Release so that every machine frees the contents, then despawns the Collector
    /// half a second later.
    /// </summary>
    internal static void ReleaseAndDespawn(CollectorItem collector) {
        using (FastBufferWriter writer = Writer()) {
            byte kind = Release; ulong collectorId = collector.Net.NetworkObjectId;
            writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref collectorId);
            Broadcast(writer);
        }
        collector.StartCoroutine(DespawnAfterRelease(collector));
    }
    static IEnumerator DespawnAfterRelease(CollectorItem collector) {
        yield return new WaitForSeconds(.5f);
        // Skips a Collector that was destroyed or already despawned during the delay.
        if (collector != null && collector.Net != null && collector.Net.IsSpawned) collector.Net.Despawn();
    }
}
