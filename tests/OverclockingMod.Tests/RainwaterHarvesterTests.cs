/*
 * Checks that the mod's rate scales a rainwater harvester's daily collection at full rain and its
 * storage capacity, and how the inspector shows this. The base values are 5 water a day at full
 * rain and a capacity of 100. Rates are clamped to between 1% and 3000%. Rain level is shared host
 * state: a test that changes it sets it back to zero. The legacy manager is kept as a second entry
 * point, and it too scales from the base value rather than from the last result.
 */
using Mafi;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.RainwaterHarvesterModule;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J10: a player overclocks rainwater harvesters in the harvester inspector.</summary>
    [Collection("Game")]
    public sealed class RainwaterHarvesterTests
    {
        private readonly GameHost m_host;
        public RainwaterHarvesterTests(GameFixture game) { m_host = game.Host; }

        private RainwaterHarvester OpenNewHarvester(RainwaterHarvesterProto type = null) => m_host.Opened(m_host.AddRainwaterHarvester(type));
        private void DragSlider(int step) => m_host.DragSlider(step);

        [Fact]
        public void OverclockedHarvesterCollectsAndStoresMoreWater()
        {
            m_host.SetRain(Percent.Zero);
            var harvester = OpenNewHarvester();
            string shown = m_host.Render();
            Assert.Contains("Status: Waiting for rain (Warning)", shown);
            Assert.Contains("== Water stored ==\n  Water 0/100", shown.Replace("\r", ""));
            Assert.Contains("Estimated yield  Water 46.67", shown);

            // Step 3 is 600%, so collection goes from 5 to 30 and capacity from 100 to 600. Step 1
            // then gives 10 and 200, each taken from the base, not from the 600% values.
            DragSlider(3);
            Assert.Equal(600.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(harvester));
            Assert.Equal(30, harvester.WaterCollectedPerDayFullRain.Value);
            Assert.Equal(600, harvester.Capacity.Value);
            DragSlider(1);
            Assert.Equal(10, harvester.WaterCollectedPerDayFullRain.Value);
            Assert.Equal(200, harvester.Capacity.Value);
            shown = m_host.Render();
            // The bar shows 200 out of 3000, which is 6.67%.
            Assert.Contains("Level  200%  bar 6.67% (Positive)  slider 1/8 {Overclock Level:  200%}", shown);

            m_host.SetRain(Percent.Hundred);
            m_host.Tick();
            // At full rain one tick stores the overclocked 10 units of the day's collection.
            Assert.Equal(10, harvester.StoredWater.Value);
            Assert.Contains("Status: Collecting (Positive)", m_host.Render());
            harvester.StoredBuffer.Quantity = harvester.Capacity;
            m_host.Sync();
            Assert.Contains("Status: Storage full (Negative)", m_host.Render());
            m_host.SetRain(Percent.Zero);
        }

        [Fact]
        public void RateIsClampedToOneToThreeThousandPercent()
        {
            var harvester = m_host.AddRainwaterHarvester();
            RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, 5000.Percent());
            Assert.Equal(3000.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(harvester));
            // Capacity follows the clamped rate: 3000% gives 3000, and the 1% floor gives 1.
            Assert.Equal(3000, harvester.Capacity.Value);
            RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, Percent.Zero);
            Assert.Equal(1.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(harvester));
            Assert.Equal(1, harvester.Capacity.Value);
        }

        [Fact]
        public void LegacyManagerScalesTheWaterFromTheRateAppliedBefore()
        {
            var harvester = m_host.AddRainwaterHarvester();
            OverclockingMod.RainwaterHarvesterLegacy.RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, 250.Percent());
            // 250% turns 5 into 12.5. Then 400% gives 20, which is 5 times 4 and not 12.5 times 4,
            // so the earlier rate is taken out before the new one applies.
            Assert.Equal(12.5, harvester.WaterCollectedPerDayFullRain.Value);
            OverclockingMod.RainwaterHarvesterLegacy.RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, 400.Percent());
            Assert.Equal(20, harvester.WaterCollectedPerDayFullRain.Value);
            Assert.Equal(400, harvester.Capacity.Value);
        }

        [Fact]
        public void DefaultReachesHarvestersBuiltAfterItOnTheirFirstTick()
        {
            var type = new RainwaterHarvesterProto("Default harvester", new Quantity(100), new Quantity(5), m_host.Protos.Water);
            var early = m_host.AddRainwaterHarvester(type);
            // This harvester has already ticked before the default exists, so it stays at 100%
            // afterwards.
            m_host.Tick();
            var source = OpenNewHarvester(type);
            DragSlider(2);
            m_host.Click(m_host.Find<Toggle>("Set as Default"));
            var late = m_host.AddRainwaterHarvester(type);
            m_host.Tick();
            // Built after the default, the harvester takes 400% on its first tick, and its
            // capacity becomes 400.
            Assert.Equal(400.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(late));
            Assert.Equal(400, late.Capacity.Value);
            Assert.Equal(100.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(early));
            Assert.Contains("[x] Set as Default", m_host.Render());
            m_host.Open(late);
            Assert.Contains("[ ] Set as Default", m_host.Render());

            m_host.Open(source);
            m_host.Click(m_host.Find<Toggle>("Set as Default"));
            // Unchecking on the source harvester removes the type's entry from the defaults.
            Assert.False(RainwaterHarvesterOverclockManager.DefaultSettingsDict.ContainsKey(type.Id));
        }
    }
}
