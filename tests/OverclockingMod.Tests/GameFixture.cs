using System;
using System.IO;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Hosting;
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
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            GameSavesFolder = Path.Combine(Root, "config", "Captain of Industry", "Saves");
            Host = GameHost.Start(ModFolder, "My:Game", false, m => new OverclockingMod.OverclockingMod(m), m => new OtherMod(m));
        }

        public IMod Mod => Host.Mods[0];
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
