/*
 * These tests drive the farm inspector of the shared host and read the game-wide farm yield and
 * its modifiers. Each overclocked farm adds a modifier whose name ends in "_" followed by the
 * farm's id. The second test checks that the "Set as Default" toggle gives its slider setting to
 * farms of the same type that are built later, on their first tick only.
 */
using System.Linq;
using Mafi;
using Mafi.Core.Buildings.Farms;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.FarmOverclocking;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J8: a player overclocks farms in the farm inspector.</summary>
    [Collection("Game")]
    public sealed class FarmTests
    {
        private readonly GameHost m_host;
        public FarmTests(GameFixture game) { m_host = game.Host; }

        private Percent Yield => m_host.FarmYield.Value;
        private int ModifiersOf(Farm farm) => m_host.FarmYield.Modifiers.Count(m => m.Name.EndsWith("_" + farm.Id));

        private Farm OpenNewFarm(FarmProto type = null) => m_host.Opened(m_host.AddFarm(type));
        private void DragSlider(int step) => m_host.DragSlider(step);

        [Fact]
        public void EachOverclockedFarmAddsItsOwnYieldBonus()
        {
            var before = Yield;
            var a = OpenNewFarm();
            DragSlider(2);
            Assert.Equal(400.Percent(), FarmOverclockManager.GetOverclockRate(a.Id));
            // Step 2 gives a rate of 400%, which raises the yield by 30000 raw, or 300 percentage
            // points (the rate minus 100%). Farm b at step 1 then adds another 10000, for 40000 in
            // all.
            Assert.Equal(before.Raw + 30000, Yield.Raw);

            var b = OpenNewFarm();
            DragSlider(1);
            Assert.Equal(before.Raw + 40000, Yield.Raw);

            m_host.Open(a);
            Assert.Contains("slider 2/8", m_host.Render());
            DragSlider(3);
            DragSlider(0);
            // Farm a was dragged back to step 0, so its modifier is gone and only b's 10000
            // remains.
            Assert.Equal(before.Raw + 10000, Yield.Raw);
            Assert.Equal(0, ModifiersOf(a));
            Assert.Equal(1, ModifiersOf(b));

            m_host.Open(b);
            Assert.Contains("slider 1/8", m_host.Render());
            // Destroying b resets its rate to 100% and brings the yield back to where it started.
            m_host.Destroy(b);
            Assert.Equal(100.Percent(), FarmOverclockManager.GetOverclockRate(b.Id));
            Assert.Equal(before, Yield);
        }

        [Fact]
        public void DefaultReachesEachFarmBuiltAfterItOnceOnItsFirstTick()
        {
            var type = new FarmProto("Defaults farm", 4);
            var early = m_host.AddFarm(type);
            // This farm ticked before any default was set, so it stays at 100%.
            m_host.Tick();
            var source = OpenNewFarm(type);
            DragSlider(1);
            m_host.Click(m_host.Find<Toggle>("Set as Default"));
            Assert.Contains("[x] Set as Default", m_host.Render());

            var late = m_host.AddFarm(type);
            m_host.Tick();
            Assert.Equal(200.Percent(), FarmOverclockManager.GetOverclockRate(late.Id));
            Assert.Equal(100.Percent(), FarmOverclockManager.GetOverclockRate(early.Id));
            m_host.Open(late);
            // The new farm took step 1 from the default, but its own toggle is not set.
            Assert.Contains("[ ] Set as Default", m_host.Render());
            Assert.Contains("slider 1/8", m_host.Render());
            DragSlider(0);
            // The slider's step 0 holds after another tick, so the default is applied only once.
            m_host.Tick();
            Assert.Equal(100.Percent(), FarmOverclockManager.GetOverclockRate(late.Id));

            m_host.Open(source);
            // Clicking the toggle a second time removes the default for this type, so farms built
            // afterwards stay at 100%.
            m_host.Click(m_host.Find<Toggle>("Set as Default"));
            Assert.False(FarmOverclockManager.DefaultSettingsDict.ContainsKey(type.Id));
            var afterwards = m_host.AddFarm(type);
            m_host.Tick();
            Assert.Equal(100.Percent(), FarmOverclockManager.GetOverclockRate(afterwards.Id));
        }
    }
}
