/*
 * Runs two in-game self-test coroutines that report results through Check and Fail and take
 * screenshots through Shot. The first resets the cart magnet to unowned and buys it through the
 * terminal. It then checks where the magnet hangs, and that a loaded cart far from the door is
 * left alone while one pushed near the door is pulled aboard with its loot counted. The second
 * needs the player already pushing a jet turbine cart: it loads the cart, spawns a Collector ahead
 * of it and checks that interacting sends the load to the ship. The magnet test clears the saved
 * ownership key and the static owned flag at both its start and its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Drives the whole magnet scenario over several frames; each step waits on physics and
        /// network timing before checking.
        /// </summary>
        private static IEnumerator MagnetTest(GameNetcodeStuff.PlayerControllerB p)
        {
            var sor = StartOfRound.Instance;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null || sor.shipDoorNode == null)
            {
                Fail("cart magnet", "no terminal or ship door");
                yield break;
            }

            // Empties the player's hands so the cart can be grabbed later.
            if (p.isHoldingObject) { p.DiscardHeldObject(false); yield return new WaitForSeconds(0.8f); }

            var save = GameNetworkManager.Instance.currentSaveFileName;
            // Deletes the saved key and clears the private static flag so the purchase starts from
            // an unowned state; any failure from the delete is ignored.
            try { ES3.DeleteKey("LGH_CartMagnet", save); } catch { }
            AccessTools.Field(typeof(CartMagnet), "owned").SetValue(null, false);
            // Gives enough credits to buy the magnet as long as MagnetPrice is at most 1000.
            terminal.groupCredits = 1000;

            var info = TypeMagnet(terminal, "cart magnet");
            Check("CART MAGNET shows the details", info.Contains("Install for $" + CartConfig.MagnetPrice.Value) && info.Contains("BUY CART MAGNET"), info.Replace("\n", " ").Trim());

            var creditsBefore = terminal.groupCredits;
            var bought = TypeMagnet(terminal, "buy cart magnet");
            // Gives the purchase time to take effect before ownership and the ship model are read.
            yield return new WaitForSeconds(0.8f);
            var owned = (bool)AccessTools.Field(typeof(CartMagnet), "owned").GetValue(null);
            var magnetVisual = sor.elevatorTransform.Find("CartMagnetVisual");
            Check("BUY CART MAGNET installs it on the ship",
                bought.Contains("Purchase requested") && owned && terminal.groupCredits == creditsBefore - CartConfig.MagnetPrice.Value && magnetVisual != null,
                $"owned {owned}, credits {creditsBefore} -> {terminal.groupCredits}, magnet on the ship: {magnetVisual != null}");
            Check("the terminal says it is already installed", TypeMagnet(terminal, "cart magnet").Contains("Already installed"), "");

            if (magnetVisual != null)
            {
                var room = sor.shipInnerRoomBounds.bounds;
                // Horizontal direction from the ship room's centre out through the door, used to
                // measure how far past the wall the magnet sits.
                var doorOut = Flat(sor.shipDoorNode.position - room.center).normalized;
                Log($"Magnet at {magnetVisual.position}, door {sor.shipDoorNode.position}, room {room.min} to {room.max}, outside the room {!room.Contains(magnetVisual.position)}");
                // The detail is the magnet's distance along doorOut minus the room's half-size
                // projected onto that direction. For example, with doorOut (1,0,0), extents.x 3
                // and the magnet 4.2 m out along x, it reads 1.20 m outside the wall.
                Check("the magnet hangs outside the ship", !room.Contains(magnetVisual.position),
                    $"{Vector3.Dot(magnetVisual.position - room.center, doorOut) - (Mathf.Abs(doorOut.x) * room.extents.x + Mathf.Abs(doorOut.z) * room.extents.z):0.00} m outside the wall, {magnetVisual.position.y - room.min.y:0.00} m above the ship floor");
                // Probes a 0.35 m sphere on all layers, ignoring triggers, the magnet's own child
                // colliders and layer 22; the names are de-duplicated for the report.
                var buried = UnityEngine.Physics.OverlapSphere(magnetVisual.position, 0.35f, ~0, QueryTriggerInteraction.Ignore).Where(
                    c => !c.transform.IsChildOf(magnetVisual) && c.gameObject.layer != 22 && !c.isTrigger).Select(c => c.name).Distinct().ToArray();
                Check("the magnet isn't buried in the ship's hull", buried.Length == 0, buried.Length == 0 ? "clear" : "inside: " + string.Join(", ", buried));
                // The camera sits 3.5 m out past the magnet, 1.2 m to the side and 1.6 m lower,
                // looking at it.
                yield return Shot("17_cart_magnet",
                    () => magnetVisual.position + doorOut * 3.5f + Vector3.Cross(Vector3.up, doorOut) * 1.2f - Vector3.up * 1.6f,
                    () => magnetVisual.position, p);
            }

            var door = sor.shipDoorNode.position;
            var outward = Flat(door - sor.shipInnerRoomBounds.bounds.center).normalized;
            // Places the cart 12 m out from the door, then snaps it to the ground with a 20 m ray
            // cast down from 6 m above.
            var far = door + outward * 12f;
            if (Physics.Raycast(far + Vector3.up * 6f, Vector3.down, out var floorHit, 20f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                far = floorHit.point;
            // Turns the cart to face back toward the ship.
            var cart = SpawnLoose(CartPrefab.Prefab, far, Quaternion.LookRotation(-outward).eulerAngles.y) as ShoppingCartItem;
            yield return new WaitForSeconds(1.5f);
            var loot = new List<GrabbableObject>();
            foreach (var name in new[] { "Juice pouch", "Lightbulb" })
            {
                var item = sor.allItemsList.itemsList.FirstOrDefault(x => x != null && x.itemName == name);
                if (item == null) continue;
                var scrap = SpawnLoose(item.spawnPrefab, far + Vector3.Cross(Vector3.up, outward) * 1.5f, 0f);
                // Gives each item a known value so the collected-value check later has a floor to
                // compare against; items missing from the item list are skipped.
                scrap.SetScrapValue(41);
                loot.Add(scrap);
            }
            yield return new WaitForSeconds(1.2f);
            // Scoops each item into the cart 0.4 s apart so each lands on the next pile position.
            foreach (var g in loot) { CartNetwork.RequestScoop(cart, g, cart.NextPileLocalPosition(g)); yield return new WaitForSeconds(0.4f); }
            yield return new WaitForSeconds(1.5f);
            // This expects 12 m from the door to be beyond MagnetRange, so the cart must stay
            // unparented from the ship.
            Check("the magnet leaves a cart outside its range alone",
                cart.transform.parent != sor.elevatorTransform && !cart.isInShipRoom,
                $"cart {Vector3.Distance(cart.transform.position, door):0.0} m from the door, in ship {cart.isInShipRoom}, {cart.ContentCount} items in it");

            yield return GrabFromBehind(p, cart);
            var collectedBefore = RoundManager.Instance.scrapCollectedInLevel;
            var mouth = door + outward * 3.5f;
            // The player stands 5.25 m out from the door, facing the ship, so the grabbed cart
            // sits between the player and the door mouth.
            p.TeleportPlayer(mouth + outward * 1.75f, true, Quaternion.LookRotation(-outward).eulerAngles.y);
            var released = false;
            var nextLog = 0f;
            var t = 0f;
            // Polls for up to 6 s, stopping early once the cart is parented to the ship.
            for (; t < 6f && cart.transform.parent != sor.elevatorTransform; t += Time.deltaTime)
            {
                // Latches true if the cart is ever not held during the wait, which shows the
                // magnet took it from the pusher.
                released |= !cart.isHeld;
                // Logs the cart state every 0.5 s of test time, not every frame.
                if (t >= nextLog)
                {
                    nextLog += 0.5f;
                    Log($"  magnet t={t:0.0}: cart {Vector3.Distance(cart.transform.position, door):0.00} m from the door (range {CartConfig.MagnetRange.Value}), held {cart.isHeld}, in ship {cart.isInShipRoom}, parent {(cart.transform.parent != null ? cart.transform.parent.name : "none")}, pos {cart.transform.position}, door {door}, ship items {sor.currentShipItemCount}/{sor.maxShipItemCapacity}, landed {sor.shipHasLanded}, leaving {sor.shipIsLeaving}, shipPhase {sor.inShipPhase}, spawned {cart.NetworkObject.IsSpawned}, in AllCarts {ShoppingCartItem.AllCarts.Contains(cart)}");
                }
                yield return null;
            }
            yield return new WaitForSeconds(1.5f);
            var shipRoom = sor.shipInnerRoomBounds.bounds;
            // Besides the parent and flag, a point 0.2 m above the cart must lie inside the room
            // bounds.
            var placed = cart.transform.parent == sor.elevatorTransform && cart.isInShipRoom && shipRoom.Contains(cart.transform.position + Vector3.up * 0.2f);
            Check("near the door the magnet pulls the cart aboard",
                placed && released && !cart.isHeld && !p.isHoldingObject,
                $"after {t:0.0} s: in ship {cart.isInShipRoom}, inside the ship room {shipRoom.Contains(cart.transform.position + Vector3.up * 0.2f)}, pusher let go {released}");

            // Counts loot still sitting in this cart and marked as in the ship room.
            var onboard = loot.Count(g => g != null && g.GetComponentInParent<ShoppingCartItem>() == cart && g.isInShipRoom);
            var collected = RoundManager.Instance.scrapCollectedInLevel - collectedBefore;
            // Collected value must rise by at least the loot total; for example, two items at 41
            // need +82 or more.
            Check("the cart's loot comes aboard and counts as collected", onboard == loot.Count && collected >= loot.Sum(g => g.scrapValue),
                $"{onboard}/{loot.Count} items in the cart in the ship, collected value +${collected}");
            yield return Shot("17b_magnet_cart_aboard",
                () => sor.playerSpawnPositions[0].position + Vector3.up * 1.7f,
                () => cart.transform.position, p);

            // Restores the unowned state so later tests and the save are not left with the magnet
            // bought.
            try { ES3.DeleteKey("LGH_CartMagnet", save); } catch { }
            AccessTools.Field(typeof(CartMagnet), "owned").SetValue(null, false);
        }

        /// <summary>
        /// Expects the player to be pushing this turbine cart already; otherwise it fails at once.
        /// </summary>
        private static IEnumerator TurbineCollectorTest(GameNetcodeStuff.PlayerControllerB p, ShoppingCartItem cart)
        {
            var sor = StartOfRound.Instance;
            if (cart == null || !cart.isHeld || cart.playerHeldBy != p || cart.Reactor == null)
            {
                Fail("Collector works with the jet turbine cart", $"not pushing the turbine cart (held {cart != null && cart.isHeld}, turbine {cart != null && cart.Reactor != null})");
                yield break;
            }
            // Waits up to 6 s for thrust and any remaining burn to end so the cart is stationary
            // for loading.
            for (var t = 0f; t < 6f && (cart.IsThrusting || cart.BurnLeft > 0f); t += Time.deltaTime) yield return null;
            yield return new WaitForSeconds(0.8f);
            var items = sor.allItemsList.itemsList;
            var fwd = Flat(cart.transform.forward).normalized;
            var loot = new List<GrabbableObject>();
            foreach (var name in new[] { "Juice pouch", "Curled fanfare horn" })
            {
                var item = items.FirstOrDefault(x => x != null && x.itemName == name);
                if (item == null) continue;
                // Drops the test scrap 0.5 m behind and 1.2 m to the side of the cart.
                var scrap = SpawnLoose(item.spawnPrefab, cart.transform.position - fwd * 0.5f + Vector3.Cross(Vector3.up, fwd) * 1.2f, 0f);
                scrap.SetScrapValue(33);
                loot.Add(scrap);
            }
            yield return new WaitForSeconds(1.5f);
            foreach (var g in loot) { CartNetwork.RequestScoop(cart, g, cart.NextPileLocalPosition(g)); yield return new WaitForSeconds(0.4f); }
            yield return new WaitForSeconds(1f);
            // The refreshed basket contents; these can include items besides the test scrap.
            var load = cart.RefreshContents().ToList();
            Check("turbine cart loaded for the Collector", loot.All(g => load.Contains(g)),
                $"{loot.Count(g => load.Contains(g))}/{loot.Count} test items in the basket, {load.Count} altogether");

            // Puts the Collector 2.6 m ahead of the cart on the ground, found by a 12 m ray cast
            // down from 4 m above.
            var spot = cart.transform.position + fwd * 2.6f;
            if (Physics.Raycast(spot + Vector3.up * 4f, Vector3.down, out var gh, 12f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) spot = gh.point;
            // Faces the Collector back toward the cart; Spawn(true) makes it destroyed with the
            // scene.
            var go = UnityEngine.Object.Instantiate(CollectorPrefab.Prefab, spot, Quaternion.LookRotation(-fwd));
            go.GetComponent<NetworkObject>().Spawn(true);
            var col = go.GetComponent<CollectorItem>();
            yield return new WaitForSeconds(2.5f);
            Aim(p, col.transform.position + Vector3.up * 0.6f);
            yield return new WaitForSeconds(0.5f);
            // The Collector is expected to offer at most 15 items; for example, 2 items give 2 and
            // 20 give 15.
            var expected = Mathf.Min(load.Count, 15);
            Check("riding the turbine cart, the Collector offers to take its load",
                col.trigger.interactable && col.trigger.hoverTip.Contains($"Send {expected} item"),
                $"tip \"{col.trigger.hoverTip}\", interactable {col.trigger.interactable}, standing {CartLift.Current:0.00} m up on the turbine, cart {Vector3.Distance(cart.transform.position, col.transform.position):0.0} m away");
            yield return Shot("16f_collector_turbine_cart",
                () => (cart.transform.position + col.transform.position) * 0.5f + Vector3.Cross(Vector3.up, fwd) * 3.5f + Vector3.up * 2f,
                () => (cart.transform.position + col.transform.position) * 0.5f, p);
            // Invokes the interaction directly, as if the player pressed the key.
            col.trigger.onInteract.Invoke(p);
            yield return new WaitForSeconds(3f);
            var room = sor.shipInnerRoomBounds.bounds;
            // Counts how many of the first expected items are now parented to the ship and inside
            // its room.
            var home = load.Take(expected).Count(g => g != null && g.transform.parent == sor.elevatorTransform && g.isInShipRoom && room.Contains(g.transform.position + Vector3.up * 0.1f));
            // The cart must keep its turbine and stay held by the player after the load is sent.
            Check("[E] sends the turbine cart's load to the ship",
                home == expected && expected > 0 && col.used && cart.Reactor != null && cart.isHeld,
                $"{home}/{expected} in the ship room, {cart.ContentCount} left in the cart, used {col.used}, turbine still fitted {cart.Reactor != null}, still pushing {cart.isHeld}");
        }
    }
}
