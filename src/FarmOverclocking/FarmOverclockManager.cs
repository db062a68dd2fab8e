/*
 * Stores each farm's overclock rate and each prototype's default in static dictionaries, and turns
 * a farm's rate into a yield bonus on the FarmYieldMultiplier property. Initialize must run first
 * to fetch that property; until it does, rates are still recorded but no modifiers are added. In
 * this file, SetOverclockRate is the only path that writes a rate. Each call removes the farm's
 * previous modifier before adding a new one, so a farm has at most one. Defaults are snapshots:
 * SetFarmAsDefault copies the current rate, and ApplyDefaultToFarm copies it into a farm the first
 * time that farm is seen.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities;
using Mafi.Core.PropertiesDb;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace OverclockingMod.FarmOverclocking
{
    /// <summary>
    /// 农场超频设置类
    /// </summary>
    public class FarmSettings
    {
        /// <summary>
        /// 时钟速率百分比（100%表示正常速度，200%表示双倍速度等）
        /// </summary>
        public Percent ClockRate { get; set; }
        
        /// <summary>
        /// 创建新的农场设置
        /// </summary>
        public FarmSettings()
        {
            // A settings object built without a rate means no overclock and no yield bonus.
            ClockRate = Percent.Hundred; // 100%默认速度
        }
        
        /// <summary>
        /// 创建带指定时钟速率的农场设置
        /// </summary>
        /// <param name="clockRate">时钟速率百分比</param>
        public FarmSettings(Percent clockRate)
        {
            ClockRate = clockRate;
        }
    }

    /// <summary>
    /// 农场超频管理器
    /// </summary>
    internal static class FarmOverclockManager
    {
        /// <summary>
        /// Rate per farm; GetOverclockRate reads a missing entry as 100%.
        /// </summary>
        private static readonly Dict<EntityId, Percent> s_overclockDict = new Dict<EntityId, Percent>();
        /// <summary>
        /// The modifier currently added for each farm, kept so it can be removed when the rate
        /// changes; only farms above 100% have an entry.
        /// </summary>
        private static readonly Dict<EntityId, PropertyModifier<Percent>> s_entityModifiers = new Dict<EntityId, PropertyModifier<Percent>>();
        /// <summary>
        /// Default settings and the farm that supplied them are both keyed by prototype id and are
        /// always written and removed together.
        /// </summary>
        private static readonly Dict<Proto.ID, FarmSettings> s_defaultSettingsDict = new Dict<Proto.ID, FarmSettings>();
        private static readonly Dict<Proto.ID, EntityId> s_defaultSourceEntities = new Dict<Proto.ID, EntityId>();
        /// <summary>
        /// Farms that ApplyDefaultToFarm has already handled; only the key matters.
        /// </summary>
        private static readonly Dict<EntityId, bool> s_initializedEntities = new Dict<EntityId, bool>();
        /// <summary>
        /// A single property fetched once, so the deltas of all overclocked farms add onto the same
        /// multiplier.
        /// </summary>
        private static IProperty<Percent> s_farmYieldMultiplier;
        
        /// <summary>
        /// Group name and prefix for modifier ids; each id appends the entity id, so modifiers from
        /// different farms stay distinct.
        /// </summary>
        private static readonly string MODIFIER_GROUP = "OverclockingMod_FarmYield";
        
        /// <summary>
        /// 获取超频字典
        /// </summary>
        public static IReadOnlyDictionary<EntityId, Percent> OverclockDict => s_overclockDict;
        
        /// <summary>
        /// 获取默认设置字典
        /// </summary>
        public static IReadOnlyDictionary<Proto.ID, FarmSettings> DefaultSettingsDict => s_defaultSettingsDict;

        /// <summary>
        /// 获取默认设置来源实体
        /// </summary>
        public static IReadOnlyDictionary<Proto.ID, EntityId> DefaultSourceEntities => s_defaultSourceEntities;
        
        /// <summary>
        /// 初始化农场超频管理器
        /// </summary>
        /// <param name="propertiesDb">属性数据库</param>
        public static void Initialize(IPropertiesDb propertiesDb)
        {
            s_farmYieldMultiplier = propertiesDb.GetProperty<Percent>(Mafi.Core.IdsCore.PropertyIds.FarmYieldMultiplier);
        }
        
        /// <summary>
        /// 设置农场的超频速率
        /// </summary>
        /// <param name="entityId">实体ID</param>
        /// <param name="clockRate">时钟速率百分比</param>
        public static void SetOverclockRate(EntityId entityId, Percent clockRate)
        {
            // Inserts or overwrites. Even a repeat call with the same rate still rebuilds the
            // modifier.
            if (s_overclockDict.ContainsKey(entityId))
            {
                s_overclockDict[entityId] = clockRate;
            }
            else
            {
                s_overclockDict.TryAdd(entityId, clockRate);
            }
            
            UpdateYieldMultiplier(entityId, clockRate);
        }
        
        /// <summary>
        /// 获取农场的超频速率
        /// </summary>
        /// <param name="entityId">实体ID</param>
        /// <returns>时钟速率百分比</returns>
        public static Percent GetOverclockRate(EntityId entityId)
        {
            // Unknown ids read as 100%, the no-overclock rate.
            return s_overclockDict.TryGetValue(entityId, out var rate) ? rate : Percent.Hundred;
        }
        
        /// <summary>
        /// 将农场设置为默认设置
        /// </summary>
        /// <param name="farm">农场实体</param>
        public static void SetFarmAsDefault(Farm farm)
        {
            if (farm == null) return;
            
            // A farm that was never overclocked contributes 100% here, and that still becomes a
            // stored default.
            var currentRate = GetOverclockRate(farm.Id);
            
            var settings = new FarmSettings(currentRate);
            
            // A later call on another farm of the same prototype replaces both the settings and
            // the source.
            s_defaultSettingsDict[farm.Prototype.Id] = settings;
            s_defaultSourceEntities[farm.Prototype.Id] = farm.Id;
        }

        /// <summary>
        /// 获取指定原型ID对应的默认设置
        /// </summary>
        public static bool TryGetDefaultForPrototype(IProto prototype, out FarmSettings settings)
        {
            return s_defaultSettingsDict.TryGetValue(prototype.Id, out settings);
        }

        /// <summary>
        /// 检查该建筑是否是默认来源
        /// </summary>
        public static bool IsDefaultSourceEntity(Farm farm)
        {
            if (farm == null) return false;
            return s_defaultSourceEntities.TryGetValue(farm.Prototype.Id, out var entityId) && entityId == farm.Id;
        }

        /// <summary>
        /// 移除原型的默认设置
        /// </summary>
        public static void RemoveDefaultForPrototype(IProto prototype)
        {
            // Clears the default no matter which farm set it.
            s_defaultSettingsDict.Remove(prototype.Id);
            s_defaultSourceEntities.Remove(prototype.Id);
        }
        
        /// <summary>
        /// 将默认设置应用到新创建的农场
        /// </summary>
        /// <param name="farm">农场实体</param>
        public static void ApplyDefaultToFarm(Farm farm)
        {
            if (farm == null) return;
            
            // Each farm is handled once. It is marked before the default lookup, so a farm first
            // seen while its prototype has no default never picks up a default set later.
            if (s_initializedEntities.ContainsKey(farm.Id))
                return;
            
            s_initializedEntities.TryAdd(farm.Id, true);

            if (!s_defaultSettingsDict.TryGetValue(farm.Prototype.Id, out var settings))
                return;
            
            // Goes through SetOverclockRate so the yield modifier is created as well.
            SetOverclockRate(farm.Id, settings.ClockRate);
        }

        /// <summary>
        /// 更新农场的产量乘数
        /// </summary>
        /// <param name="entityId">实体ID</param>
        /// <param name="clockRate">时钟速率百分比</param>
        private static void UpdateYieldMultiplier(EntityId entityId, Percent clockRate)
        {
            // Before Initialize, the rate is kept but no bonus is applied.
            if (s_farmYieldMultiplier == null) return;
            
            // 移除该实体之前的修改器
            if (s_entityModifiers.TryGetValue(entityId, out var existingModifier))
            {
                s_farmYieldMultiplier.RemoveModifier(existingModifier);
                s_entityModifiers.Remove(entityId);
            }
            
            // 超频超过100%才产生加成
            if (clockRate > Percent.Hundred)
            {
                // Only the part above 100% becomes a delta. Example: 400% gives a 300% delta. A
                // rate of 100% or less leaves no modifier, because the old one was already removed
                // above.
                Percent bonus = clockRate - Percent.Hundred;
                var modifier = PropertyModifiers.Delta(bonus, $"{MODIFIER_GROUP}_{entityId}", MODIFIER_GROUP);
                s_farmYieldMultiplier.AddModifier(modifier);
                s_entityModifiers[entityId] = modifier;
            }
        }
    }
}
