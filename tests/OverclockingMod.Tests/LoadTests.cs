/*
 * Checks that loading the mod installs its Harmony patches and config file, and that unloading
 * removes them again. It also checks which other mods the game's inspector manager receives, and
 * which inspectors open for each kind of building. Patches are found by the owner id the mod
 * registers with Harmony. Every test shares one game fixture through the "Game" collection. The
 * unload test therefore restores the mod in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.WellPumps;
using Mafi.Core.Mods;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Library;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J1 and J2: the game loads and unloads the mod.</summary>
    [Collection("Game")]
    public sealed class LoadTests
    {
        /// <summary>
        /// Harmony owner id that tells this mod's patches apart from patches installed by any other
        /// owner.
        /// </summary>
        private const string ModHarmonyId = "com.overclocking.mod";
        private readonly GameFixture m_game;
        public LoadTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// Collects the prefix and postfix methods of every patched method in the process, keeping
        /// only those whose owner is this mod; after an unload this should be empty.
        /// </summary>
        private static MethodInfo[] AppliedPatchMethods() => Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
            .Where(p => p.owner == ModHarmonyId).Select(p => p.PatchMethod).ToArray();

        /// <summary>
        /// The null-conditional plus the comparison with true turns a method Harmony has never
        /// patched (null patch info) into false instead of throwing.
        /// </summary>
        private static bool IsPatchedByMod(MethodBase target) => Harmony.GetPatchInfo(target)?.Owners.Contains(ModHarmonyId) == true;

        [Fact]
        public void LoadingAppliesEveryPatchOfTheAssemblyToItsTarget()
        {
            // Finds patch methods by convention: static methods declared on any type of the mod
            // assembly whose names end in Prefix or Postfix.
            var patchMethods = typeof(OverclockingMod.OverclockingMod).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.Name.EndsWith("Prefix") || m.Name.EndsWith("Postfix"))
                .ToArray();
            var applied = AppliedPatchMethods();

            // Pins the count, so adding or removing a patch method must update this number along
            // with the target list below.
            Assert.Equal(23, patchMethods.Length);
            Assert.All(patchMethods, m => Assert.Contains(m, applied));
            // Targets are looked up by the same kind of names the patches use, including explicit
            // interface implementations named by their full interface path and the first
            // constructor of each inspector type.
            var targets = new MethodBase[]
            {
                AccessTools.PropertyGetter(typeof(Machine), "PowerRequired"),
                AccessTools.PropertyGetter(typeof(Machine), "ComputingRequired"),
                AccessTools.PropertyGetter(typeof(Machine), "MaintenanceCosts"),
                AccessTools.PropertyGetter(typeof(Machine), "WorkersNeeded"),
                AccessTools.Method(typeof(Farm), "Mafi.Core.Population.IEntityWithWorkers.get_WorkersNeeded"),
                AccessTools.Method(typeof(OreSortingPlant), "Mafi.Core.Factory.ElectricPower.IElectricityConsumingEntity.get_PowerRequired"),
                AccessTools.Method(typeof(OreSortingPlant), "Mafi.Core.Maintenance.IMaintainedEntity.get_MaintenanceCosts"),
                AccessTools.Method(typeof(OreSortingPlant), "Mafi.Core.Population.IEntityWithWorkers.get_WorkersNeeded"),
                AccessTools.Method(typeof(ProductBuffer), "ForceNewCapacityTo"),
                AccessTools.Method(typeof(AnimationWithPauseState), "Start"),
                typeof(InspectorsManager).GetConstructors()[0],
                AccessTools.Method(typeof(WellPump), "TryGetNewWork"),
                AccessTools.Method(typeof(RainwaterHarvester), "Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate"),
                AccessTools.Method(typeof(BaseInspector<OreSortingPlant>), "OnActivated"),
                typeof(OreSortingPlantInspector).GetConstructors()[0],
                AccessTools.Method(typeof(InspectorsManager), "DisposeForHotReload"),
            };
            // The declaring type and name are passed as the failure message, so a failing run
            // names the target that lost its patch.
            Assert.All(targets, t => Assert.True(IsPatchedByMod(t), t.DeclaringType + "." + t.Name));
            Assert.True(File.Exists(Path.Combine(m_game.ModFolder, "config", "animation_fix.txt")));
        }

        [Fact]
        public void BeforeSaveWritesTheSaveFileAndExitSavesAndRemovesOnlyThisModsPatches()
        {
            string saveFile = Path.Combine(m_game.ModFolder, "saves", "My_Game.json");
            // Deleting first means the later existence check can only pass if Save wrote the file
            // anew.
            File.Delete(saveFile);
            m_game.Host.Save();
            Assert.True(File.Exists(saveFile));

            // A second Harmony owner patches a local method, so Exit can be shown to unpatch only
            // this mod's owner id.
            var other = new Harmony("other.mod");
            var target = AccessTools.Method(typeof(LoadTests), nameof(PatchedByOtherMod));
            other.Patch(target, postfix: new HarmonyMethod(typeof(LoadTests), nameof(OtherModPostfix)));
            // Deleted again so the next assertion proves that Exit itself saves.
            File.Delete(saveFile);
            try
            {
                m_game.Host.Exit();
                Assert.True(File.Exists(saveFile));
                Assert.Empty(AppliedPatchMethods());
                Assert.Contains("other.mod", Harmony.GetPatchInfo(target).Owners);
            }
            finally
            {
                // The other owner's patch is removed and the mod's EarlyInit runs again, so the
                // tests that share this fixture after this one see the mod loaded once more.
                other.UnpatchAll("other.mod");
                m_game.Mod.EarlyInit(m_game.Host.Resolver);
            }
        }

        /// <summary>
        /// Patch target for the other owner; it lives in the test class so that no game method is
        /// touched.
        /// </summary>
        private static int PatchedByOtherMod() => 1;
        private static void OtherModPostfix() { }

        [Fact]
        public void InspectorsManagerReceivesEveryOtherModButNotThisOne()
        {
            var mods = m_game.Host.InspectorsManager.Mods;
            // The manager holds exactly one mod, the fixture's OtherMod, so this mod is kept out
            // of its list.
            Assert.Single(mods);
            Assert.IsType<OtherMod>(mods[0]);
        }

        [Fact]
        public void OpeningBuildingsOpensTheModsInspectorsAndTheModsPanelInTheOreSortingInspector()
        {
            var host = m_game.Host;
            Assert.Equal("CustomMachineInspector", host.Open(host.AddMachine()).GetType().Name);
            Assert.Equal("CustomFarmInspector", host.Open(host.AddFarm()).GetType().Name);
            Assert.Equal("CustomRainwaterHarvesterInspector", host.Open(host.AddRainwaterHarvester()).GetType().Name);
            Assert.Equal("SettlementBufferFullInspector", host.Open(host.AddSettlementModule()).GetType().Name);
            Assert.IsType<OreSortingPlantInspector>(host.Open(host.AddOreSortingPlant()));
            // The ore sorting plant keeps the game's own inspector type, so the mod's part is
            // found as a panel with this header instead of as a different inspector.
            Assert.NotNull(host.Find<PanelWithHeader>("Ore Sorting Overclocking"));
        }
    }
}
