/*
 * Starts the game in process, then checks the load log line, that the input-support plugin is
 * registered, the written config defaults, and the terminal's store text.
 */
using System.IO;
using BepInEx.Bootstrap;
using StandIn;
using Xunit;

namespace LethalGoHome.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginsLoadAndTheStoreListsTheCartUnderVehicles()
        {
            Game.Start();
            Assert.Contains("GONEHome 1.21.43 loaded: shopping cart is in the store for 100 credits.",
                File.ReadAllText(Game.File("BepInEx", "LogOutput.log")));
            Assert.True(Chainloader.PluginInfos.ContainsKey("lethalgohome.inputsupport"));
            string cfg = File.ReadAllText(Game.File("BepInEx", "config", "lethalgohome.shoppingcart.cfg"));
            Assert.Contains("Price = 100", cfg);
            Assert.Contains("MaxItems = 15", cfg);

            string store = GameHost.Type("store");
            // The cart must appear after the VEHICLES heading and nowhere before it, so it is
            // listed under that heading only.
            int vehicles = store.IndexOf("VEHICLES");
            Assert.True(vehicles >= 0, store);
            Assert.Contains("* Shopping cart  //  Price: $100", store.Substring(vehicles));
            Assert.DoesNotContain("Shopping cart", store.Substring(0, vehicles));
        }
    }
}
