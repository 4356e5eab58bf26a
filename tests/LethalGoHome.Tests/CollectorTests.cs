/*
 * Integration tests that drive the game host through the Collector's life on a moon and in orbit.
 * Collectors appear on landing according to the level's risk, its weather and the config rolls,
 * and leave with the ship. Pushing a loaded cart to a Collector sends its items into the ship
 * room, and the host refuses deliveries it cannot serve, explaining why in a tip. The tests share
 * global state (Round, the local player, config entries, ship capacity); each test saves what it
 * changes and restores it in finally. Each test calls Game.Start first and uses Land before any
 * work on a moon. The helpers stand in for the player by teleporting, aiming the camera and
 * tapping keys; Round, Me, Press, Aim, Spawn and Grab are reused by the looks tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>The Collector on the moons: spawning on landing, the trade at it, and the host's refusals.</summary>
    public class CollectorTests
    {
        internal static StartOfRound Round => StartOfRound.Instance;
        internal static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
        /// <summary>
        /// Refusals from CollectorNetwork.RequestDelivery are read back from the HUD tips panel
        /// body.
        /// </summary>
        static string Tip => HUDManager.Instance.tipsPanelBody.text;

        /// <summary>
        /// The inside count is Collectors below y -100 and the outside count is those above y -1;
        /// the total must also match, so a Collector between the two heights fails the assertion.
        /// </summary>
        [Theory]
        [InlineData("S", LevelWeatherType.Rainy, true, 1f, 1f, 3, 0)]  // S with weather: three slots, all inside
        [InlineData("S+", LevelWeatherType.None, true, 1f, 0f, 0, 1)]  // S without weather: one slot, outside
        [InlineData("B", LevelWeatherType.Rainy, true, 0f, 1f, 0, 0)]  // every slot's roll fails
        [InlineData("S", LevelWeatherType.Rainy, false, 1f, 1f, 0, 0)] // Collector/Enabled off
        public void CollectorsSpawnOnLandingAndLeaveWithTheShip(string risk, LevelWeatherType weather, bool enabled,
            float chance, float indoor, int inside, int outside)
        {
            Game.Start();
            // Level 2's risk and weather are overwritten for the test and restored in finally,
            // together with the current level id.
            SelectableLevel level = Round.levels[2];
            int levelId = Round.currentLevelID;
            (string risk0, LevelWeatherType weather0) = (level.riskLevel, level.currentWeather);
            (bool enabled0, float chance0, float indoor0) = (CartConfig.CollectorEnabled.Value,
                CartConfig.CollectorSpawnChance.Value, CartConfig.CollectorIndoorChance.Value);
            try
            {
                (level.riskLevel, level.currentWeather) = (risk, weather);
                CartConfig.CollectorEnabled.Value = enabled;
                CartConfig.CollectorSpawnChance.Value = chance;
                CartConfig.CollectorIndoorChance.Value = indoor;
                // The level and config are set before ChangeLevel and Land, so the landing already
                // sees them. For example, "S", Rainy, chance 1, indoor 1 must give (3, 0, 3).
                Round.ChangeLevel(2);
                Land(2.5f);
                CollectorItem[] all = Object.FindObjectsOfType<CollectorItem>();
                Assert.Equal((inside, outside, inside + outside), (all.Count(c => c.transform.position.y < -100f),
                    all.Count(c => c.transform.position.y > -1f), all.Length));
                // Ending the round must remove every CollectorItem.
                Leave();
                Assert.Empty(Object.FindObjectsOfType<CollectorItem>());
            }
            finally
            {
                // This runs again here so that an assertion that failed before the first Leave
                // still returns the ship to orbit for the next test.
                Leave();
                (level.riskLevel, level.currentWeather) = (risk0, weather0);
                Round.ChangeLevel(levelId);
                CartConfig.CollectorEnabled.Value = enabled0;
                CartConfig.CollectorSpawnChance.Value = chance0;
                CartConfig.CollectorIndoorChance.Value = indoor0;
            }
        }

        [Fact]
        public void PushingALoadedCartToTheCollectorSendsTheLoadToTheShip()
        {
            Game.Start();
            var spawned = new List<GrabbableObject>();
            CollectorItem col = null;
            try
            {
                Land(3f);
                // The Collector sits at x -24 facing +x. StandBefore(at, 3) later puts the player
                // at x -21, looking toward -x at it.
                Vector3 at = new Vector3(-24f, 0f, 0f);
                col = SpawnCollector(at, Vector3.right);
                Me.TeleportPlayer(new Vector3(-18f, 0f, 0f), true, 270f);
                var cart = (ShoppingCartItem)Spawn(CartPrefab.Prefab, new Vector3(-19.5f, 0f, 1.5f), spawned);
                // The loot lies in a row at z -1, -1.6 and -2.2, worth 30, 40 and 50, so the
                // delivery below must add 120 to the level's collected scrap.
                List<GrabbableObject> loot = Loot(new Vector3(-19.5f, 0f, -1f), spawned, "Metal sheet", "Toy robot", "Small fanfare horn");
                GameHost.Run(1f);

                // An item in the hand is refused: E does nothing, the tip asks for a cart, a drop stays on the ground.
                Grab(loot[2]);
                StandBefore(at, 3f);
                // The aim point is 1.15 units above the Collector's origin, the height every test
                // uses to look at its trigger.
                Aim(at + Vector3.up * 1.15f);
                Press(Key.E);
                Assert.Same(loot[2], Me.currentlyHeldObjectServer);
                Assert.False(col.trigger.interactable);
                Assert.Equal("Push your cart here to send its load", col.trigger.disabledHoverTip);
                // G drops the horn, and the drop must neither stay held nor be parented to the
                // Collector, which then still holds nothing.
                Press(Key.G);
                GameHost.Run(1f);
                Assert.False(loot[2].isHeld || loot[2].transform.parent == col.transform);
                Assert.Empty(col.Contents());

                foreach (GrabbableObject g in loot) PutInCart(g, cart);
                Assert.Equal(3, cart.ContentCount);
                Push(cart, at);
                Assert.True(col.trigger.interactable);
                Assert.StartsWith("Send 3 items from your cart to the ship", col.trigger.hoverTip);

                // The counter is taken before the delivery so that only the delivered items'
                // values are compared.
                int collected = RoundManager.Instance.scrapCollectedInLevel;
                Aim(at + Vector3.up * 1.15f);
                Press(Key.E);
                GameHost.Run(1f);
                Bounds ship = Round.shipInnerRoomBounds.bounds;
                // The 0.1 lift keeps an item resting on the ship floor inside the ship's bounds.
                Assert.All(loot, g => Assert.True(g.transform.parent == Round.elevatorTransform && g.isInShipRoom && g.isInElevator
                    && ship.Contains(g.transform.position + Vector3.up * 0.1f), g.itemProperties.itemName + " at " + g.transform.position));
                Assert.Equal(0, cart.ContentCount);
                Assert.Equal(loot.Sum(g => g.scrapValue), RoundManager.Instance.scrapCollectedInLevel - collected);
                Assert.True(col.used && !col.trigger.interactable);
                Assert.Equal("Collector already used", col.trigger.disabledHoverTip);

                // A player whose view still shows the waiting Collector asks for its state from the ship (far
                // away) and gets it: the Collector shows itself full.
                Press(Key.G);
                // The player goes back to the ship, far from the Collector. Forcing visual state 0
                // makes the Collector look and sound empty again, which stands for a client with
                // an outdated view.
                Me.TeleportPlayer(Round.playerSpawnPositions[0].position);
                col.visual.SetState(0);
                Assert.Contains("collector_empty", col.GetComponent<AudioSource>().clip.name);
                CollectorNetwork.RequestState(col);
                // After two ticks the answer has arrived: the Collector is still used and plays
                // its full clip.
                GameHost.Tick(2);
                Assert.True(col.used);
                Assert.Contains("collector_full", col.GetComponent<AudioSource>().clip.name);
            }
            finally
            {
                Cleanup(spawned, col);
                Leave();
            }
        }

        [Fact]
        public void TheHostRefusesDeliveriesItCannotServe()
        {
            Game.Start();
            var spawned = new List<GrabbableObject>();
            CollectorItem col = null;
            // The ship capacity is restored both after the full-ship check and in finally.
            int capacity = Round.maxShipItemCapacity;
            try
            {
                // In orbit, in the ship (where Debug/CollectorSpawnInShip puts one).
                Vector3 at = new Vector3(-5f, 0f, 0f);
                col = SpawnCollector(at, Vector3.right);
                var cart = (ShoppingCartItem)Spawn(CartPrefab.Prefab, new Vector3(0f, 0f, 1.5f), spawned);
                GameHost.Run(1f);
                StandBefore(at, 3f);
                // With no cart held, the request is refused with the push hint.
                CollectorNetwork.RequestDelivery(col);
                Assert.Equal("Push your cart to the Collector to hand over its load.", Tip);

                Push(cart, at);
                Assert.Equal((false, "Your cart is empty"), (col.trigger.interactable, col.trigger.disabledHoverTip));
                CollectorNetwork.RequestDelivery(col);
                Assert.Equal("Your cart is empty.", Tip);

                // G lets go of the empty cart, so the loot can be spawned and loaded.
                Press(Key.G);
                GameHost.Run(1f);
                List<GrabbableObject> loot = Loot(new Vector3(2f, 0f, 1.5f), spawned, "Metal sheet", "Toy robot");
                GameHost.Run(1f);
                foreach (GrabbableObject g in loot) PutInCart(g, cart);
                Push(cart, at);
                // One free slot for two items, so the delivery is refused and both items stay in
                // the cart.
                Round.maxShipItemCapacity = Round.currentShipItemCount + 1;
                Aim(at + Vector3.up * 1.15f);
                Press(Key.E);
                Assert.Equal("The ship is full. Make space before sending these items.", Tip);
                Assert.Equal(2, cart.ContentCount);
                Round.maxShipItemCapacity = capacity;

                // x 3 is eight units from the Collector, too far for a delivery.
                Me.TeleportPlayer(new Vector3(3f, 0f, 0f), true, 90f);
                GameHost.Run(0.5f);
                CollectorNetwork.RequestDelivery(col);
                Assert.Equal("Move closer to the Collector.", Tip);
                Assert.False(col.used);

                // Delivered in orbit: the items go to the ship but count toward no round.
                int collected = RoundManager.Instance.scrapCollectedInLevel;
                Push(cart, at);
                Aim(at + Vector3.up * 1.15f);
                Press(Key.E);
                GameHost.Run(1f);
                Assert.True(col.used);
                Assert.All(loot, g => Assert.Same(Round.elevatorTransform, g.transform.parent));
                Assert.Equal(collected, RoundManager.Instance.scrapCollectedInLevel);
                CollectorNetwork.RequestDelivery(col);
                Assert.Equal("This Collector has already delivered its load.", Tip);
            }
            finally
            {
                Round.maxShipItemCapacity = capacity;
                Cleanup(spawned, col);
            }
        }

        // ------------------------------------------------------------------ helpers

        static void Land(float seconds)
        {
            // Callers pass 2.5 to 3 seconds, long enough for the ship to land before the
            // assertion.
            Round.StartGame();
            GameHost.Run(seconds);
            Assert.True(Round.shipHasLanded);
        }

        static void Leave()
        {
            // Waits at most 900 ticks for the ship phase and asserts nothing, so it can be called
            // when no round is running.
            Round.EndGameServerRpc(0);
            for (int i = 0; i < 900 && !Round.inShipPhase; i++) GameHost.Tick();
        }

        internal static void Press(Key key)
        {
            // A tick after the press and another after the release give the input system one frame
            // with the key down and one with it up.
            Keyboard.current.Press(key);
            GameHost.Tick();
            Keyboard.current.Release(key);
            GameHost.Tick();
        }

        internal static void Aim(Vector3 point)
        {
            // Only the gameplay camera turns, not the player's body; a point at the camera's own
            // position gives a zero look direction.
            Transform cam = Me.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(point - cam.position);
        }

        static CollectorItem SpawnCollector(Vector3 at, Vector3 facing)
        {
            // Spawn(true) ties the Collector to the scene, and two ticks let it finish setting up
            // before the test reads its component.
            GameObject go = Object.Instantiate(CollectorPrefab.Prefab, at, Quaternion.LookRotation(facing));
            go.GetComponent<NetworkObject>().Spawn(true);
            GameHost.Tick(2);
            return go.GetComponent<CollectorItem>();
        }

        internal static GrabbableObject Spawn(GameObject prefab, Vector3 at, List<GrabbableObject> spawned)
        {
            // Items appear 0.4 units above the point, under the props container. Spawn(false)
            // keeps them out of scene destruction, and each is recorded in spawned for Cleanup.
            GameObject go = Object.Instantiate(prefab, at + Vector3.up * 0.4f, Quaternion.identity, Round.propsContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0f;
            go.GetComponent<NetworkObject>().Spawn(false);
            spawned.Add(g);
            return g;
        }

        /// <summary>Scrap in a row along -z, worth 30, 40, 50, ...</summary>
        static List<GrabbableObject> Loot(Vector3 at, List<GrabbableObject> spawned, params string[] names)
        {
            var loot = new List<GrabbableObject>();
            for (int i = 0; i < names.Length; i++)
            {
                // First throws if no item in the game's list has this name.
                Item item = Round.allItemsList.itemsList.First(x => x.itemName == names[i]);
                GrabbableObject g = Spawn(item.spawnPrefab, at - new Vector3(0f, 0f, 0.6f * i), spawned);
                // i = 0, 1, 2 gives values 30, 40 and 50.
                g.SetScrapValue(30 + 10 * i);
                loot.Add(g);
            }
            return loot;
        }

        internal static void Grab(GrabbableObject g)
        {
            // The player stands 1.2 units on the item's +x side, turned by 270 degrees toward it,
            // before aiming and pressing E.
            Me.TeleportPlayer(g.transform.position + new Vector3(1.2f, 0f, 0f), true, 270f);
            GameHost.Tick();
            Aim(g.transform.position);
            Press(Key.E);
            GameHost.Run(0.5f);
            Assert.Same(g, Me.currentlyHeldObjectServer);
        }

        /// <summary>Picks the item up and drops it (G) while looking into the cart.</summary>
        static void PutInCart(GrabbableObject g, ShoppingCartItem cart)
        {
            Grab(g);
            Me.TeleportPlayer(cart.transform.position + new Vector3(1.5f, 0f, 0f), true, 270f);
            GameHost.Tick();
            // The drop point is 0.5 units above the cart's origin in the cart's own space. After
            // 0.6 seconds the item must sit under the cart in the hierarchy.
            Aim(cart.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)));
            Press(Key.G);
            GameHost.Run(0.6f);
            Assert.Same(cart, g.GetComponentInParent<ShoppingCartItem>());
        }

        static void StandBefore(Vector3 collector, float distance)
        {
            // A yaw of 270 faces the player toward -x, at the Collector. The half second lets the
            // trigger update its state.
            Me.TeleportPlayer(collector + new Vector3(distance, 0f, 0f), true, 270f);
            GameHost.Run(0.5f);
        }

        /// <summary>Takes the cart's handle from behind, then pushes it up to the Collector (on its +x side).</summary>
        static void Push(ShoppingCartItem cart, Vector3 collector)
        {
            if (!cart.isHeld)
            {
                // The player stands 1.75 units behind the cart along its local -z, facing its
                // heading. The handle is aimed at 0.85 of the configured cart height, 0.73 units
                // behind the cart's origin.
                Me.TeleportPlayer(cart.transform.TransformPoint(new Vector3(0f, 0f, -1.75f)), true, cart.transform.eulerAngles.y);
                GameHost.Tick();
                Aim(cart.transform.TransformPoint(new Vector3(0f, 0.85f * CartConfig.CartHeight.Value, -0.73f)));
                Press(Key.E);
                GameHost.Run(1f);
                Assert.Same(Me, cart.playerHeldBy);
            }
            // Whether or not the handle was already held, the player then goes to 3 units before
            // the Collector with the cart.
            StandBefore(collector, 3f);
            GameHost.Run(0.5f);
        }

        static void Cleanup(List<GrabbableObject> spawned, CollectorItem col)
        {
            // At most four discards, so a hand that never empties cannot hang the test.
            for (int i = 0; i < 4 && Me.isHoldingObject; i++) Me.DiscardHeldObject();
            Me.TeleportPlayer(Round.playerSpawnPositions[0].position);
            // Items already destroyed or despawned by the test are skipped.
            foreach (GrabbableObject g in spawned)
                if (g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
            if (col != null && col.Net != null && col.Net.IsSpawned) col.Net.Despawn(true);
            GameHost.Tick(2);
        }
    }
}
