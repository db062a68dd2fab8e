/*
 * Exercises machine overclocking through the mod's slider, its exact-value field and its cost
 * toggles, and checks the results on machines and well pumps. The slider steps seen here map to
 * rates as follows: 0 is 100%, 1 is 200%, 2 is 400%, 3 is 600% and 6 is 1500%. Rates are clamped
 * to between 1% and 3000%. Overclocking above 100% scales speed and buffer capacity linearly.
 * Power, computing, workers and maintenance grow as the rate raised to powers of 1.24, 1.12, 1.33
 * and 1.73. State set through OverclockManager's static members persists across tests, so the
 * default tests clear what they set.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.Overclocking;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J3, J4 and J5: a player overclocks machines and well pumps in the machine inspector.</summary>
    [Collection("Game")]
    public sealed class MachineTests
    {
        private readonly GameHost m_host;
        public MachineTests(GameFixture game) { m_host = game.Host; m_game = game; }
        private readonly GameFixture m_game;

        private Machine OpenNewMachine(MachineProto proto = null) => m_host.Opened(m_host.AddMachine(proto));
        private void DragSlider(int step) => m_host.DragSlider(step);
        private void Type(string text) => m_host.Submit(m_host.Find<TextField>("Exact Value"), text);
        private void Click(string toggleLabel) => m_host.Click(m_host.Find<Toggle>(toggleLabel));
        /// <summary>
        /// Inputs come first, then outputs. At 100% the fixture machine's capacities are 20, 10 and
        /// 30.
        /// </summary>
        private static int[] Capacities(Machine m) => m.InputBuffers.Concat(m.OutputBuffers).Select(b => b.Capacity.Value).ToArray();

        [Fact]
        public void SliderOverclocksTheMachineItsCostsBuffersAndRecipeProgress()
        {
            var machine = OpenNewMachine();
            int processed = m_host.Input.Processed.Count;

            // Step 3 is 600%, so capacities become six times 20, 10 and 30, which gives 120, 60
            // and 180.
            DragSlider(3);

            Assert.Equal(600.Percent(), OverclockManager.GetOverclockRate(machine));
            Assert.Equal(600.Percent(), machine.SpeedFactor);
            Assert.Equal(new[] { 120, 60, 180 }, Capacities(machine));
            // Power is 100 times 6 to the 1.24, floored. Workers use the ceiling instead, so they
            // never round down to fewer than the formula asks for.
            Assert.Equal((int)Math.Floor(100 * Math.Pow(6, 1.24)), machine.PowerRequired.Value);
            Assert.Equal((int)Math.Floor(10 * Math.Pow(6, 1.12)), machine.ComputingRequired.Value);
            Assert.Equal((int)Math.Ceiling(3 * Math.Pow(6, 1.33)), machine.WorkersNeeded);
            Assert.Equal(2 * Math.Pow(6, 1.73), machine.MaintenanceCosts.MaintenancePerMonth.Value, 2);
            Assert.Equal(machine.PowerRequired, machine.PowerDemand);
            Assert.Equal(machine.MaintenanceCosts.MaintenancePerMonth, machine.Maintenance.Costs.MaintenancePerMonth);

            m_host.Tick();
            // Counts only the commands processed since the drag. Exactly two enable toggles for
            // this machine are issued, and the machine ends up enabled.
            Assert.Equal(2, m_host.Input.Processed.Skip(processed).OfType<ToggleEnabledCmd>().Count(c => c.EntityId == machine.Id));
            Assert.True(machine.IsEnabled);
            m_host.Tick();
            // After the second tick, recipe progress stands at 6 ticks, matching the 600% rate.
            Assert.Equal(6, machine.RecipeResult.DurationDone.Ticks);

            string shown = m_host.Render();
            Assert.Contains("Overclock Level  600%", shown);
            Assert.Contains("slider 3/8 {Overclock Level:  600%}", shown);
            Assert.Contains("Exact Value: [600%]", shown);
            // The bar shows the rate as a share of the 3000% maximum: 600 divided by 3000 gives
            // 20%.
            Assert.Contains("bar 20% (Positive)", shown);
        }

        [Fact]
        public void InspectorOpenedForTheFirstTimeShowsTheRateSetBeforeIt()
        {
            var machine = m_host.AddMachine();
            OverclockManager.SetOverclockRate(machine.Id, 1500.Percent());
            // Dropping the inspectors makes the next opening create one that no slider drag has touched.
            m_host.HotReload();
            m_host.Open(machine);
            string shown = m_host.Render();
            // 1500 divided by 3000 gives the 50% bar, and 1500% sits at slider step 6.
            Assert.Contains("Overclock Level  1500%  bar 50% (Positive)  slider 6/8 {Overclock Level:  1500%}", shown);
            Assert.Contains("Exact Value: [1500%]", shown);
        }

        [Fact]
        public void RecipeProgressStopsAtTheRecipesDuration()
        {
            var machine = OpenNewMachine();
            // Step 8 is the top of the slider. With the output kept full for 45 ticks, progress
            // stops at the recipe's duration instead of going past it, and the machine reports a
            // full output.
            DragSlider(8);
            m_host.Tick();
            var output = machine.OutputBuffers[0];
            output.Quantity = output.Capacity;
            m_host.Tick(45);
            Assert.Equal(machine.RecipeResult.Duration, machine.RecipeResult.DurationDone);
            Assert.Equal(Machine.State.FullOutput, machine.CurrentState);
        }

        [Fact]
        public void ExactValueIsClampedAndTextThatIsNoNumberIsIgnored()
        {
            var machine = OpenNewMachine();
            // 250% scales 20, 10 and 30 to 50, 25 and 75.
            Type("250");
            Assert.Equal(250.Percent(), OverclockManager.GetOverclockRate(machine));
            Assert.Equal(new[] { 50, 25, 75 }, Capacities(machine));
            // 5000 is clamped to 3000% and 0 is raised to 1%. Text that is not a number leaves the
            // previous rate in place.
            Type("5000");
            Assert.Equal(3000.Percent(), OverclockManager.GetOverclockRate(machine));
            Type("abc");
            Assert.Equal(3000.Percent(), OverclockManager.GetOverclockRate(machine));
            Type("0");
            Assert.Equal(1.Percent(), OverclockManager.GetOverclockRate(machine));
        }

        [Fact]
        public void EachToggleTurnedOffGivesBackTheGameValueAndKeepsTheRate()
        {
            var machine = OpenNewMachine();
            DragSlider(3);
            // Each toggle starts on, so one click each turns off all four cost scalings. The costs
            // fall back to the base values 100, 10, 3 and 2, while speed stays at 600%.
            Click("Power");
            Click("Computing");
            Click("Workers");
            Click("Maintenance");
            Assert.Equal(600.Percent(), OverclockManager.GetOverclockRate(machine));
            Assert.Equal(600.Percent(), machine.SpeedFactor);
            Assert.Equal(100, machine.PowerRequired.Value);
            Assert.Equal(10, machine.ComputingRequired.Value);
            Assert.Equal(3, machine.WorkersNeeded);
            Assert.Equal(2, machine.MaintenanceCosts.MaintenancePerMonth.Value);
            Assert.Contains("[ ] Power  [ ] Workers  [ ] Computing  [ ] Maintenance", m_host.Render());
        }

        [Fact]
        public void RatesUpToHundredPercentNeverChangeCostsAndBuffersScaleFromTheirFirstCapacity()
        {
            var machine = OpenNewMachine();
            // Below 100% only speed is cut. Power and workers keep their base values, while
            // capacities still scale down, to 10, 5 and 15.
            Type("50");
            Assert.Equal(50.Percent(), machine.SpeedFactor);
            Assert.Equal(100, machine.PowerRequired.Value);
            Assert.Equal(3, machine.WorkersNeeded);
            Assert.Equal(new[] { 10, 5, 15 }, Capacities(machine));
            // Going to 600% and then to 200% gives 40, 20 and 60, not 120 reduced again.
            // Capacities are always scaled from the first capacity, never from the last one.
            DragSlider(3);
            DragSlider(1);
            Assert.Equal(new[] { 40, 20, 60 }, Capacities(machine));
            DragSlider(0);
            Assert.Equal(new[] { 20, 10, 30 }, Capacities(machine));
        }

        [Fact]
        public void DestroyedMachineLosesItsEntryAndOnlyMachinesCanBeOverclocked()
        {
            var machine = OpenNewMachine();
            // Step 2 is 400%, and destroying the machine removes its entry from the manager's
            // dictionary.
            DragSlider(2);
            m_host.Destroy(machine);
            Assert.False(OverclockManager.OverclockDict.ContainsKey(machine.Id));

            // A farm is refused with a non-empty message, while another machine accepts 9000% and
            // runs at the clamped 3000%.
            Assert.False(OverclockManager.TrySetOverclockRate(m_host.AddFarm() as IStaticEntity, 200.Percent(), out string message));
            Assert.False(string.IsNullOrEmpty(message));
            var other = m_host.AddMachine();
            Assert.True(OverclockManager.TrySetOverclockRate(other, 9000.Percent(), out _));
            Assert.Equal(3000.Percent(), other.SpeedFactor);
        }

        [Fact]
        public void SetAsDefaultReachesNewMachinesOfThatTypeUntilItIsUnchecked()
        {
            // A fresh machine type keeps the default set here from reaching machines of other
            // tests.
            var type = m_game.NewSmelterType("J4 smelter");
            var a = OpenNewMachine(type);
            var b = m_host.AddMachine(type);
            DragSlider(2);
            Click("Workers");
            // The default is set from machine a at 400% with workers off. Machine b already
            // existed, and its inspector shows the checkbox unchecked, so the check belongs to the
            // source machine.
            Click("Set as Default");
            Assert.Contains("[x] Set as Default", m_host.Render());
            m_host.Open(b);
            Assert.Contains("[ ] Set as Default", m_host.Render());

            var c = m_host.AddMachine(type);
            m_host.Tick();
            // Machine c is built after the default and takes it on its first tick: 400% speed,
            // base workers of 3 because that toggle was off, and power scaled by 4 to the 1.24.
            Assert.Equal(400.Percent(), c.SpeedFactor);
            Assert.False(OverclockManager.GetWorkersEnabled(c.Id));
            Assert.Equal(3, c.WorkersNeeded);
            Assert.Equal((int)Math.Floor(100 * Math.Pow(4, 1.24)), c.PowerRequired.Value);

            m_host.Open(a);
            // Unchecking on the source removes the default, so machine d stays at 100% and gets no
            // entry.
            Click("Set as Default");
            var d = m_host.AddMachine(type);
            m_host.Tick();
            Assert.Equal(100.Percent(), d.SpeedFactor);
            Assert.False(OverclockManager.OverclockDict.ContainsKey(d.Id));
        }

        [Fact]
        public void DefaultIsAppliedOncePerMachineAndNeverOverTheMachinesOwnRate()
        {
            var type = m_game.NewSmelterType("Once smelter");
            var source = m_host.AddMachine(type);
            OverclockManager.SetOverclockRate(source.Id, 400.Percent());
            OverclockManager.SetMachineAsDefault(source);
            var machine = OpenNewMachine(type);
            // The new machine takes the source's 400% default on its first tick.
            m_host.Tick();
            Assert.Equal(400.Percent(), machine.SpeedFactor);

            // The machine is then set to 200% at step 1, and the default is raised to 800%. Two
            // more ticks leave it at 200%, since the default reaches a machine only once and never
            // over a rate of its own.
            DragSlider(1);
            OverclockManager.SetOverclockRate(source.Id, 800.Percent());
            OverclockManager.SetMachineAsDefault(source);
            m_host.Tick(2);
            Assert.Equal(200.Percent(), machine.SpeedFactor);
            // Removes the default for this type, so shared manager state does not reach later
            // tests.
            OverclockManager.RemoveDefaultForPrototype(type);
        }

        [Fact]
        public void OverclockedWellPumpKeepsItsRateWhenItTakesNewWork()
        {
            // Each pair is a slider step with the speed expected after the pump takes new work.
            // Both pumps start at 80% well speed. Step 1 gives 200%, not 160%, so the rate is not
            // multiplied by the well speed. At step 0 the pump keeps its 80%.
            foreach (var (step, speed) in new[] { (1, 200), (0, 80) })
            {
                var pump = m_host.AddWellPump();
                pump.WellSpeed = 80.Percent();
                m_host.Open(pump);
                DragSlider(step);
                m_host.Tick();
                Assert.Equal(speed.Percent(), pump.SpeedFactor);
            }
        }
    }
}
