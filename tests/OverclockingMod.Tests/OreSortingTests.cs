/*
 * Covers the mod's overclocking panel inside the game's own ore sorting inspector, and its effect
 * on a plant. The effects are read through the game interfaces for power, workers and maintenance.
 * The fixture plant uses base values of 30 power, 4 workers, 3 maintenance (6 at most), a capacity
 * of 100 and 10 sorted per duration. These scale with the rate the same way machine costs do.
 * Unlike on machines, a toggle turned off brings that cost down to zero here.
 */
using System;
using System.Collections;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Maintenance;
using Mafi.Core.Population;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.OreSorting;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J9: the mod's panel in the game's ore sorting inspector, and what it does to the plant.</summary>
    [Collection("Game")]
    public sealed class OreSortingTests
    {
        private readonly GameHost m_host;
        public OreSortingTests(GameFixture game) { m_host = game.Host; }

        /// <summary>
        /// The plant implements these members explicitly, so they are read through casts to each
        /// interface.
        /// </summary>
        private static int Power(OreSortingPlant p) => ((IElectricityConsumingEntity)p).PowerRequired.Value;
        private static int Workers(OreSortingPlant p) => ((IEntityWithWorkers)p).WorkersNeeded;
        private static MaintenanceCosts Maintenance(OreSortingPlant p) => ((IMaintainedEntity)p).MaintenanceCosts;
        private void Click(string toggleLabel) => m_host.Click(m_host.Find<Toggle>(toggleLabel));
        private void DragSlider(int step) => m_host.DragSlider(step);
        private OreSortingPlant OpenNewPlant(OreSortingPlantProto type = null) => m_host.Opened(m_host.AddOreSortingPlant(type));

        [Fact]
        public void PanelInTheGamesInspectorOverclocksThePlant()
        {
            var plant = OpenNewPlant();
            string shown = m_host.Render();
            Assert.StartsWith("# OreSortingPlantInspector", shown);
            Assert.Contains("== Ore Sorting Overclocking - ", shown);
            Assert.Contains("[x] Power  [x] Workers  [x] Maintenance  [ ] Set as Default", shown);

            // Step 1 is 200%. Capacity doubles from 100 to 200 and the sorted amount from 10 to
            // 20, while the costs follow the powers 1.24, 1.33 and 1.73 of 2.
            DragSlider(1);
            Assert.Equal((int)Math.Floor(30 * Math.Pow(2, 1.24)), Power(plant));
            Assert.Equal((int)Math.Ceiling(4 * Math.Pow(2, 1.33)), Workers(plant));
            Assert.Equal(3 * Math.Pow(2, 1.73), Maintenance(plant).MaintenancePerMonth.Value, 2);
            Assert.Equal(6 * Math.Pow(2, 1.73), Maintenance(plant).MaxMaintenancePerMonth.Value, 2);
            Assert.Equal(200, plant.Capacity.Value);
            Assert.Equal(20, plant.SortedPerDuration.Value);

            Click("Power");
            Click("Workers");
            Click("Maintenance");
            Assert.Equal(200.Percent(), OreSortingOverclockManager.GetOverclockRate(plant));
            // Turned-off toggles leave the rate at 200% but set power, workers and maximum
            // maintenance to zero.
            Assert.Equal(0, Power(plant));
            Assert.Equal(0, Workers(plant));
            Assert.Equal(0, Maintenance(plant).MaxMaintenancePerMonth.Value);
        }

        [Fact]
        public void VeryLowRateStillNeedsAWorkerAndCapacityIsRoundedUp()
        {
            var plant = m_host.AddOreSortingPlant();
            // At 1%, capacity is 100 times 1%, which gives 1. The sorted amount, 10 times 1%, is
            // 0.1 and is rounded up to 1. Workers also stay at 1 instead of dropping to zero.
            OreSortingOverclockManager.SetOverclockRate(plant.Id, 1.Percent());
            Assert.Equal(1, Workers(plant));
            Assert.Equal(1, plant.Capacity.Value);
            Assert.Equal(1, plant.SortedPerDuration.Value);
        }

        [Fact]
        public void PanelShowsEachPlantsOwnSettings()
        {
            var first = OpenNewPlant();
            DragSlider(3);
            Click("Workers");
            OpenNewPlant();
            // A second, new plant shows the untouched step 0 with workers on. Reopening the first
            // plant shows its own step 3 with workers off.
            Assert.Contains("slider 0/8", m_host.Render());
            Assert.Contains("[x] Workers", m_host.Render());
            m_host.Open(first);
            Assert.Contains("slider 3/8", m_host.Render());
            Assert.Contains("[ ] Workers", m_host.Render());
        }

        [Fact]
        public void DefaultReachesPlantsBuiltAfterItWhenTheirPowerIsFirstRead()
        {
            // A plant type of its own keeps the default set here from reaching other tests'
            // plants.
            var type = new OreSortingPlantProto("Default sorter", new Electricity(30), m_host.Protos.OreSorter.Costs, new Quantity(100), new Quantity(10), new Quantity(50), new Quantity(80));
            OpenNewPlant(type);
            DragSlider(1);
            Click("Power");
            Click("Set as Default");
            var late = m_host.AddOreSortingPlant(type);
            // The plant built later takes the 200% rate with power off on the tick in which its
            // power is first read.
            m_host.Tick();
            Assert.Equal(200.Percent(), OreSortingOverclockManager.GetOverclockRate(late));
            Assert.False(OreSortingOverclockManager.GetPowerEnabled(late.Id));
            Click("Set as Default");
            Assert.False(OreSortingOverclockManager.DefaultSettingsDict.ContainsKey(type.Id));
        }

        [Fact]
        public void DestroyClearsThePlantAndHotReloadDropsCachedPanels()
        {
            var plant = OpenNewPlant();
            DragSlider(2);
            m_host.Destroy(plant);
            Assert.False(OreSortingOverclockManager.OverclockDict.ContainsKey(plant.Id));

            var before = m_host.Open(m_host.AddOreSortingPlant());
            m_host.HotReload();
            var after = m_host.Open(m_host.AddOreSortingPlant());
            Assert.NotSame(before, after);
            Assert.Contains("== Ore Sorting Overclocking", m_host.Render());
            // Reads the private static cache of panels through reflection. After the hot reload it
            // holds only the inspector opened since then.
            var panels = (IDictionary)typeof(OreSortingInspectorPatch).GetField("s_inspectorPanels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Single(panels);
            Assert.True(panels.Contains(after));
        }
    }
}
