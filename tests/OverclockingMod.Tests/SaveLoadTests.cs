/*
 * Drives a hosted game through the player's steps to check that per-building overclock settings
 * survive a save and a load. Each test changes entities through the host or through the managers'
 * static setters, then calls Save. It then edits or deletes the two JSON copies on disk, calls
 * Load, and reads the values back from the entities and the managers. The managers keep their
 * state in statics shared by every test in the Game collection, so the last test removes the
 * prototype default it registers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Library;
using OverclockingMod.FarmOverclocking;
using OverclockingMod.OreSorting;
using OverclockingMod.Overclocking;
using OverclockingMod.RainwaterHarvesterModule;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J12: the settings are saved with the game and loaded back with it.</summary>
    [Collection("Game")]
    public sealed class SaveLoadTests
    {
        private readonly GameFixture m_game;
        private readonly GameHost m_host;
        public SaveLoadTests(GameFixture game) { m_game = game; m_host = game.Host; }

        /// <summary>
        /// Copy the mod writes into its own saves folder, named after the save.
        /// </summary>
        private string ModCopy => Path.Combine(m_game.ModFolder, "saves", "My_Game.json");
        /// <summary>
        /// Copy written beside the game's saves, in a folder named after the save; when both copies
        /// exist, this one is read first.
        /// </summary>
        private string GameCopy => Path.Combine(m_game.GameSavesFolder, "My_Game", "OverclockingMod.json");


        /// <summary>
        /// Builds a settings file in the shape the mod writes: a machines section with clockRates
        /// and powerEnabled maps, and a farms section with clockRates. Each argument is the raw
        /// inside of one map, so passing "7":300 gives {"7":300}.
        /// </summary>
        private static string File1(string machineRates, string farmRates = "", string powerEnabled = "") =>
            "{\n  \"machines\": {\n    \"clockRates\": {" + machineRates + "},\n    \"powerEnabled\": {" + powerEnabled + "}\n  },\n" +
            "  \"farms\": {\n    \"clockRates\": {" + farmRates + "}\n  }\n}";

        [Fact]
        public void SavedRatesAndTogglesComeBackWhenTheGameIsLoaded()
        {
            // Typing 105 in Exact Value sets a rate that no slider step gives; the file must still
            // hold it as 105.
            var typed = m_host.Opened(m_host.AddMachine());
            m_host.Submit(m_host.Find<TextField>("Exact Value"), "105");
            var machine = m_host.Opened(m_host.AddMachine());
            // Slider step 3 is expected in the file as 600, and turning Power off is saved as
            // false under the same id.
            m_host.DragSlider(3);
            m_host.Click(m_host.Find<Toggle>("Power"));
            var farm = m_host.Opened(m_host.AddFarm());
            // Farm step 2, plant step 1 and harvester step 4 are expected in the file as 400, 200
            // and 800.
            m_host.DragSlider(2);
            var plant = m_host.Opened(m_host.AddOreSortingPlant());
            m_host.DragSlider(1);
            // The plant's Workers toggle is turned off here and is checked again after the load.
            m_host.Click(m_host.Find<Toggle>("Workers"));
            var harvester = m_host.Opened(m_host.AddRainwaterHarvester());
            m_host.DragSlider(4);

            m_host.Save();
            // Both copies must hold every entry. Entries are matched as compact text, so the file
            // has no space between a key and its value.
            foreach (var file in new[] { ModCopy, GameCopy })
            {
                string json = File.ReadAllText(file);
                foreach (var entry in new[] { $"\"{typed.Id}\":105", $"\"{machine.Id}\":600", $"\"{machine.Id}\":false", $"\"{farm.Id}\":400", $"\"{plant.Id}\":200", $"\"{harvester.Id}\":800" })
                    Assert.Contains(entry, json);
            }

            // Puts other values in memory so that the checks after Load can only pass if the
            // values come from the files.
            OverclockManager.SetOverclockRate(machine.Id, 200.Percent());
            FarmOverclockManager.SetOverclockRate(farm.Id, 100.Percent());
            OreSortingOverclockManager.SetOverclockRate(plant.Id, 1000.Percent());
            RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, 100.Percent());
            m_host.Load();

            Assert.Equal(600.Percent(), machine.SpeedFactor);
            Assert.False(OverclockManager.GetPowerEnabled(machine.Id));
            // After the load, the machine with power off is expected to draw 100 and its first
            // input buffer to hold 120. The load therefore reapplies the effects on the entity,
            // not only the stored rate.
            Assert.Equal(100, machine.PowerRequired.Value);
            Assert.Equal(120, machine.InputBuffers[0].Capacity.Value);
            Assert.Equal(400.Percent(), FarmOverclockManager.GetOverclockRate(farm.Id));
            Assert.Equal(200.Percent(), OreSortingOverclockManager.GetOverclockRate(plant));
            Assert.False(OreSortingOverclockManager.GetWorkersEnabled(plant.Id));
            Assert.Equal(800.Percent(), RainwaterHarvesterOverclockManager.GetOverclockRate(harvester));
            Assert.Equal(800, harvester.Capacity.Value);
        }

        [Fact]
        public void GameSavesCopyWinsOverTheModFoldersCopy()
        {
            var machine = m_host.AddMachine();
            m_host.Save();
            // After the delete only the mod folder's copy exists, so Load falls back to it and
            // applies 300.
            File.WriteAllText(ModCopy, File1($"\"{machine.Id}\":300"));
            File.Delete(GameCopy);
            m_host.Load();
            Assert.Equal(300.Percent(), machine.SpeedFactor);

            // Once the game saves copy is back with 250, it is read in place of the mod folder's
            // 300.
            File.WriteAllText(GameCopy, File1($"\"{machine.Id}\":250"));
            m_host.Load();
            Assert.Equal(250.Percent(), machine.SpeedFactor);
        }

        [Fact]
        public void EntitiesThatAreGoneOrOfAnotherTypeAreSkippedAndMissingTogglesAreOn()
        {
            var machine = m_host.AddMachine();
            var farm = m_host.AddFarm();
            var plant = m_host.AddOreSortingPlant();
            m_host.Save();
            // Under machines: a farm id, an id of no entity, and the machine. Under farms: another
            // missing id, the ore sorting plant, and the farm. powerEnabled is left empty.
            File.WriteAllText(GameCopy, File1($"\"{farm.Id}\":500,\"99999\":500,\"{machine.Id}\":400", $"\"99998\":300,\"{plant.Id}\":300,\"{farm.Id}\":200"));

            // Captures the log text written while Load runs.
            string log = PlayerSteps.Logged(m_host.Load);

            Assert.Equal(400.Percent(), machine.SpeedFactor);
            // The machine has no powerEnabled entry, so power and workers both stay on.
            Assert.True(OverclockManager.GetPowerEnabled(machine.Id));
            Assert.True(OverclockManager.GetWorkersEnabled(machine.Id));
            Assert.Equal(200.Percent(), FarmOverclockManager.GetOverclockRate(farm.Id));
            // The plant's id under farms is not taken into the farm dictionary.
            Assert.False(FarmOverclockManager.OverclockDict.ContainsKey(plant.Id));
            var warnings = log.Split('\n').Where(l => l.StartsWith("[Warning]")).ToArray();
            // Ids under machines that are not machines, or no longer exist, each log a warning.
            // The trailing space keeps one id from matching a longer one, such as 9 inside 99.
            Assert.Contains(warnings, l => l.Contains($"EntityId={farm.Id} "));
            Assert.Contains(warnings, l => l.Contains("EntityId=99999 "));
            // Under farms the same mismatches are skipped without any warning.
            Assert.DoesNotContain(warnings, l => l.Contains("99998") || l.Contains($"EntityId={plant.Id} "));
        }

        [Fact]
        public void WithoutASaveFileNothingIsAppliedAndMachineDefaultsStillStart()
        {
            // A new smelter type is made so that the default set below belongs to this type alone.
            var type = m_game.NewSmelterType("Loaded smelter");
            var machine = m_host.AddMachine(type);
            OverclockManager.SetOverclockRate(machine.Id, 200.Percent());
            // Registers the machine's 200% as the default for its type; machines built later are
            // expected to start at it.
            OverclockManager.SetMachineAsDefault(machine);
            File.Delete(ModCopy);
            File.Delete(GameCopy);
            // Clears the manager's private static s_isSaveLoaded flag through reflection, so the
            // following Load runs with that flag false.
            typeof(OverclockManager).GetField("s_isSaveLoaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);

            // With no file in either place, Load applies nothing. The existing machine keeps 200%,
            // and a machine built after the load picks up the type default after one tick.
            m_host.Load();
            var built = m_host.AddMachine(type);
            m_host.Tick();
            Assert.Equal(200.Percent(), machine.SpeedFactor);
            Assert.Equal(200.Percent(), built.SpeedFactor);
            // Removes the type default so it does not stay in the shared static state.
            OverclockManager.RemoveDefaultForPrototype(type);
        }
    }
}
