using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Hosting;
using Mafi.Unity.Ui.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverclockingModTests
{
    /// <summary>
    /// Starts one stand-in game with the mod and one other mod for the whole run: the mod's managers are
    /// static and Harmony patches are process-wide. The user's application data points at a temporary folder.
    /// </summary>
    public sealed class GameFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ocm-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string ModFolder;
        public readonly string GameSavesFolder;
        public readonly GameHost Host;

        public GameFixture()
        {
            ModFolder = Path.Combine(Root, "mod");
            Directory.CreateDirectory(ModFolder);
            // The user's application data must exist, or the runtime reports no such folder.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
            Host = GameHost.Start(ModFolder, "My:Game", false, m => new OverclockingMod.OverclockingMod(m), m => new OtherMod(m));
            // The mod keeps its copy in the game's own folder under the user's application data.
            GameSavesFolder = Path.Combine(Directory.GetDirectories(Path.Combine(Root, "config")).Single(), "Saves");
        }

        public IMod Mod => Host.Mods[0];

        /// <summary>A machine type like the stand-in's smelter, under its own id, so that defaults set for it stay in one test.</summary>
        public MachineProto NewSmelterType(string id, int animationTicks = 1200, AnimationWithPauseParams.FillAnimationMode mode = AnimationWithPauseParams.FillAnimationMode.FullAnimation)
        {
            var s = Host.Protos.Smelter;
            return new MachineProto(id, s.ConsumedPowerPerTick, s.ComputingConsumed, s.Costs, s.Recipes, s.InputBuffers, s.OutputBuffers, s.BoostCost,
                new AnimationWithPauseParams(mode, Duration.FromTicks(animationTicks)));
        }
    }

    /// <summary>A player's steps that every test takes.</summary>
    public static class PlayerSteps
    {
        /// <summary>Opens the entity's inspector and hands the entity back.</summary>
        public static T Opened<T>(this GameHost host, T entity) where T : IEntity
        {
            host.Open(entity);
            return entity;
        }

        /// <summary>Drags the open inspector's overclock slider to the step.</summary>
        public static void DragSlider(this GameHost host, int step) => host.Drag(host.Find<EdictSlider>(), step);

        /// <summary>What the game's log printed while the action ran.</summary>
        public static string Logged(Action action)
        {
            var output = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try { action(); } finally { Console.SetOut(output); }
            return captured.ToString();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Another mod loaded beside this one.</summary>
    public sealed class OtherMod : IMod
    {
        public OtherMod(ModManifest manifest) { Manifest = manifest; }
        public string Name => "OtherMod";
        public int Version => 1;
        public bool IsUiOnly => false;
        public Option<IConfig> ModConfig => Option.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig => null;
        public void RegisterPrototypes(ProtoRegistrator registrator) { }
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }
        public void EarlyInit(DependencyResolver resolver) { }
        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }
        public void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig) { }
        public void Dispose() { }
    }
}
