/*
 * Tracks an overclock rate per rainwater harvester in static dictionaries keyed by entity ID and
 * pushes it into the game object through reflection. It sets both the daily water amount and the
 * tank capacity to prototype values scaled by that rate. One harvester per prototype can be
 * recorded as the default, and ApplyDefaultToHarvester copies that default's rate onto a harvester
 * of the same prototype the first time the harvester is seen. RemoveEntity clears per-entity
 * entries, while prototype defaults stay until RemoveDefaultForPrototype. The dictionaries are
 * shared static state with no locking.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OverclockingMod.RainwaterHarvesterModule {
    /// <summary>
    /// 雨水收集器超频管理器 - 管理雨水收集器的超频状态和持久化
    /// </summary>
    public static class RainwaterHarvesterOverclockManager {
        // 雨水收集器超频字典 - 存储实体ID到超频倍率的映射
        private static readonly Dict<EntityId, Percent> s_overclockDict = new Dict<EntityId, Percent>();
        // 原始基础生产速率 - 用于计算超频后的实际生产速率
        private static readonly Dict<EntityId, PartialQuantity> s_originalWaterCollectedPerDay = new Dict<EntityId, PartialQuantity>();
        // 默认设置字典 - 管理每个雨水收集器原型的全局默认超频设置（基于静态原型ID）
        private static readonly Dict<Proto.ID, RainwaterHarvesterSettings> s_defaultSettingsDict = new Dict<Proto.ID, RainwaterHarvesterSettings>();
        // 默认设置来源跟踪 - 记录每个原型默认设置的来源雨水收集器实体ID
        private static readonly Dict<Proto.ID, EntityId> s_defaultSourceEntities = new Dict<Proto.ID, EntityId>();
        // 初始化跟踪 - 记录哪些实体已经被初始化过
        private static readonly Dict<EntityId, bool> s_initializedEntities = new Dict<EntityId, bool>();

        /// <summary>
        /// 获取超频字典
        /// </summary>
        public static IReadOnlyDictionary<EntityId, Percent> OverclockDict => s_overclockDict;

        /// <summary>
        /// 获取默认设置字典
        /// </summary>
        public static IReadOnlyDictionary<Proto.ID, RainwaterHarvesterSettings> DefaultSettingsDict => s_defaultSettingsDict;

        /// <summary>
        /// 获取默认来源实体字典
        /// </summary>
        public static IReadOnlyDictionary<Proto.ID, EntityId> DefaultSourceEntities => s_defaultSourceEntities;

        /// <summary>
        /// 获取雨水收集器超频倍率
        /// </summary>
        public static Percent GetOverclockRate(RainwaterHarvester harvester) {
            // A null harvester and a harvester without an entry both read as 100%.
            if (harvester == null) return Percent.Hundred;
            if (s_overclockDict.TryGetValue(harvester.Id, out var rate)) {
                return rate;
            }
            return Percent.Hundred;
        }

        /// <summary>
        /// 设置雨水收集器超频倍率并更新水量收集速度
        /// </summary>
        public static void SetOverclockRate(RainwaterHarvester harvester, Percent clockRate) {
            if (harvester == null) return;

            // Clamp超频值到1-3000%范围
            clockRate = clockRate.Clamp(1.Percent(), 3000.Percent());
            // 首次初始化时保存原始基础生产速率
            if (!s_originalWaterCollectedPerDay.ContainsKey(harvester.Id)) {
                // The rate has already been clamped here, so 5000% becomes 3000% and 0% becomes
                // 1%. The prototype's daily water is captured only once per entity, so later rates
                // scale from it and never from an already scaled value. For example, with 10 per
                // day, 200% gives 20 and a later 50% gives 5, not 10.
                s_originalWaterCollectedPerDay[harvester.Id] = harvester.Prototype.WaterCollectedPerDay;
            }
            // 记录超频倍率
            s_overclockDict[harvester.Id] = clockRate;

            // 更新雨水收集器的水量收集
            UpdateHarvesterWaterCollection(harvester, clockRate);
            // 同步更新水箱容量
            UpdateHarvesterBufferCapacity(harvester, clockRate);
        }

        /// <summary>
        /// 更新雨水收集器的水量收集速度
        /// </summary>
        private static void UpdateHarvesterWaterCollection(RainwaterHarvester harvester, Percent clockRate) {
            // 通过反射获取RainwaterHarvester的私有字段m_harvestingHelper
            var helperField = typeof(RainwaterHarvester).GetField("m_harvestingHelper",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (helperField == null) {
                return;
            }

            // Reads the private helper by name. If the field is absent or holds no helper, the
            // water step is skipped, while the rate stays recorded and the capacity step still
            // runs.
            var helper = helperField.GetValue(harvester) as RainHarvestingHelper;
            if (helper == null) {
                return;
            }

            // 使用存储的原始值来计算新值，避免重复计算
            if (!s_originalWaterCollectedPerDay.TryGetValue(harvester.Id, out PartialQuantity originalWater)) {
                originalWater = harvester.Prototype.WaterCollectedPerDay;
                s_originalWaterCollectedPerDay[harvester.Id] = originalWater;
            }

            // 计算超频后的水量收集速度
            PartialQuantity waterCollectedPerRain = originalWater.ScaledBy(clockRate);

            // 通过反射调用 SetWaterCollectedPerDay
            var setWaterMethod = typeof(RainHarvestingHelper).GetMethod("SetWaterCollectedPerDay",
                BindingFlags.Public | BindingFlags.Instance);

            if (setWaterMethod != null) {
                // If the method isn't found, the daily amount is left unchanged without any error.
                setWaterMethod.Invoke(helper, new object[] { waterCollectedPerRain });
            }
        }

        /// <summary>
        /// 更新雨水收集器的水箱容量
        /// </summary>
        private static void UpdateHarvesterBufferCapacity(RainwaterHarvester harvester, Percent clockRate) {
            // 通过反射获取StorageBase的Buffer属性
            var bufferProperty = typeof(Mafi.Core.Buildings.Storages.StorageBase).GetProperty("Buffer",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (bufferProperty == null) {
                return;
            }

            // Buffer is read as a non-public property declared on StorageBase and called on the
            // harvester.
            var bufferValue = bufferProperty.GetValue(harvester);
            if (bufferValue == null) {
                return;
            }

            // 检查是否有值
            var hasValueProperty = bufferValue.GetType().GetProperty("HasValue");
            // The value is handled as a wrapper with HasValue and Value, both read by reflection
            // on its runtime type. Without a buffer, the capacity is left as it is.
            if (hasValueProperty == null || !(bool)hasValueProperty.GetValue(bufferValue)) {
                return;
            }

            // 获取buffer实例
            var valueProperty = bufferValue.GetType().GetProperty("Value");
            if (valueProperty == null) {
                return;
            }

            var bufferInstance = valueProperty.GetValue(bufferValue);
            if (bufferInstance == null) {
                return;
            }

            // 获取原始容量
            var originalCapacity = harvester.Prototype.Capacity;
            // 计算超频后的容量
            var scaledCapacity = originalCapacity.ScaledBy(clockRate);

            // 通过反射调用 ForceNewCapacityTo 方法
            var forceNewCapacityMethod = bufferInstance.GetType().GetMethod("ForceNewCapacityTo",
                BindingFlags.Public | BindingFlags.Instance);

            // Capacity is scaled from the prototype each time, like the water amount, so repeated
            // calls don't compound. For example, a 100-unit tank at 300% is forced to 300.
            if (forceNewCapacityMethod != null) {
                forceNewCapacityMethod.Invoke(bufferInstance, new object[] { scaledCapacity });
            }
        }

        /// <summary>
        /// 移除实体数据
        /// </summary>
        public static void RemoveEntity(EntityId entityId) {
            // Clears per-entity state only. Prototype defaults are kept, including a source ID
            // that names this entity.
            s_overclockDict.Remove(entityId);
            s_originalWaterCollectedPerDay.Remove(entityId);
            // Dropping the initialized mark lets ApplyDefaultToHarvester apply a default again if
            // this ID is seen later.
            s_initializedEntities.Remove(entityId);
        }

        /// <summary>
        /// 将雨水收集器设为默认配置
        /// </summary>
        public static void SetHarvesterAsDefault(RainwaterHarvester harvester) {
            if (harvester == null) return;

            // A harvester that was never overclocked gives 100%, so that becomes the default.
            var currentRate = GetOverclockRate(harvester);
            var settings = new RainwaterHarvesterSettings(currentRate);

            // 根据静态原型ID存储全局默认设置
            s_defaultSettingsDict[harvester.Prototype.Id] = settings;
            // 跟踪哪个实体设置了默认值
            s_defaultSourceEntities[harvester.Prototype.Id] = harvester.Id;
        }

        /// <summary>
        /// 尝试获取给定原型的默认设置
        /// </summary>
        public static bool TryGetDefaultForPrototype(IProto prototype, out RainwaterHarvesterSettings settings) {
            // Keyed by prototype ID, so every harvester of that prototype shares one entry.
            return s_defaultSettingsDict.TryGetValue(prototype.Id, out settings);
        }

        /// <summary>
        /// 检查雨水收集器是否为给定原型的默认设置来源
        /// </summary>
        public static bool IsDefaultSourceEntity(RainwaterHarvester harvester) {
            if (harvester == null) return false;
            if (s_defaultSourceEntities.TryGetValue(harvester.Prototype.Id, out var sourceId)) {
                // Only the harvester that last set the default for its prototype counts as the
                // source.
                return sourceId == harvester.Id;
            }
            return false;
        }

        /// <summary>
        /// 移除给定原型的默认设置
        /// </summary>
        public static void RemoveDefaultForPrototype(IProto prototype) {
            s_defaultSettingsDict.Remove(prototype.Id);
            s_defaultSourceEntities.Remove(prototype.Id);
        }

        /// <summary>
        /// 将默认配置应用到雨水收集器
        /// </summary>
        public static void ApplyDefaultToHarvester(RainwaterHarvester harvester) {
            if (harvester == null) return;

            // 检查是否已经初始化过
            if (s_initializedEntities.ContainsKey(harvester.Id)) {
                // Runs once per entity ID, so a harvester seen before any default existed won't
                // pick up one set later.
                return;
            }
            // The mark is added before the default lookup, which is why a harvester without a
            // default still counts as initialized.
            s_initializedEntities.TryAdd(harvester.Id, true);

            // When a default is found, its rate goes through SetOverclockRate, which clamps it and
            // updates both water and capacity.
            if (!s_defaultSettingsDict.TryGetValue(harvester.Prototype.Id, out var settings)) return;

            // 应用默认超频倍率
            SetOverclockRate(harvester, settings.ClockRate);
        }
    }
}
