/*
 * Game mod entry point that installs Harmony patches and wires its overclocking,
 * farm-overclocking, ore-sorting, settlement-buffer and save subsystems into the game's lifecycle.
 * The constructor creates the Harmony instance. EarlyInit then applies the patches and loads
 * translations and animation-fix config from the mod's root folder. Initialize resolves game
 * services, initializes the managers, and hooks save and load. Mod data is saved before every game
 * save and again on Dispose, and loaded when the game loop reaches its init state. Dispose also
 * removes this mod's patches.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.PropertiesDb;
using Mafi.Core.GameLoop;
using Mafi.Core.Entities;
using Mafi.Core.Input;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using OverclockingMod.Overclocking;
using OverclockingMod.FarmOverclocking;
using OverclockingMod.OreSorting;
using OverclockingMod.SaveSystem;
using HarmonyLib;
using System;
using System.IO;

namespace OverclockingMod
{
    [CopyrightAttribute("© 2026 样例工坊声明版权所有,任何反编译行为都是违法行为,本项目为闭源项目,本人拥有本代码全部版权. 机器超频MOD")]
    public sealed class OverclockingMod : IMod
    {
        public string Name => "OverclockingMod";
        public int Version => 100;
        public bool IsUiOnly => false;
        public Option<IConfig> ModConfig => Option.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }

        private HarmonyLib.Harmony? m_harmony;
        private static ModManifest? s_manifest;

        public OverclockingMod(ModManifest manifest)
        {
            Manifest = manifest;
            JsonConfig = new ModJsonConfig(this);
            // This id tags every patch made through this instance, so Dispose can remove just this
            // mod's patches with UnpatchAll(m_harmony.Id).
            m_harmony = new HarmonyLib.Harmony("com.overclocking.mod");
            s_manifest = manifest;
        }

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
        {
        }

        public void EarlyInit(DependencyResolver resolver)
        {
            // PatchAll applies the attribute-declared patches in this assembly. The ore-sorting
            // patches are applied separately but through the same instance, so they share the id
            // and are also removed on Dispose.
            m_harmony.PatchAll();
            ModTranslation.Initialize(Manifest.RootDirectoryPath);
            SettlementBuffer.SettlementBufferHooks.Initialize();
            Overclocking.AnimationFixConfigManager.Initialize(Manifest.RootDirectoryPath);
            OreSortingInspectorPatch.ApplyPatches(m_harmony);
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            // 初始化农场超频管理器（依赖 IPropertiesDb）
            var propsDb = resolver.Resolve<IPropertiesDb>();
            FarmOverclockManager.Initialize(propsDb);

            var gameNameConfig = resolver.Resolve<GameNameConfig>();
            // This is null if the saves folder is missing and cannot be created; that null is
            // passed on to SaveLoadManager as is.
            string gameSavesPath = GetGameSavesPath();
            SaveLoadManager.Initialize(Manifest.RootDirectoryPath, gameNameConfig.GameName, gameSavesPath);
            var entitiesManager = resolver.Resolve<IEntitiesManager>();
            var inputScheduler = resolver.Resolve<IInputScheduler>();
            var protosDb = resolver.Resolve<ProtosDb>();
            var simLoopEvents = resolver.Resolve<SimLoopEvents>();
            OverclockManager.Initialize(entitiesManager, inputScheduler);
            // Runs before each game save. The exception is caught and logged inside the handler,
            // so a failed mod save does not propagate into the game's save.
            simLoopEvents.BeforeSave.AddNonSaveable<OverclockingMod>(this, () => {
                try
                {
                    SaveLoadManager.SaveAll();
                }
                catch (Exception ex)
                {
                    Log.Error($"[OverclockingMod] 保存失败: {ex.Message}");
                }
            });
            var gameLoopEvents = resolver.Resolve<IGameLoopEvents>();
            // Loading waits until the game loop registers its init state and uses the entities
            // manager and proto database resolved above. Unlike saving, exceptions here are not
            // caught.
            gameLoopEvents.RegisterInitState(this, new Action(() =>
            {
                Log.Info("[OverclockingMod] 尝试加载保存数据");
                SaveLoadManager.LoadAndApplyAll(entitiesManager, protosDb);
            }));
            entitiesManager.OnUpgradeJustPerformed.AddNonSaveable<OverclockingMod>(this, new Action<IUpgradableEntity, IEntityProto>(OnUpgradeJustPerformed));
        }

        private void OnUpgradeJustPerformed(IUpgradableEntity entity, IEntityProto oldProto)
        {
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "default";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (Array.IndexOf(invalidChars, c) < 0)
                    sb.Append(c);
                else
                    sb.Append('_');
            }
            return sb.ToString();
        }

        private string? GetGameSavesPath()
        {
            // The path is the roaming application-data folder plus the game's Saves subfolder,
            // created here if absent.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string gameSavesPath = Path.Combine(roaming, "Captain of Industry", "Saves");
            if (!Directory.Exists(gameSavesPath))
            {
                try
                {
                    Directory.CreateDirectory(gameSavesPath);
                }
                catch (Exception ex)
                {
                    Log.Error($"[OverclockingMod] Failed to create game saves directory: {ex.Message}");
                    // A failed CreateDirectory yields null rather than throwing, so Initialize
                    // continues.
                    return null;
                }
            }
            return gameSavesPath;
        }

        public void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig)
        {
        }

        /// <summary>
        /// Saving and unpatching sit in separate try blocks, so a failed save still lets the
        /// patches be removed. Each failure is only logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Log.Info("[OverclockingMod] 保存MOD数据（Dispose）");
                SaveLoadManager.SaveAll();
            }
            catch (Exception ex)
            {
                Log.Error($"[OverclockingMod] 保存失败: {ex.Message}");
            }
            try
            {
                // The null-conditional call skips unpatching when no Harmony instance is held.
                m_harmony?.UnpatchAll(m_harmony.Id);
            }
            catch (Exception ex)
            {
                Log.Error($"[OverclockingMod] 卸载补丁失败: {ex.Message}");
            }
        }
    }
}
