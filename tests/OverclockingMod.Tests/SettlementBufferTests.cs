/*
 * Checks the settlement module inspector and the buffer manager it writes to. It covers typed
 * input capacities, the Restore Default button, the status line and the output panel. It also
 * covers the per-module size that SettlementBufferManager keeps across forced capacity changes.
 * Tests open modules in the host, submit text or click buttons, then read both the module's
 * properties and the rendered inspector text.
 */
using Mafi;
using Mafi.Core.Buildings.Settlements;
using Mafi.Hosting;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.SettlementBuffer;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J11: a player sets a settlement module's input buffer size in its inspector.</summary>
    [Collection("Game")]
    public sealed class SettlementBufferTests
    {
        private readonly GameHost m_host;
        public SettlementBufferTests(GameFixture game) { m_host = game.Host; }

        /// <summary>
        /// Adds a module and returns it with its inspector open; a null type is passed on to
        /// AddSettlementModule as is.
        /// </summary>
        private SettlementServiceModule OpenNewModule(SettlementServiceModuleProto type = null) => m_host.Opened(m_host.AddSettlementModule(type));

        /// <summary>
        /// Submits text to the inspector's text field; the capacity field is looked up without a
        /// label.
        /// </summary>
        private void Type(string text) => m_host.Submit(m_host.Find<TextField>(), text);

        [Fact]
        public void TypedCapacityIsClampedAndRestoreDefaultPutsBackThePrototypes()
        {
            var module = OpenNewModule();
            // A stored quantity of 40 is set before reopening, so the render shows it beside the
            // 200 capacity.
            module.InputBuffer.Quantity = new Quantity(40);
            m_host.Open(module);
            Assert.Contains("Input Buffer  40  /  200  : [200]  (Restore Default)", m_host.Render());

            // The group separator is accepted, so 1,500 becomes 1500 and the buffer line reads
            // Food 40/1500.
            Type("1,500");
            Assert.Equal(1500, module.InputProductCapacity.Value);
            Assert.Contains("Food 40/1500", m_host.Render());
            // Values below 100 are raised to 100, and the field shows the clamped value.
            Type("50");
            Assert.Equal(100, module.InputProductCapacity.Value);
            Assert.Contains(": [100]", m_host.Render());
            // Values above 10000 are lowered to 10000; text that is not a number leaves the
            // capacity unchanged.
            Type("20000");
            Assert.Equal(10000, module.InputProductCapacity.Value);
            Type("abc");
            Assert.Equal(10000, module.InputProductCapacity.Value);

            // Restore Default goes back to the prototype's 200 while the stored 40 stays.
            m_host.Click(m_host.Find<ButtonIconText>("Restore Default"));
            Assert.Equal(200, module.InputProductCapacity.Value);
            Assert.Contains("Input Buffer  40  /  200  : [200]", m_host.Render());

            // A second prototype with capacity 300 shows that Restore Default reads the open
            // module's own prototype, not a fixed 200.
            var stall = OpenNewModule(new SettlementServiceModuleProto("Big stall", m_host.Protos.Food, new Quantity(300), null, Quantity.Zero, new PartialQuantity(3)));
            Type("500");
            m_host.Click(m_host.Find<ButtonIconText>("Restore Default"));
            Assert.Equal(300, stall.InputProductCapacity.Value);
        }

        [Fact]
        public void StatusFollowsTheModulesStateAndTheOutputPanelItsProduct()
        {
            var module = OpenNewModule();
            // Each state maps to one status text, read from the second rendered line up to the
            // opening parenthesis; OffDuty is shown as Broken.
            var expected = new (SettlementServiceModule.State, string)[]
            {
                (SettlementServiceModule.State.Paused, "Paused"), (SettlementServiceModule.State.OffDuty, "Broken"),
                (SettlementServiceModule.State.NoInputs, "Waiting for input"), (SettlementServiceModule.State.NoWorkers, "Not enough workers"),
                (SettlementServiceModule.State.NoPower, "Not enough power"), (SettlementServiceModule.State.OutputFull, "Output full"),
                (SettlementServiceModule.State.Working, "Working"),
            };
            foreach (var (state, text) in expected)
            {
                module.CurrentState = state;
                m_host.Sync();
                Assert.StartsWith("Status: " + text + " (", m_host.Render().Split('\n')[1]);
            }

            // The output panel shows the product, its fill and a level: 49 of 100 is Normal, 50 is
            // Warning and 100 is Danger. Carriage returns are stripped so the check works with
            // either line ending.
            foreach (var (quantity, state) in new[] { (49, "Normal"), (50, "Warning"), (100, "Danger") })
            {
                module.OutputBuffer.Quantity = new Quantity(quantity);
                m_host.Sync();
                Assert.Contains($"== Production ==\n  Waste {quantity}/100 ({state})", m_host.Render().Replace("\r", ""));
            }

            var food = m_host.Protos.Food;
            // A prototype with a null output product gets no Production panel.
            OpenNewModule(new SettlementServiceModuleProto("Food stall", food, new Quantity(200), null, Quantity.Zero, new PartialQuantity(3)));
            Assert.DoesNotContain("== Production ==", m_host.Render());
        }

        [Fact]
        public void CustomSizeOverridesEveryForcedResizeOfThatModulesBuffer()
        {
            var module = m_host.AddSettlementModule();
            var other = m_host.AddSettlementModule();
            var food = m_host.Protos.Food;
            // The 777 size applies to one module only: its forced resize stays at 777 while the
            // other module takes the forced 300.
            SettlementBufferManager.SetBufferSize(module.Id, food, new Quantity(777));
            module.InputBuffer.ForceNewCapacityTo(new Quantity(300));
            other.InputBuffer.ForceNewCapacityTo(new Quantity(300));
            Assert.Equal(777, module.InputProductCapacity.Value);
            Assert.Equal(300, other.InputProductCapacity.Value);

            // Clearing the custom size lets forced resizes through again.
            SettlementBufferManager.ClearCustomSize(module.Id, food);
            module.InputBuffer.ForceNewCapacityTo(new Quantity(300));
            Assert.Equal(300, module.InputProductCapacity.Value);

            // The mod's EarlyInit calls this when another game starts, whose buildings reuse these ids.
            SettlementBufferManager.SetBufferSize(other.Id, food, new Quantity(777));
            SettlementBufferHooks.Initialize();
            // Initialize dropped the 777 just set for the other module, so the forced 400 holds.
            other.InputBuffer.ForceNewCapacityTo(new Quantity(400));
            Assert.Equal(400, other.InputProductCapacity.Value);
        }
    }
}
