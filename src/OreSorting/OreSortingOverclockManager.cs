/*
 * Holds ore sorting plant overclock state in static dictionaries and turns a clock rate into
 * scaled capacity, throughput, power, workers and maintenance. Per-entity dictionaries store the
 * rate and three cost switches. Per-prototype dictionaries store default settings copied from one
 * chosen plant, along with which plant they came from. ApplyDefaultToPlant copies a prototype
 * default into a plant once per entity id, tracked by s_initializedEntities, and RemoveEntity
 * clears all per-entity entries. The GetNew methods multiply a prototype base value by the rate
 * raised to a fixed exponent; the exponents above 1 make costs grow faster than the rate.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Prototypes;
using Mafi.Collections;

namespace OverclockingMod.OreSorting
{
    /// <summary>
    /// 矿石分拣机超频计算管理
    /// </summary>
    internal static class OreSortingOverclockManager {
        /// <summary>
        /// Rate per plant entity. The presence of a key is what the Harmony patches test before
        /// overriding any value.
        /// </summary>
        private static readonly Dict<EntityId, Percent> s_overclockDict = new Dict<EntityId, Percent>();
        /// <summary>
        /// Power, worker and maintenance switches per entity; a missing key reads as enabled.
        /// </summary>
        private static readonly Dict<EntityId, bool> s_powerEnabledDict = new Dict<EntityId, bool>();
        private static readonly Dict<EntityId, bool> s_workersEnabledDict = new Dict<EntityId, bool>();
        private static readonly Dict<EntityId, bool> s_maintenanceEnabledDict = new Dict<EntityId, bool>();
        
        // 默认设置字典：原型ID -> 超频设置
        private static readonly Dict<Proto.ID, OreSortingSettings> s_defaultSettingsDict = new Dict<Proto.ID, OreSortingSettings>();
        /// <summary>
        /// The entity whose settings became the prototype default, used by IsDefaultSourceEntity.
        /// </summary>
        private static readonly Dict<Proto.ID, EntityId> s_defaultSourceEntities = new Dict<Proto.ID, EntityId>();
        
        // 已初始化的实体
        private static readonly Dict<EntityId, bool> s_initializedEntities = new Dict<EntityId, bool>();

        // 公共字典访问器
        public static IReadOnlyDictionary<EntityId, Percent> OverclockDict => s_overclockDict;
        public static IReadOnlyDictionary<EntityId, bool> PowerEnabledDict => s_powerEnabledDict;
        public static IReadOnlyDictionary<EntityId, bool> WorkersEnabledDict => s_workersEnabledDict;
        public static IReadOnlyDictionary<EntityId, bool> MaintenanceEnabledDict => s_maintenanceEnabledDict;
        public static IReadOnlyDictionary<Proto.ID, OreSortingSettings> DefaultSettingsDict => s_defaultSettingsDict;
        public static IReadOnlyDictionary<Proto.ID, EntityId> DefaultSourceEntities => s_defaultSourceEntities;

        // 最大超频倍数3000%
        public static readonly Percent MAX_OVERCLOCK_RATE = 3000.Percent();
        /// <summary>
        /// Lower bound for SetOverclockRate; rates are clamped into the range 1% to 3000%.
        /// </summary>
        public static readonly Percent MIN_OVERCLOCK_RATE = 1.Percent();

        // 指数常量
        private static readonly Fix32 CAPACITY_EXPONENT = Fix32.FromFloat(1.0f);  // 容量线性
        private static readonly Fix32 SPEED_EXPONENT = Fix32.FromFloat(1.0f);     // 速度线性
        /// <summary>
        /// With a factor of 2 (200%), 2^1.24 is about 2.36, 2^1.73 about 3.32 and 2^1.33 about
        /// 2.51. Power, maintenance and workers therefore all rise faster than the doubled
        /// throughput.
        /// </summary>
        private static readonly Fix32 POWER_EXPONENT = Fix32.FromFloat(1.24f);    // 量价齐升（固定值）
        private static readonly Fix32 MAINTENANCE_EXPONENT = Fix32.FromFloat(1.73f); // 量价齐升（固定值）
        private static readonly Fix32 WORKERS_EXPONENT = Fix32.FromFloat(1.33f);   // 量价齐升（固定值）

        /// <summary>
        /// 设置超频倍率
        /// </summary>
        public static void SetOverclockRate(EntityId entityId, Percent clockRate, bool powerEnabled = true, bool workersEnabled = true, bool maintenanceEnabled = true)
        {
            // 确保倍率在有效范围内
            clockRate = clockRate.Clamp(MIN_OVERCLOCK_RATE, MAX_OVERCLOCK_RATE);
            
            // A requested 5000% is stored as 3000%, and 0% as 1%. All three switches are
            // overwritten on every call, so a call that passes only the rate resets them to
            // enabled.
            if (s_overclockDict.ContainsKey(entityId))
                s_overclockDict[entityId] = clockRate;
            else
                s_overclockDict.TryAdd(entityId, clockRate);
            
            s_powerEnabledDict[entityId] = powerEnabled;
            s_workersEnabledDict[entityId] = workersEnabled;
            s_maintenanceEnabledDict[entityId] = maintenanceEnabled;
        }

        /// <summary>
        /// 获取超频倍率
        /// </summary>
        public static Percent GetOverclockRate(OreSortingPlant entity)
        {
            if (entity == null)
                return Percent.Hundred;
            
            // Plants without an entry read as 100%.
            return s_overclockDict.TryGetValue(entity.Id, out Percent rate) ? rate : Percent.Hundred;
        }

        /// <summary>
        /// 获取功耗开关状态
        /// </summary>
        public static bool GetPowerEnabled(EntityId entityId)
        {
            return s_powerEnabledDict.TryGetValue(entityId, out bool powerEnabled) ? powerEnabled : true;
        }

        /// <summary>
        /// 获取员工开关状态
        /// </summary>
        public static bool GetWorkersEnabled(EntityId entityId)
        {
            return s_workersEnabledDict.TryGetValue(entityId, out bool workersEnabled) ? workersEnabled : true;
        }

        /// <summary>
        /// 获取维护费开关状态
        /// </summary>
        public static bool GetMaintenanceEnabled(EntityId entityId)
        {
            return s_maintenanceEnabledDict.TryGetValue(entityId, out bool maintenanceEnabled) ? maintenanceEnabled : true;
        }

        /// <summary>
        /// 设置工厂作为默认值（根据原型）
        /// </summary>
        public static void SetPlantAsDefault(OreSortingPlant plant)
        {
            if (plant == null) return;
            
            // A plant without its own entry contributes 100% and all switches enabled to the saved
            // default.
            Percent clockRate = GetOverclockRate(plant);
            bool powerEnabled = GetPowerEnabled(plant.Id);
            bool workersEnabled = GetWorkersEnabled(plant.Id);
            bool maintenanceEnabled = GetMaintenanceEnabled(plant.Id);
            
            var settings = new OreSortingSettings(clockRate, powerEnabled, workersEnabled, maintenanceEnabled);
            s_defaultSettingsDict[plant.Prototype.Id] = settings;
            // A later call for another plant of the same prototype replaces both the settings and
            // the source entity.
            s_defaultSourceEntities[plant.Prototype.Id] = plant.Id;
        }

        /// <summary>
        /// 获取原型的默认设置
        /// </summary>
        public static bool TryGetDefaultForPrototype(IProto prototype, out OreSortingSettings settings)
        {
            // Looks up by prototype id only; the prototype must be non-null because its Id is read
            // directly.
            return s_defaultSettingsDict.TryGetValue(prototype.Id, out settings);
        }

        /// <summary>
        /// 检查实体是否为默认值来源
        /// </summary>
        public static bool IsDefaultSourceEntity(OreSortingPlant plant)
        {
            if (plant == null)
                return false;
                
            // True only when this plant's id is the one recorded as the source for its prototype.
            return s_defaultSourceEntities.TryGetValue(plant.Prototype.Id, out EntityId defaultId) && defaultId == plant.Id;
        }

        /// <summary>
        /// 删除原型的默认设置
        /// </summary>
        public static void RemoveDefaultForPrototype(IProto prototype)
        {
            s_defaultSettingsDict.Remove(prototype.Id);
            s_defaultSourceEntities.Remove(prototype.Id);
            
            // 注意：不重置工厂超频倍率，工厂继续使用当前设置
        }

        /// <summary>
        /// 应用默认设置到工厂（如果存在）
        /// </summary>
        public static void ApplyDefaultToPlant(OreSortingPlant plant)
        {
            if (plant == null)
                return;
            
            // 如果已经初始化过，直接返回
            if (s_initializedEntities.ContainsKey(plant.Id))
                return;
            
            // 标记为已初始化
            s_initializedEntities.TryAdd(plant.Id, true);
            
            // The plant is marked initialized before the default lookup. A plant first seen while
            // its prototype has no default therefore stays without an entry even if a default is
            // saved later; only RemoveEntity clears the mark.
            if (!s_defaultSettingsDict.TryGetValue(plant.Prototype.Id, out OreSortingSettings settings))
                return;
            
            // 应用默认设置
            SetOverclockRate(plant.Id, settings.ClockRate, 
                settings.PowerEnabled, settings.WorkersEnabled, settings.MaintenanceEnabled);
        }

        /// <summary>
        /// 计算新的存储容量（线性指数）
        /// </summary>
        public static Quantity GetNewCapacity(OreSortingPlant entity, Percent clockRate)
        {
            if (entity == null)
                return Quantity.Zero;
            
            Fix32 originalCapacity = (Fix32)entity.Prototype.InputBufferCapacity.Value;
            Fix32 newCapacity = originalCapacity * clockRate.ToFix32().Pow(CAPACITY_EXPONENT);
            // Rounded up. Example: a base of 100 at 150% gives 150; at 1% it gives 1.
            return new Quantity(newCapacity.ToIntCeiled());
        }

        /// <summary>
        /// 计算新的分拣速度（线性指数）
        /// </summary>
        public static Quantity GetNewSortedPerDuration(OreSortingPlant entity, Percent clockRate)
        {
            if (entity == null)
                return Quantity.Zero;
            
            Fix32 original = (Fix32)entity.Prototype.QuantityPerDuration.Value;
            Fix32 newSorted = original * clockRate.ToFix32().Pow(SPEED_EXPONENT);
            // Same linear scaling of the prototype's amount per duration, rounded up, so any
            // nonzero base stays at least 1.
            return new Quantity(newSorted.ToIntCeiled());
        }

        /// <summary>
        /// 计算新的输出缓冲区容量（线性指数）
        /// </summary>
        public static Quantity GetNewOutputBufferCapacity(OreSortingPlant entity, Percent clockRate)
        {
            if (entity == null)
                return Quantity.Zero;
            
            Fix32 original = (Fix32)entity.Prototype.OutputBuffersCapacity.Value;
            Fix32 newCapacity = original * clockRate.ToFix32().Pow(CAPACITY_EXPONENT);
            // Output buffer capacity is scaled linearly from the prototype value and rounded up.
            return new Quantity(newCapacity.ToIntCeiled());
        }

        /// <summary>
        /// 计算新的收集所有卡车容量（线性指数）
        /// </summary>
        public static Quantity GetNewAcceptAllTrucksCapacity(OreSortingPlant entity, Percent clockRate)
        {
            if (entity == null)
                return Quantity.Zero;
            
            Fix32 original = (Fix32)entity.Prototype.AcceptAllTrucksUntilFreeCapacity.Value;
            Fix32 newCapacity = original * clockRate.ToFix32().Pow(CAPACITY_EXPONENT);
            // The free-capacity threshold for accepting all trucks is scaled linearly and rounded
            // up.
            return new Quantity(newCapacity.ToIntCeiled());
        }

        /// <summary>
        /// 计算新的功耗（量价齐升）
        /// </summary>
        public static Electricity GetNewPowerCost(OreSortingPlant entity, Percent clockRate)
        {
            // Zero is returned both for prototypes that use no power and for a disabled switch,
            // and the ore sorting power patch then reports zero.
            if (entity == null || entity.Prototype.ElectricityConsumed <= Electricity.Zero)
                return Electricity.Zero;
            
            // 检查功耗开关
            bool powerEnabled = GetPowerEnabled(entity.Id);
            if (!powerEnabled)
                return Electricity.Zero;
            
            Fix32 originalCost = (Fix32)entity.Prototype.ElectricityConsumed.Value;
            Fix32 newCost = originalCost * clockRate.ToFix32().Pow(POWER_EXPONENT);
            // Rounded down. Example: a base of 100 at 200% gives 100 × 2.36, about 236.
            return new Electricity(newCost.ToIntFloored());
        }

        /// <summary>
        /// 计算新的员工需求（量价齐升）
        /// </summary>
        public static int GetNewWorkerCost(OreSortingPlant entity, Percent clockRate)
        {
            if (entity == null || entity.Prototype.Costs.Workers <= 0)
                return 0;
            
            // 检查员工开关
            bool workersEnabled = GetWorkersEnabled(entity.Id);
            if (!workersEnabled)
                return 0;
            
            Fix32 originalCost = (Fix32)entity.Prototype.Costs.Workers;
            Fix32 newCost = originalCost * clockRate.ToFix32().Pow(WORKERS_EXPONENT);
            // Rounded up and never below 1 while enabled. Example: 4 workers at 200% give about
            // 10.06, so 11; at 1% the product is far below 1 and becomes 1.
            return Math.Max(1, newCost.ToIntCeiled());
        }

        /// <summary>
        /// 计算新的维护费用（量价齐升，使用固定指数）
        /// </summary>
        public static Percent GetNewMaintenanceCost(OreSortingPlant entity, Percent clockRate)
        {
            // Returns a scaling factor, not an amount. Zero means no maintenance and makes the
            // patch zero both monthly amounts.
            if (entity == null || entity.Prototype.Costs.Maintenance.MaxMaintenancePerMonth <= Quantity.Zero)
                return Percent.Zero;
            
            // 检查维护费开关
            bool maintenanceEnabled = GetMaintenanceEnabled(entity.Id);
            if (!maintenanceEnabled)
                return Percent.Zero;
            
            // 使用固定指数
            Fix32 clockRateFix32 = clockRate.ToFix32();
            clockRateFix32 = clockRateFix32.Pow(MAINTENANCE_EXPONENT);
            // Example: 200% becomes about 332%. Rates below 100% give factors below 100%; for
            // instance, 50% gives about 30%.
            return clockRateFix32.ToPercent();
        }

        /// <summary>
        /// 移除实体的超频记录
        /// </summary>
        public static void RemoveEntity(OreSortingPlant entity)
        {
            // The entity must be non-null, since its Id is read directly. Default-source records
            // for its prototype are left untouched.
            s_overclockDict.Remove(entity.Id);
            s_powerEnabledDict.Remove(entity.Id);
            s_workersEnabledDict.Remove(entity.Id);
            s_maintenanceEnabledDict.Remove(entity.Id);
            s_initializedEntities.Remove(entity.Id);
        }
    }
}
