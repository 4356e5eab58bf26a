/*
 * Checks pure rule helpers with literal inputs and no running game: the collector spawn limit by
 * risk letter and weather, moving the cart's line from the store's item list into its vehicle
 * section, choosing a HUD region by cost with a margin before switching, and sampling the cart's
 * fixed curves.
 */
using LethalGoHome;
using Xunit;

namespace LethalGoHome.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// These cases show that the risk letter is matched after trimming and regardless of case,
        /// since " s " counts. A D rating without weather is the only case here that allows no
        /// collector.
        /// </summary>
        [Theory]
        [InlineData("S+", false, 1)]
        [InlineData(" s ", true, 3)]
        [InlineData("A", true, 1)]
        [InlineData("B", false, 1)]
        [InlineData("D", true, 1)]
        [InlineData("D", false, 0)]
        public void CollectorSpawnLimitFollowsRiskAndWeather(string risk, bool weather, int expected) =>
            Assert.Equal(expected, CollectorRules.SpawnLimit(risk, weather));

        [Fact]
        public void StoreListingMovesTheCartToTheVehicles()
        {
            // The store has an ITEMS section, then a VEHICLES section whose only entry is the
            // out-of-stock placeholder between the VehicleStart and VehicleEnd markers.
            string store = "ITEMS\n* Shopping cart  //  Price: $100\n* Shovel  //  Price: $30\n" +
                           "VEHICLES\n" + StoreListingText.VehicleStart + "[No items in stock!]" + StoreListingText.VehicleEnd + "\n";
            // Flags 3 set both bits, so the cart line leaves ITEMS and takes the placeholder's
            // place. The price is 400 × 80 / 100 = 320, and the note shows 100 − 80 = 20% off.
            string moved = StoreListingText.Move(store, 3, "Shopping cart", 400, 80);
            Assert.Equal("ITEMS\n* Shovel  //  Price: $30\nVEHICLES\n\n* Shopping cart  //  Price: $320   (20% OFF!)\n", moved);
            // Without a sale there is no OFF note; bit 1 alone only removes.
            Assert.EndsWith("Price: $400\n", StoreListingText.Move(store, 2, "Shopping cart", 400, 100));
            Assert.DoesNotContain("Shopping cart", StoreListingText.Move(store, 1, "Shopping cart", 400, 100));
        }

        /// <summary>
        /// Pick leaves the current region only when the cheapest cost is strictly below the current
        /// cost minus the threshold. For {5, 3} from 0: 3 &lt; 5 − 1 switches to 1, but 3 is not
        /// below 5 − 2, so it stays on 0.
        /// </summary>
        [Theory]
        [InlineData(new[] { 5f, 3f }, 0, 1f, 1)]
        [InlineData(new[] { 5f, 3f }, 0, 2f, 0)]
        [InlineData(new[] { 2f, 1f, 1f }, 7, 0f, 1)]  // out-of-range current counts as 0; ties go to the earliest
        [InlineData(new float[0], 3, 0f, 0)]
        public void HudPlacementPicksTheClearestRegionWithAMargin(float[] costs, int current, float threshold, int expected) =>
            Assert.Equal(expected, HudPlacementRules.Pick(costs, current, threshold));

        [Fact]
        public void CurvesEvaluateTheirKeys()
        {
            Assert.Equal(1f, CartCurves.BoostBlend.Evaluate(0f), 3);
            // Halfway gives 0.19 rather than 0.5, so the blend falls well below a straight line
            // between its end keys.
            Assert.Equal(0.19f, CartCurves.BoostBlend.Evaluate(0.5f), 2);
            Assert.Equal(0f, CartCurves.BoostBlend.Evaluate(1f), 3);
            Assert.Equal(1.40f, CartCurves.AfterCollect.Evaluate(0f), 2);
            Assert.Equal(0.60f, CartCurves.AfterCollect.Evaluate(7f), 2);
            // Linear keys; input before the range takes the first key's value.
            Assert.Equal(0.250362f, CartCurves.SpeedByAlignment.Evaluate(-3f), 4);
            Assert.Equal(0.990805f, CartCurves.SpeedByAlignment.Evaluate(1f), 4);
        }
    }
}
