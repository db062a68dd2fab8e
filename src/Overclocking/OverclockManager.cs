/*
 * Keeps per-machine overclock rates and four on/off toggles (power, workers, computing,
 * maintenance) in static dictionaries keyed by entity ID, and pushes changes into live machines.
 * SetOverclockRate is the single write path: TrySetOverclockRate and ApplyDefaultToMachine both
 * end there, and it reaches a placed machine only after Initialize has supplied the entity manager
 * and input scheduler. A rate change sets the machine's base speed and rescales its product
 * buffers through reflection, then refreshes properties and maintenance and queues two
 * ToggleEnabledCmd commands. The GetNew*Cost methods turn a rate into power, computing,
 * maintenance and worker figures by raising the rate to a fixed exponent. Prototype defaults are
 * captured from a chosen machine and applied once per entity, but only after MarkSaveLoaded has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.EntityUpkeep;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Input;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Machine = Mafi.Core.Factory.Machines.Machine;

namespace OverclockingMod.Overclocking;

#nullable enable
public static class OverclockManager {
    /// <summary>
    /// Every stored or applied rate is clamped into this range, so a request of 5000% becomes 3000%
    /// and 0% becomes 1%.
    /// </summary>
    public static readonly Percent MAX_OVERCLOCK_RATE = 3000.Percent();
    public static readonly Percent MIN_OVERCLOCK_RATE = 1.Percent();

    /// <summary>
    /// Exponents applied to the rate as a fraction; above 1 they make cost grow faster than speed,
    /// so at 200% power is 2^1.24 ≈ 2.36 times the base, while at 50% it is about 0.42 times.
    /// </summary>
    private static readonly Fix32 POWER_EXPONENT = Fix32.FromFloat(1.24f);
    private static readonly Fix32 COMPUTING_EXPONENT = Fix32.FromFloat(1.12f);
    private static readonly Fix32 MAINTENANCE_EXPONENT = Fix32.FromFloat(1.73f);
    private static readonly Fix32 WORKERS_EXPONENT = Fix32.FromFloat(1.33f);

    /// <summary>
    /// Null until Initialize runs; SetOverclockRate still records settings before then but cannot
    /// touch a live machine.
    /// </summary>
    private static IEntitiesManager? s_entityManager;
    private static IInputScheduler? s_inputScheduler;

    // Per-entity override dictionaries
    private static Dict<EntityId, Percent> s_overclockDict = new();
    /// <summary>
    /// Toggle states per entity; a missing entry reads as enabled through the Get*Enabled methods.
    /// </summary>
    private static Dict<EntityId, bool> s_powerEnabledDict = new();
    private static Dict<EntityId, bool> s_workersEnabledDict = new();
    private static Dict<EntityId, bool> s_computingEnabledDict = new();
    private static Dict<EntityId, bool> s_maintenanceEnabledDict = new();

    // Default settings per prototype ID (keyed by Proto.ID, not full IProto)
    private static Dict<Proto.ID, OverclockSettings> s_defaultSettingsDict = new();
    /// <summary>
    /// Which entity's settings became the prototype default, read by IsDefaultSourceEntity;
    /// SetMachineAsDefault overwrites it, so only the latest source counts.
    /// </summary>
    private static Dict<Proto.ID, EntityId> s_defaultSourceEntities = new();

    // Tracks which entities have already had default prototype settings applied
    private static Dict<EntityId, bool> s_initializedEntities = new();

    // Tracks last known overclock rate per machine to detect changes
    private static Dict<EntityId, Percent> s_lastOverclockRate = new();

    // Tracks original buffer capacities per machine for scaling
    private static Dict<EntityId, Dict<ProductProto, Quantity>> s_originalBufferCapacities = new();

    // Set once the load step has run, with or without a save file; prototype defaults are only applied after that.
    private static bool s_isSaveLoaded = false;

    /// <summary>
    /// Read-only views of the internal dictionaries; callers cannot add or remove entries through
    /// them.
    /// </summary>
    public static IReadOnlyDictionary<EntityId, Percent> OverclockDict => s_overclockDict;
    public static IReadOnlyDictionary<EntityId, bool> PowerEnabledDict => s_powerEnabledDict;
    public static IReadOnlyDictionary<EntityId, bool> WorkersEnabledDict => s_workersEnabledDict;
    public static IReadOnlyDictionary<EntityId, bool> ComputingEnabledDict => s_computingEnabledDict;
    public static IReadOnlyDictionary<EntityId, bool> MaintenanceEnabledDict => s_maintenanceEnabledDict;
    public static IReadOnlyDictionary<Proto.ID, OverclockSettings> DefaultSettingsDict => s_defaultSettingsDict;
    public static IReadOnlyDictionary<Proto.ID, EntityId> DefaultSourceEntities => s_defaultSourceEntities;

    /// <summary>
    /// Must run before rate changes can reach placed machines; a later call replaces both
    /// references.
    /// </summary>
    public static void Initialize(IEntitiesManager entityManager, IInputScheduler inputScheduler) {
        s_entityManager = entityManager;
        s_inputScheduler = inputScheduler;
    }

    /// <summary>
    /// Called once the load step has run, with or without a save file: enables applying prototype defaults and resets
    /// the tracking of entities that already received them.
    /// </summary>
    public static void MarkSaveLoaded() {
        // Clearing the tracking lets every machine receive prototype defaults on its next
        // ApplyDefaultToMachine call, even if it was marked before.
        s_isSaveLoaded = true;
        s_initializedEntities.Clear();
    }

    public static bool TrySetOverclockRate(IStaticEntity entity, Percent clockRate, out string statusMessage) {
        clockRate = clockRate.Clamp(MIN_OVERCLOCK_RATE, MAX_OVERCLOCK_RATE);

        // Only Machine entities can be overclocked; the message goes back to the caller and
        // nothing is stored.
        if (entity is not Machine machine) {
            statusMessage = "超频仅支持机器类型的实体";
            return false;
        }

        // No toggle arguments are passed, so this call also stores all four toggles for the entity
        // as enabled.
        SetOverclockRate(machine.Id, clockRate);
        statusMessage = $"[超频设置] 成功将机器 {machine.Prototype.Id} (ID: {machine.Id}) 的超频率设置为 {clockRate}";
        return true;
    }

    public static bool TryRemoveEntity(Machine entity) {
        // True only when an overclock override existed; the default-applied marker and cached
        // buffer capacities go with it, so a later call treats the entity as uninitialized and
        // re-reads its buffer capacities.
        var removed = s_overclockDict.ContainsKey(entity.Id) && s_overclockDict.TryRemove(entity.Id, out _);
        if (removed) {
            s_initializedEntities.Remove(entity.Id);
            s_originalBufferCapacities.Remove(entity.Id);
        }
        return removed;
    }

    public static void SetOverclockRate(EntityId entityId, Percent clockRate, bool powerEnabled = true, bool workersEnabled = true, bool computingEnabled = true, bool maintenanceEnabled = true) {
        clockRate = clockRate.Clamp(MIN_OVERCLOCK_RATE, MAX_OVERCLOCK_RATE);

        // A missing entry counts as a change, so the first call for any entity always goes on to
        // update the live machine.
        bool clockRateChanged = !s_lastOverclockRate.TryGetValue(entityId, out var oldRate) || oldRate != clockRate;
        bool powerChanged = !s_powerEnabledDict.TryGetValue(entityId, out var oldPower) || oldPower != powerEnabled;
        bool workersChanged = !s_workersEnabledDict.TryGetValue(entityId, out var oldWorkers) || oldWorkers != workersEnabled;
        bool computingChanged = !s_computingEnabledDict.TryGetValue(entityId, out var oldComputing) || oldComputing != computingEnabled;
        bool maintenanceChanged = !s_maintenanceEnabledDict.TryGetValue(entityId, out var oldMaintenance) || oldMaintenance != maintenanceEnabled;

        bool settingsChanged = clockRateChanged || powerChanged || workersChanged || computingChanged || maintenanceChanged;

        // Update per-entity overrides (overclock rate + all toggle states)
        if (s_overclockDict.ContainsKey(entityId)) {
            s_overclockDict[entityId] = clockRate;
        } else {
            s_overclockDict.TryAdd(entityId, clockRate);
        }

        // Save toggle state
        s_powerEnabledDict[entityId] = powerEnabled;
        s_workersEnabledDict[entityId] = workersEnabled;
        s_computingEnabledDict[entityId] = computingEnabled;
        s_maintenanceEnabledDict[entityId] = maintenanceEnabled;

        // This copy, not s_overclockDict, is what the next call compares against to detect a rate
        // change.
        s_lastOverclockRate[entityId] = clockRate;

        // Settings are stored even when nothing changed; only the live-machine work is skipped.
        if (!settingsChanged) {
            return;
        }

        if (s_entityManager == null || s_inputScheduler == null) {
            return;
        }

        // Also update the currently placed entity if it exists
        if (s_entityManager.TryGetEntity<Machine>(entityId, out var machine)) {
            // Speed and buffers are touched only when the rate itself changed; a toggle-only
            // change goes straight to refreshing properties and maintenance.
            if (clockRateChanged)
            {
                // 混合方案：保持 Machine 完整工作状态，只调整所有设置
                try
                {
                    // 调用 Machine 自己的方法设置基础速度倍率
                    var setBaseSpeedFactorMethod = typeof(Machine).GetMethod(
                        "SetBaseSpeedFactor",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (setBaseSpeedFactorMethod != null)
                    {
                        // Passes the clamped rate to Machine's non-public SetBaseSpeedFactor,
                        // found by name through reflection.
                        setBaseSpeedFactorMethod.Invoke(machine, [clockRate]);
                    }
                    else
                    {
                        // Fallback path: writes m_speedFactorBase directly, then calls
                        // updateSpeedFactor so the derived speed is recomputed from the new base.
                        Log.Error("[OverclockingMod] SetOverclockRate: SetBaseSpeedFactor method NOT found!");
                        // 备用方案：直接设置字段并调用 updateSpeedFactor
                        var speedFactorField = typeof(Machine).GetField(
                            "m_speedFactorBase",
                            BindingFlags.Instance | BindingFlags.NonPublic);

                        if (speedFactorField != null)
                        {
                            speedFactorField.SetValue(machine, clockRate);
                            var updateMethod = typeof(Machine).GetMethod(
                                "updateSpeedFactor",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            if (updateMethod != null)
                            {
                                updateMethod.Invoke(machine, null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Speed errors are logged and swallowed, so buffer rescaling below still runs.
                    Log.Error($"[OverclockingMod] SetOverclockRate: 设置基础速度失败: {ex.Message}\n{ex.StackTrace}");
                }

                // 调整输入输出缓冲区容量
                UpdateMachineBufferCapacities(machine, clockRate);
            }

            // ── 更新属性并通知 UI ──
            machine.UpdateProperties();

            // ── 维护费用按需刷新 ──
            machine.Maintenance.RefreshMaintenanceCost();

            // 提交两次 ToggleEnabledCmd
            s_inputScheduler.ScheduleInputCmd<ToggleEnabledCmd>(new ToggleEnabledCmd(entityId));
            // Two ToggleEnabledCmd commands for the same entity are queued back to back; if each
            // flips the enabled flag, the pair leaves it where it started.
            s_inputScheduler.ScheduleInputCmd<ToggleEnabledCmd>(new ToggleEnabledCmd(entityId));
        }
    }

    /// <summary>
    /// 根据超频率调整机器的输入输出缓冲区容量（通过反射获取内部字段）
    /// </summary>
    private static void UpdateMachineBufferCapacities(Machine machine, Percent clockRate)
    {
        // Any reflection or buffer error is logged and the machine keeps whatever capacities it
        // already had.
        try
        {
            // 使用反射获取内部缓冲区字段
            var inputBuffersField = typeof(Machine).GetField(
                "m_inputBuffers",
                BindingFlags.Instance | BindingFlags.NonPublic);
            var outputBuffersField = typeof(Machine).GetField(
                "m_outputBuffers",
                BindingFlags.Instance | BindingFlags.NonPublic);

            // If either private field cannot be found by name, no buffer is resized.
            if (inputBuffersField == null || outputBuffersField == null)
                return;

            var inputBuffers = inputBuffersField.GetValue(machine);
            var outputBuffers = outputBuffersField.GetValue(machine);

            // 确保基础容量已保存
            if (!s_originalBufferCapacities.ContainsKey(machine.Id))
            {
                // The map is created once per machine and filled lazily during the buffer walk, so
                // the first capacities seen count as originals and later rates scale from them
                // instead of compounding.
                s_originalBufferCapacities[machine.Id] = new Dict<ProductProto, Quantity>();
            }
            var originalCapacities = s_originalBufferCapacities[machine.Id];

            // The rate as a fraction, e.g. 2.5 for 250%.
            float multiplier = clockRate.ToFloat();

            // 调整输入缓冲区
            UpdateBuffersCapacityFromLystStruct(inputBuffers, originalCapacities, multiplier);

            // 调整输出缓冲区
            UpdateBuffersCapacityFromLystStruct(outputBuffers, originalCapacities, multiplier);
        }
        catch (Exception ex)
        {
            Log.Error($"[OverclockingMod] UpdateMachineBufferCapacities failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Walks a list-like struct by reading its Count property and private m_items array, visiting
    /// only the first Count slots because the backing array can be longer; each IProductBuffer
    /// found is resized to its original capacity times the multiplier.
    /// </summary>
    private static void UpdateBuffersCapacityFromLystStruct(object? lystStructObj, Dict<ProductProto, Quantity> originalCapacities, float multiplier)
    {
        if (lystStructObj == null) return;

        try
        {
            var lystType = lystStructObj.GetType();
            var countProperty = lystType.GetProperty("Count");
            var itemsField = lystType.GetField("m_items", BindingFlags.Instance | BindingFlags.NonPublic);

            if (countProperty == null || itemsField == null) return;

            int count = (int)countProperty.GetValue(lystStructObj)!;
            var items = itemsField.GetValue(lystStructObj);

            if (items == null) return;
            var itemsType = items.GetType();
            // Anything other than an array in m_items is left alone.
            if (!itemsType.IsArray) return;

            var itemsArray = items as Array;
            for (int i = 0; i < count; i++)
            {
                object? bufferObj = itemsArray!.GetValue(i);
                if (bufferObj == null) continue;

                // 使用 ProductBuffer 类型（IProductBuffer 没有 ForceNewCapacityTo 方法）
                if (bufferObj is not IProductBuffer productBuffer) continue;

                // The first capacity seen for a product is kept; input and output buffers share
                // this per-machine map, keyed by product.
                if (!originalCapacities.ContainsKey(productBuffer.Product))
                {
                    originalCapacities[productBuffer.Product] = productBuffer.Capacity;
                }

                Quantity baseCapacity = originalCapacities[productBuffer.Product];
                // Example: original 40 and multiplier 2.5 give 2.5 × 100 = 250%, so the new
                // capacity is 100.
                Quantity newCapacity = baseCapacity.ScaledBy((multiplier * 100f).Percent());

                // 使用 ProductBuffer 类型调整缓冲区容量
                if (bufferObj is ProductBuffer buffer)
                {
                    // Only concrete ProductBuffer instances are resized; other IProductBuffer
                    // types still get their capacity recorded.
                    buffer.ForceNewCapacityTo(newCapacity);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[OverclockingMod] UpdateBuffersCapacityFromLystStruct failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Same scaling as UpdateBuffersCapacityFromLystStruct, but over any enumerable of buffers
    /// instead of reading private list fields.
    /// </summary>
    private static void UpdateBuffersCapacity(System.Collections.IEnumerable? buffers, Dict<ProductProto, Quantity> originalCapacities, float multiplier) {
        if (buffers == null) return;

        foreach (object bufferObj in buffers) {
            // 使用 ProductBuffer 类型（IProductBuffer 没有 ForceNewCapacityTo 方法）
            if (bufferObj is not IProductBuffer productBuffer) continue;

            if (!originalCapacities.ContainsKey(productBuffer.Product)) {
                originalCapacities[productBuffer.Product] = productBuffer.Capacity;
            }

            Quantity baseCapacity = originalCapacities[productBuffer.Product];
            Quantity newCapacity = baseCapacity.ScaledBy((multiplier * 100f).Percent());

            // 使用 ProductBuffer 类型调整缓冲区容量
            if (bufferObj is ProductBuffer buffer) {
                buffer.ForceNewCapacityTo(newCapacity);
            }
        }
    }

    /// <summary>
    /// 获取机器的电力枢纽启用状态
    /// </summary>
    public static bool GetPowerEnabled(EntityId entityId) {
        // A missing entry returns true, matching the defaults SetOverclockRate uses; the three
        // getters below follow the same rule.
        return s_powerEnabledDict.TryGetValue(entityId, out var enabled) ? enabled : true;
    }

    /// <summary>
    /// 获取机器的工人启用状态
    /// </summary>
    public static bool GetWorkersEnabled(EntityId entityId) {
        return s_workersEnabledDict.TryGetValue(entityId, out var enabled) ? enabled : true;
    }

    /// <summary>
    /// 获取机器的计算机启用状态
    /// </summary>
    public static bool GetComputingEnabled(EntityId entityId) {
        return s_computingEnabledDict.TryGetValue(entityId, out var enabled) ? enabled : true;
    }

    /// <summary>
    /// 获取机器的维护启用状态
    /// </summary>
    public static bool GetMaintenanceEnabled(EntityId entityId) {
        return s_maintenanceEnabledDict.TryGetValue(entityId, out var enabled) ? enabled : true;
    }

    /// <summary>
    /// Marks the current entity as the default source: saves its overclock rate + toggle states,
    /// binds the prototype ID to this entity, and overrides any previously bound entity.
    /// </summary>
    public static void SetMachineAsDefault(Machine machine) {
        if (machine == null) return;

        // Unset values fall back to 100% and enabled, so a machine that was never customized still
        // yields a complete default.
        var currentRate = GetOverclockRate(machine);
        var powerEnabled = GetPowerEnabled(machine.Id);
        var workersEnabled = GetWorkersEnabled(machine.Id);
        var computingEnabled = GetComputingEnabled(machine.Id);
        var maintenanceEnabled = GetMaintenanceEnabled(machine.Id);

        var settings = new OverclockSettings(currentRate, powerEnabled, workersEnabled, computingEnabled, maintenanceEnabled);
        // Keyed by prototype ID, so every machine of that prototype shares this one entry.
        s_defaultSettingsDict[machine.Prototype.Id] = settings;
        s_defaultSourceEntities[machine.Prototype.Id] = machine.Id;
    }

    public static bool TryGetDefaultForPrototype(IProto prototype, out OverclockSettings settings) {
        return s_defaultSettingsDict.TryGetValue(prototype.Id, out settings);
    }

    /// <summary>
    /// Checks if the machine is the source entity for its prototype's default settings.
    /// </summary>
    public static bool IsDefaultSourceEntity(Machine machine) {
        if (machine == null) return false;
        // True only when this exact entity is the recorded source for its prototype.
        return s_defaultSourceEntities.TryGetValue(machine.Prototype.Id, out var sourceId) && sourceId == machine.Id;
    }

    /// <summary>
    /// Removes both the settings and the source binding; machines that already received the
    /// defaults keep their stored values.
    /// </summary>
    public static void RemoveDefaultForPrototype(IProto prototype) {
        s_defaultSettingsDict.Remove(prototype.Id);
        s_defaultSourceEntities.Remove(prototype.Id);
    }

    /// <summary>
    /// Apply the prototype's default overclock settings and toggle states to a machine, once per entity.
    /// Does nothing until the load step has run (see s_isSaveLoaded).
    /// </summary>
    public static void ApplyDefaultToMachine(Machine machine) {
        if (machine == null) return;
        // Skipped until the load step has run, so machines created during loading keep whatever
        // rates were stored for them.
        if (!s_isSaveLoaded) return;

        // Only apply defaults once per entity
        if (s_initializedEntities.ContainsKey(machine.Id)) return;

        // Without a default for the prototype the entity is not marked, so it can still receive a
        // default set later.
        if (!s_defaultSettingsDict.TryGetValue(machine.Prototype.Id, out var settings)) return;

        // Marked before applying, so a repeat call for the same entity returns early above.
        s_initializedEntities.TryAdd(machine.Id, true);

        // Goes through SetOverclockRate, so the live machine is updated when any value differs
        // from what is stored.
        SetOverclockRate(machine.Id, settings.ClockRate,
            settings.PowerEnabled, settings.WorkersEnabled, settings.ComputingEnabled, settings.MaintenanceEnabled);
    }

    public static Electricity GetNewPowerCost(Machine entity, Percent clockRate) {
        // Prototypes that use no power return zero at any rate.
        if (entity == null || entity.Prototype.ConsumedPowerPerTick <= Electricity.Zero) return Electricity.Zero;

        // 启用状态下电力系数 = 超频倍率^1.24
        bool enabled = GetPowerEnabled(entity.Id);
        // With power scaling disabled, the prototype's base power is returned unscaled at any
        // rate.
        if (!enabled) return entity.Prototype.ConsumedPowerPerTick;

        var basePower = (Fix32)entity.Prototype.ConsumedPowerPerTick.Value;
        Fix32 exponentMultiplier = clockRate.ToFix32().Pow(POWER_EXPONENT);
        // Example: base 100 at 200% gives 100 × 2.362 = 236.2, floored to 236.
        return new Electricity((basePower * exponentMultiplier).ToIntFloored());
    }

    public static Computing GetNewComputingCost(Machine entity, Percent clockRate) {
        if (entity == null || entity.Prototype.ComputingConsumed <= Computing.Zero) return Computing.Zero;

        // 计算机禁用时无额外消耗
        bool enabled = GetComputingEnabled(entity.Id);
        // With computing scaling disabled, the prototype's base computing is returned unscaled.
        if (!enabled) return entity.Prototype.ComputingConsumed;

        var baseComputing = (Fix32)entity.Prototype.ComputingConsumed.Value;
        Fix32 exponentMultiplier = clockRate.ToFix32().Pow(COMPUTING_EXPONENT);
        // Example: base 10 at 200% gives 10 × 2.173 = 21.73, floored to 21.
        return new Computing((baseComputing * exponentMultiplier).ToIntFloored());
    }

    public static Percent GetNewMaintenanceCost(Machine entity, Percent clockRate) {
        // Returns a multiplier, not an amount: 0% when the prototype has no maintenance, 100% when
        // maintenance scaling is disabled.
        if (entity == null || entity.Prototype.Costs.Maintenance.MaxMaintenancePerMonth <= Quantity.Zero) return Percent.Zero;

        // 维护禁用时返回 100%（不做调整）
        bool enabled = GetMaintenanceEnabled(entity.Id);
        if (!enabled) return Percent.Hundred;

        Fix32 result = clockRate.ToFix32();
        result = result.Pow(MAINTENANCE_EXPONENT);
        // Example: 200% gives 2^1.73 ≈ 3.317, about 332%.
        return result.ToPercent();
    }

    public static int GetNewWorkerCost(Machine entity, Percent clockRate) {
        if (entity == null || entity.Prototype.Costs.Workers <= 0) return 0;

        // 工人禁用时无额外消耗
        bool enabled = GetWorkersEnabled(entity.Id);
        // With worker scaling disabled, the prototype's worker count is returned unscaled.
        if (!enabled) return entity.Prototype.Costs.Workers;

        var baseWorkers = (Fix32)entity.Prototype.Costs.Workers;
        Fix32 exponentMultiplier = clockRate.ToFix32().Pow(WORKERS_EXPONENT);
        // Rounded up: 4 workers at 200% give 4 × 2.514 = 10.06, ceiled to 11.
        return (baseWorkers * exponentMultiplier).ToIntCeiled();
    }

    public static Percent GetOverclockRate(Machine machine) {
        // Machines without an override report 100%.
        return s_overclockDict.TryGetValue(machine.Id, out var rate) ? rate : Percent.Hundred;
    }
}
