/*
 * Adds an overclocking panel to the game's ore sorting plant inspector through Harmony patches
 * applied at runtime by reflection, and defines a plain holder for per-plant overclock settings.
 * ApplyPatches locates the inspector type by name, postfixes its first constructor, and postfixes
 * BaseInspector<OreSortingPlant>.OnActivated, or Activate when OnActivated is absent. The
 * constructor postfix builds one panel per inspector instance and caches it in a shared dictionary
 * keyed by that instance. The activation postfix reuses or builds that panel and refreshes it from
 * the current entity. Control changes send the chosen tier and the three toggle states to
 * OreSortingOverclockManager, and the cache is emptied before the inspectors manager disposes for
 * hot reload.
 */
using System;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Entities;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace OverclockingMod.OreSorting {
    /// <summary>
    /// 矿石分拣机超频面板
    /// 在分拣机 Inspector 窗口中添加超频面板
    /// </summary>
    [HarmonyPatch]
    static class OreSortingInspectorPatch {
        /// <summary>
        /// Must be called once with the mod's Harmony instance. Every exception, including
        /// reflection failures from the type scan, is caught and logged, so a failure leaves the
        /// inspector unpatched instead of propagating.
        /// </summary>
        public static void ApplyPatches(Harmony harmony) {
            try {
                System.Type inspectorType = FindOreSortingPlantInspectorType();
                if (inspectorType == null) {
                    Log.Warning("[OverclockingMod] OreSortingPlantInspector type not found, skipping patch");
                    return;
                }

                Log.Info("[OverclockingMod] Found OreSortingPlantInspector: " + inspectorType.FullName);

                // patch 构造函数
                var ctors = inspectorType.GetConstructors(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                // Only ctors[0] receives the postfix, so if the type declares several
                // constructors, inspectors built through the others get their panel lazily on
                // activation instead.
                if (ctors.Length > 0) {
                    harmony.Patch(ctors[0],
                        postfix: new HarmonyMethod(typeof(OreSortingInspectorPatch), nameof(InspectorCtorPostfix)));
                    Log.Info("[OverclockingMod] Patched OreSortingPlantInspector constructor");
                }

                // patch BaseInspector<OreSortingPlant>.OnActivated 或 Activate
                var baseInspectorType = typeof(BaseInspector<OreSortingPlant>);
                // Passing EmptyTypes selects only the parameterless overload. If neither
                // OnActivated nor Activate exists, only a warning is logged, and panels built by
                // the constructor postfix are never refreshed.
                var onActivatedMethod = baseInspectorType.GetMethod("OnActivated",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public,
                    null, System.Type.EmptyTypes, null);

                if (onActivatedMethod != null) {
                    harmony.Patch(onActivatedMethod,
                        postfix: new HarmonyMethod(typeof(OreSortingInspectorPatch), nameof(InspectorOnActivatedPostfix)));
                    Log.Info("[OverclockingMod] Patched BaseInspector<OreSortingPlant>.OnActivated");
                } else {
                    var activateMethod = baseInspectorType.GetMethod("Activate",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public,
                        null, System.Type.EmptyTypes, null);
                    if (activateMethod != null) {
                        harmony.Patch(activateMethod,
                            postfix: new HarmonyMethod(typeof(OreSortingInspectorPatch), nameof(InspectorOnActivatedPostfix)));
                        Log.Info("[OverclockingMod] Patched BaseInspector<OreSortingPlant>.Activate");
                    } else {
                        Log.Warning("[OverclockingMod] No OnActivated/Activate method found on BaseInspector<OreSortingPlant>");
                    }
                }

            } catch (Exception ex) {
                Log.Error("[OverclockingMod] Failed to apply ore sorting inspector patches: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every type in the assembly that holds PanelWithHeader and returns the first
        /// non-abstract one whose simple name is OreSortingPlantInspector, ignoring namespace. It
        /// returns null when nothing matches.
        /// </summary>
        private static System.Type FindOreSortingPlantInspectorType() {
            var asm = typeof(PanelWithHeader).Assembly;
            foreach (var type in asm.GetTypes()) {
                if (type.Name == "OreSortingPlantInspector" && !type.IsAbstract) {
                    return type;
                }
            }
            return null;
        }

        // 存储每个 inspector 实例对应的超频面板
        static readonly Dict<object, OreSortingOverclockPanel> s_inspectorPanels = new Dict<object, OreSortingOverclockPanel>();

        /// <summary>
        /// Builds the panel once per inspector instance and keys the cache by that instance, so
        /// later activations reuse the same controls instead of adding another panel. A second call
        /// for the same instance overwrites the entry.
        /// </summary>
        public static void InspectorCtorPostfix(object __instance) {
            try {
                if (__instance == null) return;
                var type = __instance.GetType();
                if (type.Name != "OreSortingPlantInspector") return;

                // The cast yields null when the instance isn't a BaseInspector<OreSortingPlant>,
                // and then no panel is created.
                var inspector = __instance as BaseInspector<OreSortingPlant>;
                if (inspector == null) return;

                var panel = new OreSortingOverclockPanel();
                panel.CreatePanel(inspector);
                s_inspectorPanels[__instance] = panel;
            } catch (Exception ex) {
                Log.Error("[OverclockingMod] OreSortingInspector: CtorPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Needs an entity to read state from. If no cached panel exists, for example because the
        /// constructor patch wasn't applied, one is built here before the refresh.
        /// </summary>
        public static void InspectorOnActivatedPostfix(object __instance) {
            try {
                if (__instance == null) return;
                var type = __instance.GetType();
                if (type.Name != "OreSortingPlantInspector") return;

                var inspector = __instance as BaseInspector<OreSortingPlant>;
                if (inspector == null || inspector.Entity == null) return;

                var plant = inspector.Entity;

                OreSortingOverclockPanel panel;
                if (!s_inspectorPanels.TryGetValue(__instance, out panel)) {
                    panel = new OreSortingOverclockPanel();
                    panel.CreatePanel(inspector);
                    s_inspectorPanels[__instance] = panel;
                }
                // Panels are cached per inspector, not per plant, so refreshing on every
                // activation is what makes the controls show the settings of the entity the
                // inspector holds at that moment.
                panel.UpdatePanel(inspector);

            } catch (Exception ex) {
                Log.Error("[OverclockingMod] OreSortingInspector: OnActivatedPostfix 异常: " + ex.Message);
            }
        }
        /// <summary>
        /// Dropping all cached panels here also releases the inspector instances used as keys, so
        /// inspectors created after the reload get fresh panels.
        /// </summary>
        [HarmonyPatch(typeof(InspectorsManager), "DisposeForHotReload")]
        [HarmonyPrefix]
        public static void DisposeForHotReloadPrefix() {
            s_inspectorPanels.Clear();
        }
        /// <summary>
        /// 矿石分拣机超频面板
        /// </summary>
        class OreSortingOverclockPanel {
            /// <summary>
            /// The toggles are kept as fields so each callback can read the other toggles' current
            /// values and UpdatePanel can set all of them.
            /// </summary>
            private Toggle _powerToggle;
            private Toggle _workersToggle;
            private Toggle _maintenanceToggle;
            private Toggle _setAsDefaultToggle;
            private EdictSlider _overclockSlider;

            /// <summary>
            /// The callbacks capture the inspector and read inspector.Entity when they fire, so
            /// they act on whichever entity is shown then. Each toggle callback re-reads the stored
            /// rate and resends all four values, so changing one setting keeps the other three.
            /// </summary>
            public void CreatePanel(BaseInspector<OreSortingPlant> inspector) {
                if (inspector == null) return;

                var root = new Column(1.pt());

                // 标题行
                var headerRow = new Row(2.pt()).Fill();
                var powerIcon = new Icon("Assets/Unity/UserInterface/General/Power.svg").Large();
                var titleLabel = new Label(ModTranslation.Tr("Ore Sorting Overclock Level").AsLoc()).FontBold();
                var rateDisplay = new Display().MinDigits(4).Large();
                var overclockControlColumn = new Column().Fill().AlignItemsStretch();

                // 功耗开关
                _powerToggle = new Toggle(false).Label(ModTranslation.Tr("Power").AsLoc()).Tooltip(
                    ModTranslation.Tr("Enable power consumption").AsLoc(), true).OnValueChanged(isOn => {
                    if (inspector == null || inspector.Entity == null) return;
                    var currentRate = OreSortingOverclockManager.GetOverclockRate(inspector.Entity);
                    OreSortingOverclockManager.SetOverclockRate(
                        inspector.Entity.Id, currentRate, isOn, _workersToggle.GetValue(), _maintenanceToggle.GetValue());
                });

                // 工人开关
                _workersToggle = new Toggle(false).Label(ModTranslation.Tr("Workers").AsLoc()).Tooltip(
                    ModTranslation.Tr("Enable workers requirement").AsLoc(), true).OnValueChanged(isOn => {
                    if (inspector == null || inspector.Entity == null) return;
                    var currentRate = OreSortingOverclockManager.GetOverclockRate(inspector.Entity);
                    OreSortingOverclockManager.SetOverclockRate(
                        inspector.Entity.Id, currentRate, _powerToggle.GetValue(), isOn, _maintenanceToggle.GetValue());
                });

                // 维护开关
                _maintenanceToggle = new Toggle(false).Label(ModTranslation.Tr("Maintenance").AsLoc()).Tooltip(
                    ModTranslation.Tr("Enable maintenance requirement").AsLoc(), true).OnValueChanged(isOn => {
                    if (inspector == null || inspector.Entity == null) return;
                    var currentRate = OreSortingOverclockManager.GetOverclockRate(inspector.Entity);
                    OreSortingOverclockManager.SetOverclockRate(
                        inspector.Entity.Id, currentRate, _powerToggle.GetValue(), _workersToggle.GetValue(), isOn);
                });

                // 设为默认
                _setAsDefaultToggle = new Toggle(false).Label(ModTranslation.Tr("Set as Default").AsLoc()).Tooltip(
                    ModTranslation.Tr("Save these settings as default for this building type").AsLoc(), true).OnValueChanged(isOn => {
                    // Turning this on records the current plant as the default source. Turning it
                    // off removes the defaults for the whole prototype, not just for this plant.
                    if (inspector == null || inspector.Entity == null) return;
                    if (isOn) {
                        OreSortingOverclockManager.SetPlantAsDefault(inspector.Entity);
                    } else {
                        // 取消默认：移除该原型的默认设置
                        OreSortingOverclockManager.RemoveDefaultForPrototype(inspector.Entity.Prototype);
                    }
                });

                // 速度滑块（复用 EdictSlider，档位: 100/200/400/600/800/1000/1500/2000/3000）
                _overclockSlider = new EdictSlider(8, (int? step) => {
                }).OnValueChanged(step => {
                    int[] tierPercents = new int[] { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
                    // Out-of-range steps and a missing entity are ignored. For example, step 6
                    // maps to 1500, which becomes 1500.Percent() and is sent together with the
                    // current toggle states.
                    if (step >= 0 && step <= 8 && inspector.Entity != null) {
                        var newRate = tierPercents[step].Percent();
                        // 保留当前功耗/工人/维护状态
                        OreSortingOverclockManager.SetOverclockRate(inspector.Entity.Id, newRate,
                            _powerToggle.GetValue(), _workersToggle.GetValue(), _maintenanceToggle.GetValue());
                    }
                });
                _overclockSlider.UnlockAllSteps();
                _overclockSlider.MinWidth(300.px());

                // 组装面板
                overclockControlColumn.Add(_overclockSlider);
                headerRow.Add(powerIcon);
                headerRow.Add(titleLabel);
                headerRow.Add(rateDisplay);
                headerRow.Add(overclockControlColumn.Fill());
                root.Add(headerRow);

                var toggleRow = new Row(5.pt()).Fill();
                toggleRow.Add(_powerToggle);
                toggleRow.Add(_workersToggle);
                toggleRow.Add(_maintenanceToggle);
                toggleRow.Add(_setAsDefaultToggle);
                root.Add(toggleRow);

                var wrapper = new Column(1.pt());
                wrapper.Add(root);
                // The wrapper column becomes a headed inspector section whose title is two
                // translated strings joined with a dash.
                inspector.AddPanelWithHeader(
                    wrapper
                ).Title((ModTranslation.Tr("Ore Sorting Overclocking") + " - " + ModTranslation.Tr("Designed by EVVANOR")).AsLoc());
            }

            /// <summary>
            /// Reads the stored rate and flags for the entity and writes them into the controls.
            /// </summary>
            public void UpdatePanel(BaseInspector<OreSortingPlant> inspector) {
                if (inspector == null || inspector.Entity == null) return;

                var plant = inspector.Entity;
                var entityId = plant.Id;
                var rate = OreSortingOverclockManager.GetOverclockRate(plant);
                var powerEnabled = OreSortingOverclockManager.GetPowerEnabled(entityId);
                var workersEnabled = OreSortingOverclockManager.GetWorkersEnabled(entityId);
                var maintenanceEnabled = OreSortingOverclockManager.GetMaintenanceEnabled(entityId);

                // 设置滑块档位
                int[] steps = new int[] { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
                int currentStep = 0;
                for (int i = 0; i < steps.Length; i++) {
                    // Converts the Percent to a fraction and scales it by 100 before comparing
                    // within 1 to each tier. For example, 1500% gives 15.0, then 1500, which
                    // matches index 6. Rates matching no tier leave the slider at step 0.
                    if (Math.Abs(rate.ToFix32().ToFloat() * 100f - steps[i]) < 1f) {
                        currentStep = i;
                        break;
                    }
                }

                _overclockSlider.Value(currentStep);
                _powerToggle.Value(powerEnabled);
                _workersToggle.Value(workersEnabled);
                _maintenanceToggle.Value(maintenanceEnabled);
                // The default toggle is on only when this plant is the entity the manager records
                // as the default source.
                _setAsDefaultToggle.Value(OreSortingOverclockManager.IsDefaultSourceEntity(plant));
            }
        }
    }

    /// <summary>
    /// 分拣机超频状态
    /// </summary>
    public class OreSortingSettings {
        /// <summary>
        /// ClockRate uses the same Percent scale as the slider tiers, with Percent.Hundred matching
        /// the first tier of 100.
        /// </summary>
        public Percent ClockRate { get; set; }
        public bool PowerEnabled { get; set; }
        public bool WorkersEnabled { get; set; }
        public bool MaintenanceEnabled { get; set; }

        /// <summary>
        /// The parameterless form means normal speed with power, workers and maintenance all
        /// required.
        /// </summary>
        public OreSortingSettings() {
            ClockRate = Percent.Hundred;
            PowerEnabled = true;
            WorkersEnabled = true;
            MaintenanceEnabled = true;
        }

        /// <summary>
        /// Stores the four values exactly as given, without any range check on the clock rate.
        /// </summary>
        public OreSortingSettings(Percent clockRate, bool power, bool workers, bool maintenance) {
            ClockRate = clockRate;
            PowerEnabled = power;
            WorkersEnabled = workers;
            MaintenanceEnabled = maintenance;
        }
    }
}
