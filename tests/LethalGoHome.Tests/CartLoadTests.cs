/*
 * Tests that drive the game with simulated keys, mouse and GameHost ticks, and check how the cart
 * scoops, takes and spills its load, how its seat works and how the magnet pulls it into the ship.
 * xUnit builds a new instance for each test. The constructor starts the game and saves the
 * settings and health that tests change. Dispose releases input, despawns everything Spawn
 * recorded, writes those values back and returns the ship to orbit. Tests that need the moon call
 * Land before spawning anything, so Spawn parents the objects outside the ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalGoHome.Tests
{
    /// <summary>The cart's load: scooping, loading by hand, spilling, taking, the ship, the seat and the magnet.</summary>
    public class CartLoadTests : IDisposable
    {
        /// <summary>
        /// Spawn adds every object here so Dispose can despawn it even when an assertion failed
        /// partway through a test.
        /// </summary>
        readonly List<NetworkObject> spawned = new List<NetworkObject>();
        /// <summary>
        /// Saved before the test changes them; Dispose writes them back so each test starts from
        /// the same settings and player health.
        /// </summary>
        readonly int maxItems, health;
        readonly bool scoopEquipment, spillOnDamage;

        public CartLoadTests()
        {
            Game.Start();
            maxItems = CartConfig.MaxItems.Value;
            scoopEquipment = CartConfig.ScoopEquipment.Value;
            spillOnDamage = CartConfig.SpillOnDamage.Value;
            health = P.health;
        }

        // Hands emptied, what the test spawned gone, settings and health back, the ship in orbit.
        public void Dispose()
        {
            // Released first so a key or the left button a failed test left down doesn't keep
            // walking, charging or dropping during cleanup.
            foreach (Key k in new[] { Key.W, Key.E, Key.G, Key.Space }) Keyboard.current.Release(k);
            Mouse.current.Release(0);
            GameHost.Tick(2);
            // A player still seated is taken out of the seat animation before dropping items and
            // teleporting.
            if (P.currentTriggerInAnimationWith != null) P.currentTriggerInAnimationWith.StopSpecialAnimation();
            P.DropAllHeldItems();
            // Skips entries already destroyed or despawned by the test; Despawn(true) also
            // destroys the GameObject.
            foreach (NetworkObject n in spawned) if (n != null && n.IsSpawned) n.Despawn(true);
            CartConfig.MaxItems.Value = maxItems;
            CartConfig.ScoopEquipment.Value = scoopEquipment;
            CartConfig.SpillOnDamage.Value = spillOnDamage;
            P.health = health;
            var round = StartOfRound.Instance;
            // Tests that landed end the game here and wait up to 600 ticks for the ship phase, so
            // the next test starts in orbit.
            if (!round.inShipPhase)
            {
                round.EndGameServerRpc(0);
                for (int i = 0; i < 600 && !round.inShipPhase; i++) GameHost.Tick();
            }
            P.TeleportPlayer(round.playerSpawnPositions[0].position, true, 0f);
            Look(0f);
            GameHost.Tick(5);
        }

        /// <summary>
        /// Read on every use, so a test that swaps localPlayerController changes what every helper
        /// acts on until it is set back.
        /// </summary>
        static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        static StartOfRound Round => StartOfRound.Instance;

        /// <summary>
        /// The key is held for one tick, then `after` ticks pass so its effect has run before the
        /// caller asserts.
        /// </summary>
        static void Tap(Key key, int after = 10)
        {
            Keyboard.current.Press(key);
            GameHost.Tick();
            Keyboard.current.Release(key);
            GameHost.Tick(after);
        }

        // Moves the mouse until the view points the given degrees below the horizon.
        static void Look(float down)
        {
            // cameraUp counts degrees below the horizon, as the seat test shows when Look(30)
            // gives 30; the vertical move is ten units per degree of difference, e.g. from 0 to 30
            // down it moves by -300.
            Mouse.current.Move(new Vector2(0f, (P.cameraUp - down) * 10f));
            GameHost.Tick();
        }

        // Stands with the feet at a spot and looks at a point.
        static void StandAndLook(Vector3 feet, Vector3 at)
        {
            // Only the horizontal part sets the body's yaw; the pitch comes separately once the
            // camera height is known.
            Vector3 flat = at - feet;
            flat.y = 0f;
            P.TeleportPlayer(feet, true, Quaternion.LookRotation(flat).eulerAngles.y);
            GameHost.Tick();
            Vector3 eye = P.gameplayCamera.transform.position;
            // Pitch is the angle of the height drop over the flat distance, e.g. an eye 1 m above
            // the target at 1.7 m away gives atan(1/1.7), about 30.5 degrees down.
            Look(Mathf.Atan2(eye.y - at.y, flat.magnitude) * Mathf.Rad2Deg);
        }

        T Spawn<T>(GameObject prefab, Vector3 at, float yaw = 0f) where T : Component
        {
            // A point 1 m above the spot is tested against the ship bounds; inside, the object
            // goes under the elevator so it moves with the ship, else under propsContainer.
            Transform parent = Round.shipBounds.bounds.Contains(at + Vector3.up) ? Round.elevatorTransform : Round.propsContainer;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f), parent);
            var no = go.GetComponent<NetworkObject>();
            // Spawned on the network before it is recorded; the returned component is looked up on
            // the same GameObject.
            no.Spawn();
            spawned.Add(no);
            return go.GetComponent<T>();
        }

        GrabbableObject Item(string name, Vector3 at, int value = 10)
        {
            // First throws when no item has this name; the scrap value is set so tests can check
            // collected totals, e.g. 25 + 35 = 60.
            var g = Spawn<GrabbableObject>(Round.allItemsList.itemsList.First(i => i.itemName == name).spawnPrefab, at);
            g.SetScrapValue(value);
            return g;
        }

        /// <summary>
        /// Yaw turns the cart about the vertical: at 90 its forward points to world +x, at 270 to
        /// -x, and its local -x points to world +z at 90.
        /// </summary>
        ShoppingCartItem Cart(Vector3 at, float yaw) => Spawn<ShoppingCartItem>(CartPrefab.Prefab, at, yaw);

        // Stands behind the cart and looks at its handle.
        static void FaceHandle(ShoppingCartItem cart) =>
            StandAndLook(cart.transform.TransformPoint(new Vector3(0f, 0f, -1.75f)), cart.transform.TransformPoint(new Vector3(0f, 0.85f, -0.73f)));

        // Faces the cart's handle and presses E.
        static void TakeHandle(ShoppingCartItem cart)
        {
            FaceHandle(cart);
            // Sixty ticks give the grab time to finish before callers check isHeld.
            Tap(Key.E, 60);
        }

        static void Land()
        {
            // Waits up to 600 ticks for landing; the assertion stops the test rather than letting
            // it run with the ship still in orbit.
            Round.StartGame();
            for (int i = 0; i < 600 && !Round.shipHasLanded; i++) GameHost.Tick();
            Assert.True(Round.shipHasLanded);
        }

        // Takes the item from the floor with E.
        static void Hold(GrabbableObject g)
        {
            // The player stands 1.3 m from the item on the side it already was, at floor height;
            // if the player is right above it, the zero direction puts them on the item.
            Vector3 at = g.transform.position, away = P.transform.position - at;
            away.y = 0f;
            StandAndLook(new Vector3(at.x, 0f, at.z) + away.normalized * 1.3f, at);
            Tap(Key.E, 20);
            // A second Hold puts the first item in another slot rather than replacing it, which
            // the scrap-and-flashlight tests rely on.
            Assert.Equal(g, P.currentlyHeldObjectServer);
        }

        // Stands 1.7 m beside the cart, looks into its basket and drops (G) what is in hand.
        static void DropInto(ShoppingCartItem cart, float side = 1.7f)
        {
            // The aim point is 0.6 m up in the basket; side +1.7 stands at the cart's right and
            // -1.7 at its left.
            StandAndLook(cart.transform.TransformPoint(new Vector3(side, 0f, 0.05f)), cart.transform.TransformPoint(new Vector3(0f, 0.6f, 0.05f)));
            Tap(Key.G, 40);
        }

        /// <summary>
        /// Searching inactive children too, so a hidden scan node reads false instead of being
        /// missed; loaded items are hidden and spilled ones shown again.
        /// </summary>
        static bool Scanned(GrabbableObject g) => g.GetComponentInChildren<ScanNodeProperties>(true).gameObject.activeSelf;

        // On the moon, in a row ahead of the cart: scrap, a two-handed crate, scrap, a flashlight and
        // scrap again, with room for two. Walking pace is 4 m/s; a burst lifts it above 6.
        [Fact]
        public void PushedCartScoopsLooseScrapWithABurstEach()
        {
            Land();
            // Room for two, so the second sheet finds the cart full.
            CartConfig.MaxItems.Value = 2;
            // Yaw 270 points the cart toward -x, down the row of items.
            var cart = Cart(new Vector3(-20f, 0.1f, 0f), 270f);
            var sheet = Item("Metal sheet", new Vector3(-23f, 0.1f, 0f));
            var crate = Item("Big crate", new Vector3(-27f, 0.1f, 0f));
            var robot = Item("Toy robot", new Vector3(-31f, 0.1f, 0.3f));
            var light = Item("Flashlight", new Vector3(-34f, 0.1f, 0f));
            var third = Item("Metal sheet", new Vector3(-36f, 0.1f, -0.2f));
            GameHost.Run(1f);
            TakeHandle(cart);
            Assert.True(cart.isHeld);
            Keyboard.current.Press(Key.W);
            int bursts = 0;
            bool fast = false;
            // W stays down until the player passes x = -38, beyond the last item, or 400 ticks
            // pass.
            for (int i = 0; i < 400 && P.transform.position.x > -38f; i++)
            {
                GameHost.Tick();
                float v = P.thisController.velocity.magnitude;
                // Counts only the tick the speed first crosses 6 m/s, so one burst over many ticks
                // counts once.
                if (!fast && v > 6f) bursts++;
                fast = v > 6f;
            }
            Keyboard.current.Release(Key.W);
            GameHost.Tick(10);
            Assert.Equal(2, cart.ContentCount);
            // One burst per scooped item: the crate is two-handed, the flashlight is equipment and
            // the last sheet meets a full cart.
            Assert.Equal(2, bursts);
            Assert.All(new[] { sheet, robot }, g => Assert.Equal(cart.transform, g.transform.parent));
            Assert.All(new[] { crate, light, third }, g => Assert.NotEqual(cart.transform, g.transform.parent));
        }

        [Fact]
        public void HeldItemDroppedWhileLookingAtTheCartGoesIn()
        {
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 0f);
            var sheet = Item("Metal sheet", new Vector3(3f, 0.1f, 2f), 25);
            GameHost.Run(1f);
            Hold(sheet);
            DropInto(cart);
            Assert.Equal(cart.transform, sheet.transform.parent);
            Assert.False(P.isHoldingObject);
            // RefreshContents lists the sheet alone, so the drop put nothing else in the cart.
            Assert.Equal(new[] { sheet }, cart.RefreshContents());
            GameHost.Run(1f);
            // After a second of physics the sheet rests between the basket's floor and wall tops
            // in the cart's own space.
            Assert.InRange(sheet.transform.localPosition.y, CartPrefab.FloorTop, CartPrefab.WallTop);
        }

        // Three items loaded by hand; pushing, charging (held left button), then hurt.
        [Fact]
        public void HurtWhilePushingCancelsTheChargeAndSpills()
        {
            // At yaw 90 the cart's left faces the items at z = 2.5, so the drops below use side
            // -1.7.
            var cart = Cart(new Vector3(-2f, 0.1f, 0f), 90f);
            var load = new[] { Item("Metal sheet", new Vector3(1f, 0.1f, 2.5f)), Item("Toy robot", new Vector3(2f, 0.1f, 2.5f)), Item("Metal sheet", new Vector3(3f, 0.1f, 2.5f)) };
            GameHost.Run(1f);
            foreach (var g in load) { Hold(g); DropInto(cart, -1.7f); }
            GameHost.Run(0.5f);
            Assert.Equal(3, cart.ContentCount);
            // Loaded items have their scan nodes hidden.
            Assert.DoesNotContain(load, Scanned);
            TakeHandle(cart);
            Mouse.current.Press(0);
            GameHost.Tick(10);
            Assert.True(cart.IsCharging);
            // The hit lands while the button is still held, so the charge must stop without a
            // release.
            P.DamagePlayer(10);
            GameHost.Tick(30);
            Assert.False(cart.IsCharging);
            Mouse.current.Release(0);
            GameHost.Tick(60);
            var spilled = load.Where(g => g.transform.parent != cart.transform).ToList();
            // Some of the three items fall out, but not all.
            Assert.InRange(spilled.Count, 1, 2);
            foreach (var g in spilled)
            {
                // Each spilled item lands 1.2 to 4.5 m from the cart, can be scanned again and
                // stays inside the ship's inner room.
                Assert.InRange(Vector3.Distance(g.transform.position, cart.transform.position), 1.2f, 4.5f);
                Assert.True(Scanned(g));
                Assert.True(Round.shipInnerRoomBounds.bounds.Contains(g.transform.position + Vector3.up * 0.1f));
            }
        }

        // Carrying scrap and a flashlight, E on the handle; then G and E three more times.
        [Fact]
        public void TakingTheCartDropsScrapKeepsToolsAndNeverCopiesIt()
        {
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 90f);
            var sheet = Item("Metal sheet", new Vector3(-3f, 0.1f, 2.5f));
            var light = Item("Flashlight", new Vector3(-2f, 0.1f, 2.5f));
            GameHost.Run(1f);
            Hold(sheet);
            Hold(light);
            // Carts counted before the handle is taken, to show that taking and dropping it adds
            // no copy.
            int carts = UnityEngine.Object.FindObjectsOfType<ShoppingCartItem>().Length;
            TakeHandle(cart);
            GameHost.Run(2f);
            Assert.True(cart.isHeld);
            // Scrap in hand is dropped to take the handle; the flashlight stays in its slot.
            Assert.DoesNotContain(sheet, P.ItemSlots);
            Assert.False(sheet.isHeld);
            Assert.Contains(light, P.ItemSlots);
            // Three G-then-E rounds, each dropping and retaking the same cart.
            for (int i = 0; i < 3; i++)
            {
                Tap(Key.G, 30);
                Assert.False(cart.isHeld);
                Assert.Contains(light, P.ItemSlots);
                TakeHandle(cart);
                Assert.Equal(cart, P.currentlyHeldObjectServer);
            }
            Assert.Equal(carts, UnityEngine.Object.FindObjectsOfType<ShoppingCartItem>().Length);

            // Another local player, gone while its scrap is being dropped, leaves E working.
            Tap(Key.G, 30);
            var me = P;
            FaceHandle(cart);
            // A second player controller is made by reflection at our position, with our facing,
            // so its grab aims at the same handle.
            var other = (PlayerControllerB)AccessTools.Method(typeof(PlayerControllerB), "StandInCreate").Invoke(null, new object[] { "Other", 9UL, 1, me.transform.position });
            other.transform.rotation = me.transform.rotation;
            other.gameplayCamera.transform.localRotation = me.gameplayCamera.transform.localRotation;
            // It carries scrap, so its grab of the cart starts dropping that scrap.
            other.ItemSlots[0] = Item("Toy robot", new Vector3(-3f, 0.1f, -2.5f));
            // Made the local player only while its grab starts, then despawned mid-drop and the
            // real player restored.
            GameNetworkManager.Instance.localPlayerController = other;
            AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject").Invoke(other, null);
            other.NetworkObject.Despawn();
            GameNetworkManager.Instance.localPlayerController = me;
            GameHost.Run(1f);
            // The real player's next E on the handle must still take the cart.
            TakeHandle(cart);
            Assert.True(cart.isHeld);
        }

        // Pushed from the moon through the open door, scooping $25 and $35 on the way.
        [Fact]
        public void CartWheeledIntoTheShipBringsItsLoadIn()
        {
            Land();
            var cart = Cart(new Vector3(-16f, 0.1f, 0f), 90f);
            var a = Item("Metal sheet", new Vector3(-13f, 0.1f, 0f), 25);
            var b = Item("Toy robot", new Vector3(-11f, 0.1f, 0.2f), 35);
            GameHost.Run(1f);
            // Baseline so the assertion below checks only the scooped items' 60.
            int collected = RoundManager.Instance.scrapCollectedInLevel;
            TakeHandle(cart);
            Keyboard.current.Press(Key.W);
            // Pushes toward the ship until the player passes x = -3, at most 400 ticks.
            for (int i = 0; i < 400 && P.transform.position.x < -3f; i++) GameHost.Tick();
            Keyboard.current.Release(Key.W);
            Assert.Equal(2, cart.ContentCount);
            // Both items are hidden from scanning while in the cart.
            Assert.False(Scanned(a) || Scanned(b));
            GameHost.Run(0.5f);
            Assert.True(a.isInShipRoom && b.isInShipRoom);
            Assert.Equal(collected + 60, RoundManager.Instance.scrapCollectedInLevel);
        }

        [Fact]
        public void ESitsInTheCartAndJumpOrEGetsOut()
        {
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 0f);
            GameHost.Run(1f);
            // Same round twice, leaving once with Space and once with E.
            foreach (Key leave in new[] { Key.Space, Key.E })
            {
                // With the cart at the origin and yaw 0, this stands at its right and looks at the
                // seat.
                StandAndLook(new Vector3(1.6f, 0f, 0.05f), cart.transform.TransformPoint(new Vector3(0.6f, 0.75f, 0.05f)));
                Tap(Key.E, 10);
                Assert.Equal(cart.hopTrigger, P.currentTriggerInAnimationWith);
                Assert.Equal(cart.transform, P.transform.parent);
                Assert.True(Vector3.Distance(P.transform.position, cart.seat.position) < 0.1f);
                // While seated, the first control tip offers climbing out.
                Assert.StartsWith("Climb out : ", HUDManager.Instance.controlTipLines[0].text);
                // Seated, the view looks up and down within 60 degrees.
                Look(-70f);
                // Looking 70 degrees up is held at 60; looking 30 down is allowed as asked.
                Assert.Equal(-60f, P.cameraUp, 3);
                Look(30f);
                Assert.Equal(30f, P.cameraUp, 3);
                Tap(leave, 30);
                Assert.Null(P.currentTriggerInAnimationWith);
                Assert.NotEqual(cart.transform, P.transform.parent);
                // The player is put about 1 m to the cart's right after leaving.
                Assert.InRange(cart.transform.InverseTransformPoint(P.transform.position).x, 0.9f, 1.1f);
            }
        }

        // A loaded cart 4 m from the door (first with the player sitting in it), one 12 m out, and
        // one pushed toward the door after the magnet is bought at the terminal.
        [Fact]
        public void OwnedMagnetPullsNearCartsAboard()
        {
            // Credits and save name are kept so the finally block can restore them whether the
            // test passes or fails.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            int credits = terminal.groupCredits;
            string save = GameNetworkManager.Instance.currentSaveFileName;
            try
            {
                Land();
                var near = Cart(new Vector3(-11f, 0.1f, 2f), 90f);
                var far = Cart(new Vector3(-19f, 0.1f, 3f), 90f);
                var sheet = Item("Metal sheet", new Vector3(-12f, 0.1f, -1f), 40);
                GameHost.Run(1f);
                Hold(sheet);
                DropInto(near);
                Assert.Equal(near.transform, sheet.transform.parent);
                int collected = RoundManager.Instance.scrapCollectedInLevel;
                StandAndLook(near.transform.TransformPoint(new Vector3(1.6f, 0f, 0.05f)), near.transform.TransformPoint(new Vector3(0.6f, 0.75f, 0.05f)));
                // Sits in the near cart before the magnet is bought.
                Tap(Key.E);
                terminal.groupCredits = 1000;
                Assert.Contains("Purchase requested", GameHost.Type("buy cart magnet"));
                // The magnet's price is taken from the 1000 credits.
                Assert.Equal(1000 - CartConfig.MagnetPrice.Value, terminal.groupCredits);
                GameHost.Run(1.5f);
                // Nobody is pulled in with the cart: it waits until its rider is out.
                Assert.Equal(near.hopTrigger, P.currentTriggerInAnimationWith);
                Assert.False(near.isInShipRoom);
                // Once the rider climbs out, the waiting cart is pulled aboard within a second.
                Tap(Key.Space);
                GameHost.Run(1f);
                Assert.Equal(Round.elevatorTransform, near.transform.parent);
                Assert.True(near.isInShipRoom && sheet.isInShipRoom);
                Assert.True(Round.shipInnerRoomBounds.bounds.Contains(near.transform.position + Vector3.up * 0.2f));
                // Only the sheet's 40 is added when it is brought in by the magnet.
                Assert.Equal(collected + 40, RoundManager.Instance.scrapCollectedInLevel);
                Assert.False(far.isInShipRoom);
                Assert.NotEqual(Round.elevatorTransform, far.transform.parent);

                var pushed = Cart(new Vector3(-17f, 0.1f, -2f), 90f);
                GameHost.Run(1f);
                TakeHandle(pushed);
                Assert.True(pushed.isHeld);
                Keyboard.current.Press(Key.W);
                // W stays down until the magnet takes the cart from the player's hands, or 300
                // ticks pass.
                for (int i = 0; i < 300 && pushed.isHeld; i++) GameHost.Tick();
                Keyboard.current.Release(Key.W);
                Assert.False(P.isHoldingObject);
                GameHost.Run(1f);
                Assert.Equal(Round.elevatorTransform, pushed.transform.parent);
                Assert.True(pushed.isInShipRoom);
            }
            finally
            {
                // Toggled once, and again if the first toggle returns true, so the magnet ends in
                // the state DebugToggle reports as false.
                if (CartMagnet.DebugToggle()) CartMagnet.DebugToggle();
                // The bought magnet is removed from the save file so it doesn't carry into later
                // tests.
                ES3.DeleteKey("LGH_CartMagnet", save);
                // Credits go back to what they were before the purchase.
                terminal.groupCredits = credits;
            }
        }

        // Each case: a loose item beside a cart in the ship, in the given state, asked to be scooped
        // the way a pushing client asks; the host takes it in only when the rules allow.
        [Theory]
        [InlineData("Metal sheet", false, false, false, false, true)]
        [InlineData("Flashlight", false, false, false, false, false)]
        [InlineData("Flashlight", true, false, false, false, true)]
        [InlineData("Big crate", true, false, false, false, false)]
        [InlineData("Metal sheet", false, true, false, false, false)]
        [InlineData("Metal sheet", false, false, true, false, false)]
        [InlineData("Metal sheet", false, false, false, true, false)]
        public void ScoopTakesOnlyWhatTheRulesAllow(string name, bool equipment, bool inShip, bool falling, bool full, bool taken)
        {
            // Capacity is one, so the full case needs only one other item.
            CartConfig.ScoopEquipment.Value = equipment;
            CartConfig.MaxItems.Value = 1;
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 0f);
            var item = Item(name, new Vector3(2f, 0.1f, 2f));
            var other = Item("Toy robot", new Vector3(-2f, 0.1f, 2f));
            GameHost.Run(1f);
            // Fills the single place with the toy robot before the item under test is asked for.
            if (full) CartNetwork.RequestScoop(cart, other, cart.NextPileLocalPosition(other));
            // Sets both flags to mark the item as already inside the ship.
            item.isInShipRoom = item.isInElevator = inShip;
            // A positive fallTime marks the item as still falling.
            if (falling) item.fallTime = 0.5f;
            // CanScoop with HasRoom must agree with whether the request below actually parents the
            // item to the cart.
            Assert.Equal(taken, cart.CanScoop(item) && cart.HasRoom);
            CartNetwork.RequestScoop(cart, item, cart.NextPileLocalPosition(item));
            Assert.Equal(taken, item.transform.parent == cart.transform);
        }

        [Theory]
        [InlineData("Big crate", false)]
        [InlineData("Metal sheet", true)]
        public void TwoHandedItemsAndFullCartsTakeTheNormalDrop(string name, bool full)
        {
            // One place, so the full row fills the cart with the toy robot first.
            CartConfig.MaxItems.Value = 1;
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 0f);
            var item = Item(name, new Vector3(3f, 0.1f, 2f));
            var first = Item("Toy robot", new Vector3(3f, 0.1f, -2f));
            GameHost.Run(1f);
            // The full row loads the toy robot by hand before the sheet is dropped.
            if (full) { Hold(first); DropInto(cart); Assert.Equal(cart.transform, first.transform.parent); }
            Hold(item);
            DropInto(cart);
            GameHost.Run(1f);
            Assert.NotEqual(cart.transform, item.transform.parent);
            Assert.False(P.isHoldingObject);
            // The item falls to the ground below the basket floor instead of entering the cart.
            Assert.True(item.transform.position.y < CartPrefab.FloorTop);
        }

        // One item in the cart, so a spill takes exactly it.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DamageSpillsOnlyWithSpillOnDamageAndCancelsAnyCharge(bool spill, bool charge)
        {
            CartConfig.SpillOnDamage.Value = spill;
            var cart = Cart(new Vector3(-2f, 0.1f, 0f), 90f);
            var sheet = Item("Metal sheet", new Vector3(1f, 0.1f, 2.5f));
            GameHost.Run(1f);
            Hold(sheet);
            DropInto(cart, -1.7f);
            TakeHandle(cart);
            // Only the charge row holds the left button.
            if (charge) Mouse.current.Press(0);
            GameHost.Tick(10);
            Assert.Equal(charge, cart.IsCharging);
            P.DamagePlayer(10);
            GameHost.Tick(30);
            Assert.False(cart.IsCharging);
            // The sheet leaves the cart only when SpillOnDamage is on.
            Assert.Equal(spill, sheet.transform.parent != cart.transform);
        }

        // With scrap in hand, E on anything but the cart grabs as usual; a two-handed load blocks
        // taking the cart and is kept.
        [Fact]
        public void ScrapIsDroppedOnlyToTakeTheCart()
        {
            var cart = Cart(new Vector3(0f, 0.1f, 0f), 90f);
            var sheet = Item("Metal sheet", new Vector3(-3f, 0.1f, 2.5f));
            var robot = Item("Toy robot", new Vector3(-1f, 0.1f, 2.5f));
            var crate = Item("Big crate", new Vector3(2f, 0.1f, 2.5f));
            GameHost.Run(1f);
            Hold(sheet);
            Hold(robot);
            // E on the toy robot grabbed it as usual; the sheet was not dropped.
            Assert.Contains(sheet, P.ItemSlots);
            P.DropAllHeldItems();
            GameHost.Run(0.5f);
            // A two-handed crate in hand, then E on the handle.
            Hold(crate);
            TakeHandle(cart);
            GameHost.Run(1f);
            // The cart is not taken and the crate stays in hand.
            Assert.False(cart.isHeld);
            Assert.Equal(crate, P.currentlyHeldObjectServer);
        }

        // The rider climbs out to the cart's right, or to its left when a wall is there.
        [Fact]
        public void SeatExitAvoidsAWallOnTheRight()
        {
            // At yaw 90 the cart's right points to world -z, toward the wall this spot puts it
            // against.
            var cart = Cart(new Vector3(0f, 0.1f, -3.3f), 90f);
            GameHost.Run(1f);
            // Enters from the cart's left side.
            StandAndLook(cart.transform.TransformPoint(new Vector3(-1.6f, 0f, 0.05f)), cart.transform.TransformPoint(new Vector3(-0.6f, 0.75f, 0.05f)));
            Tap(Key.E);
            Assert.Equal(cart.hopTrigger, P.currentTriggerInAnimationWith);
            Tap(Key.Space);
            Assert.Null(P.currentTriggerInAnimationWith);
            // Space puts the player about 1 m to the cart's left instead of its right.
            Assert.InRange(cart.transform.InverseTransformPoint(P.transform.position).x, -1.1f, -0.9f);
        }

        /// <summary>
        /// Rows show exactly 6 m is allowed and 6.01 or NaN refused; 10 + 2 fits capacity 12 but 10
        /// + 3 does not; capacity 0 sets no limit; int.MaxValue plus one is refused.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, false, false, 6f, 10, 1, 0, true)]
        [InlineData(true, true, false, false, false, 3f, 10, 2, 12, true)]
        [InlineData(false, true, false, false, false, 3f, 0, 1, 0, false)]
        [InlineData(true, false, false, false, false, 3f, 0, 1, 0, false)]
        [InlineData(true, true, true, false, false, 3f, 0, 1, 0, false)]
        [InlineData(true, true, false, true, false, 3f, 0, 1, 0, false)]
        [InlineData(true, true, false, false, true, 3f, 0, 1, 0, false)]
        [InlineData(true, true, false, false, false, 6.01f, 0, 1, 0, false)]
        [InlineData(true, true, false, false, false, float.NaN, 0, 1, 0, false)]
        [InlineData(true, true, false, false, false, 3f, 10, 3, 12, false)]
        [InlineData(true, true, false, false, false, 3f, int.MaxValue, 1, int.MaxValue, false)]
        public void MagnetAttachRules(bool owned, bool landed, bool leaving, bool shipPhase, bool occupied, float distance,
            int current, int incoming, int capacity, bool expected) =>
            Assert.Equal(expected, MagnetRules.CanAttach(owned, landed, leaving, shipPhase, occupied, distance, 6f, current, incoming, capacity));

        [Fact]
        public void MagnetMeasuresTheDoorFlatAndOnlyWithinEightMetresOfHeight()
        {
            // Height is left out of the distance, so (3, 8, 4) is 5 m from the door.
            Assert.Equal(5f, CartMagnet.DoorDistance(new Vector3(3f, 8f, 4f), Vector3.zero), 4);
            // 8.5 m below the door is out of height range, so the distance is infinite.
            Assert.Equal(float.PositiveInfinity, CartMagnet.DoorDistance(new Vector3(3f, -8.5f, 4f), Vector3.zero));
        }
    }
}
