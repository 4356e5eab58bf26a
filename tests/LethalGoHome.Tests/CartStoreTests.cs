/*
 * Tests that type at the ship terminal through GameHost.Type and check the store listing, the info
 * pages and the purchases of the shopping cart, two cart upgrades and the cart magnet. Each test
 * calls Game.Start, records the terminal state it will change (credits, sale percentages, item
 * lists, ownership flags) and puts it back in a finally block, so the next test starts from the
 * same terminal. A purchase is judged by the credits taken, the ownership flag and an ES3 key in
 * the current save file; the cart is also judged by a newly spawned network object inside the
 * ship.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    // The cart in the store, the cart upgrades and the cart magnet, bought at the ship's terminal.
    public class CartStoreTests
    {
        /// <summary>
        /// Looked up again on every access, so each test gets whichever Terminal is active after
        /// its own Game.Start.
        /// </summary>
        private static Terminal Term => Object.FindObjectOfType<Terminal>();
        /// <summary>
        /// Read each time, so the ES3 keys and the save path follow the save file that is current
        /// when the test runs.
        /// </summary>
        private static string SaveFile => GameNetworkManager.Instance.currentSaveFileName;

        // Types a purchase and returns the host's answer, the tip it shows.
        private static string Buy(string line)
        {
            // Clearing the panel first means the returned text can only be the answer to this
            // line, which is why callers can compare it with Assert.Equal.
            HUDManager.Instance.tipsPanelBody.text = "";
            // The terminal itself shows only this pending notice; the real result arrives later as
            // a tip.
            Assert.Contains("The host will confirm the result.", GameHost.Type(line));
            return HUDManager.Instance.tipsPanelBody.text;
        }

        /// <summary>
        /// The getter reads the private static field "owned" by reflection. The setter can only
        /// toggle, so it calls DebugToggle once when the flag differs and does nothing when the
        /// flag already matches.
        /// </summary>
        private static bool MagnetOwned
        {
            get => (bool)typeof(CartMagnet).GetField("owned", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            set { if (MagnetOwned != value) CartMagnet.DebugToggle(); }
        }

        private static string Vehicles(string store, bool after)
        {
            // Splits the listing at the first "VEHICLES": after=true gives the heading and
            // everything below it, false gives what comes before. If the heading is missing, the
            // assert fails with the whole listing as its message.
            int at = store.IndexOf("VEHICLES");
            Assert.True(at >= 0, store);
            return after ? store.Substring(at) : store.Substring(0, at);
        }

        [Fact]
        public void CartIsSoldUnderVehiclesWithItsSaleAndArrivesInTheShip()
        {
            Game.Start();
            Terminal t = Term;
            int index = Array.IndexOf(t.buyableItemsList, CartPrefab.CartItem);
            // Both values are restored in finally, so the sale set below does not leak into other
            // tests.
            int credits = t.groupCredits, saleWas = t.itemSalesPercentages[index];
            var before = Object.FindObjectsOfType<ShoppingCartItem>();
            ShoppingCartItem bought = null;
            try
            {
                t.itemSalesPercentages[index] = 80;
                // A stored 80 is shown as "(20% OFF!)" and charges the configured price times 0.8,
                // truncated by the cast: a price of 125 gives 100, and 99 gives 79.
                int price = (int)(CartConfig.Price.Value * 0.8f);
                string store = GameHost.Type("store");
                Assert.Contains($"* Shopping cart  //  Price: ${price}   (20% OFF!)", Vehicles(store, true));
                // The cart must appear only in the vehicles section, not among the ordinary items
                // above it.
                Assert.DoesNotContain("Shopping cart", Vehicles(store, false));

                string info = GameHost.Type("info shopping cart");
                Assert.Contains("\nSHOPPING CART\n\nA big wire cart with a seat for your least favourite coworker.", info);
                Assert.Contains("Including your crew.", info);

                // Seven credits over the price, so exact charging leaves exactly 7.
                t.groupCredits = price + 7;
                Assert.Contains("Ordered 1 Shopping cart", GameHost.Type("buy shopping cart"));
                Assert.Equal(7, t.groupCredits);
                // Except drops the carts that already existed; Single fails if the purchase
                // spawned no cart or more than one.
                bought = Object.FindObjectsOfType<ShoppingCartItem>().Except(before).Single();
                Assert.True(bought.NetworkObject.IsSpawned && bought.isInShipRoom);
                Assert.True(StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(bought.transform.position));
                Assert.Contains(bought, ShoppingCartItem.AllCarts);
            }
            finally
            {
                // Despawned before the other values are restored; the Tick lets the despawn take
                // effect.
                if (bought != null) bought.NetworkObject.Despawn();
                t.itemSalesPercentages[index] = saleWas;
                t.groupCredits = credits;
                GameHost.Tick();
            }
        }

        [Fact]
        public void SteeringUpgradeIsBoughtOnceSavedAndLoadedAgainAfterARestart()
        {
            Game.Start();
            Terminal t = Term;
            var u = CartUpgrades.Steering;
            int credits = t.groupCredits, price = CartConfig.SteeringUpgradePrice.Value;
            bool was = u.Owned;
            // Starts from not owned whatever an earlier test left, and the original value is
            // restored in finally.
            CartUpgrades.SetForTest(u, false);
            try
            {
                string store = GameHost.Type("store");
                Assert.Contains($"* CART STEERING // Price: ${price}", store);
                Assert.Contains($"* CART DRIFT // Price: ${CartConfig.DriftUpgradePrice.Value}", store);
                string details = GameHost.Type("cart steering");
                Assert.Contains("Better wheels: the shopping cart turns twice as fast", details);
                Assert.Contains($"Install for ${price}. Type BUY CART STEERING", details);
                Assert.Contains("Slippery drifts", GameHost.Type("cart drift"));

                // Too few credits: refused, nothing taken or saved.
                t.groupCredits = price - 1;
                Assert.Equal("Not enough credits.", Buy("buy cart steering"));
                Assert.Equal(price - 1, t.groupCredits);
                // Both the flag and the save key must stay absent after a refusal.
                Assert.False(u.Owned || ES3.KeyExists(u.Key, SaveFile));

                t.groupCredits = price + 11;
                Assert.Equal("CART STEERING installed.", Buy("buy cart steering"));
                Assert.Equal(11, t.groupCredits);
                Assert.True(u.Owned && !CartUpgrades.Drift.Owned);
                Assert.True(ES3.Load(u.Key, SaveFile, false));
                // With only steering owned, the turn multiplier is exactly 2.
                Assert.Equal(2f, CartUpgrades.TurnMultiplier);

                Assert.Contains("Already installed on the ship.", GameHost.Type("buy cart steering"));
                Assert.Equal(11, t.groupCredits);
                // An installed upgrade is no longer offered in the store.
                Assert.DoesNotContain("CART STEERING", GameHost.Type("store"));

                // A restart: ownership is loaded again from the save when the round starts.
                CartUpgrades.SetForTest(u, false);
                // Register reads ownership back from the key written by the purchase, so the flag
                // comes back true.
                CartUpgrades.Register();
                Assert.True(u.Owned);
            }
            finally
            {
                // The key is deleted so the saved ownership does not reach other tests that use
                // the same save file.
                ES3.DeleteKey(u.Key, SaveFile);
                CartUpgrades.SetForTest(u, was);
                t.groupCredits = credits;
            }
        }

        [Fact]
        public void MagnetIsBoughtOnceSavedAndShowsOnTheShip()
        {
            Game.Start();
            Terminal t = Term;
            int credits = t.groupCredits, price = CartConfig.MagnetPrice.Value;
            bool was = MagnetOwned;
            MagnetOwned = false;
            try
            {
                Assert.Contains($"* CART MAGNET // Price: ${price}", GameHost.Type("store"));
                Assert.Contains($"Install for ${price}. Bring a shopping cart close to the ship door", GameHost.Type("cart magnet"));

                t.groupCredits = price - 1;
                Assert.Equal("Not enough credits.", Buy("buy cart magnet"));
                Assert.Equal(price - 1, t.groupCredits);
                // The magnet is stored under its own fixed key rather than an upgrade's Key.
                Assert.False(MagnetOwned || ES3.KeyExists("LGH_CartMagnet", SaveFile));

                t.groupCredits = price + 3;
                Assert.Equal("Magnet installed on the ship.", Buy("buy cart magnet"));
                Assert.Equal(3, t.groupCredits);
                Assert.True(ES3.Load("LGH_CartMagnet", SaveFile, false));
                // The purchase builds a visible magnet under the ship's elevator transform, and
                // its RoundedMagnet child has a mesh renderer.
                Transform magnet = StartOfRound.Instance.elevatorTransform.Find("CartMagnetVisual");
                Assert.NotNull(magnet);
                Assert.NotNull(magnet.Find("RoundedMagnet").GetComponent<MeshRenderer>());

                Assert.Contains("Already installed on the ship.", GameHost.Type("buy cart magnet"));
                Assert.Equal(3, t.groupCredits);
                Assert.DoesNotContain("CART MAGNET", GameHost.Type("store"));

                MagnetOwned = false;
                // Same restart check as for steering: Register restores the flag from the save.
                CartMagnet.Register();
                Assert.True(MagnetOwned);
            }
            finally
            {
                ES3.DeleteKey("LGH_CartMagnet", SaveFile);
                MagnetOwned = was;
                t.groupCredits = credits;
                GameHost.Tick();
            }
        }

        // A save that can't be written charges nothing and installs nothing.
        [Theory]
        [InlineData("buy cart drift", "CART DRIFT could not be purchased.")]
        [InlineData("buy cart magnet", "The magnet could not be purchased.")]
        public void FailedSaveChargesNothing(string line, string tip)
        {
            Game.Start();
            Terminal t = Term;
            int credits = t.groupCredits;
            // The save file's path under the game root, where ES3 writes this save.
            string path = Path.Combine(BepInEx.Paths.GameRootPath, "Saves", SaveFile);
            // The previous contents are kept so they can be written back; null means there was no
            // file, and it is deleted afterwards.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            bool driftWas = CartUpgrades.Drift.Owned, magnetWas = MagnetOwned;
            CartUpgrades.SetForTest(CartUpgrades.Drift, false);
            MagnetOwned = false;
            try
            {
                // Unparsable contents make the save fail, and 10000 credits rule out cost as the
                // reason for the refusal.
                File.WriteAllText(path, "{ not json");
                t.groupCredits = 10000;
                Assert.Equal(tip, Buy(line));
                Assert.Equal(10000, t.groupCredits);
                // Both flags started false, so both must still be false whichever line was bought.
                Assert.False(CartUpgrades.Drift.Owned || MagnetOwned);
            }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
                CartUpgrades.SetForTest(CartUpgrades.Drift, driftWas);
                MagnetOwned = magnetWas;
                t.groupCredits = credits;
            }
        }

        // Typed words are matched whole, in any case and spacing; anything else goes to the game.
        [Theory]
        [InlineData("  Cart   DRIFT ", "Slippery drifts")]
        [InlineData("cart\tmagnet", "Bring a shopping cart close to the ship door")]
        public void UpgradeCommandsMatchWholeWords(string line, string shown)
        {
            Game.Start();
            // Extra spaces, a tab and mixed case must still reach the upgrade's details page.
            Assert.Contains(shown, GameHost.Type(line));
        }

        // A longer word is not the command: the line is left to the game, which answers it as any unknown word.
        [Fact]
        public void ALongerWordIsLeftToTheGame()
        {
            Game.Start();
            string answer = GameHost.Type("cart steeringx");
            Assert.DoesNotContain("CART STEERING", answer);
            // The answer must match the game's reply to an unknown word exactly.
            Assert.Equal(GameHost.Type("xyzzy"), answer);
        }

        // A terminal without the cart among its items strips the markers and lists no cart.
        [Fact]
        public void StoreWithoutTheCartItemShowsNoMarkers()
        {
            Game.Start();
            Terminal t = Term;
            Item[] items = t.buyableItemsList;
            int[] sales = t.itemSalesPercentages;
            int index = Array.IndexOf(items, CartPrefab.CartItem);
            try
            {
                // The same index is removed from both arrays so that each sale stays paired with
                // its item. If the cart is absent (index -1), nothing is removed.
                t.buyableItemsList = items.Where((_, i) => i != index).ToArray();
                t.itemSalesPercentages = sales.Where((_, i) => i != index).ToArray();
                string store = GameHost.Type("store");
                // No internal "<LGH" marker text may reach the screen when the cart is missing.
                Assert.DoesNotContain("<LGH", store);
                Assert.DoesNotContain("Shopping cart", store);
                // The vehicles section still renders, listing the truck.
                Assert.Contains("* Truck", Vehicles(store, true));
            }
            finally
            {
                // The original array objects are put back, not copies.
                t.buyableItemsList = items;
                t.itemSalesPercentages = sales;
            }
        }
    }
}
