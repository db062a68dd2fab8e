/*
 * Harmony patches on Machine that drive processing-machine overclocking from OverclockManager's
 * per-machine data. On each simulation update, the SimUpdateInternal postfix asks the manager to
 * apply a default to any machine with no entry yet, and the OnDestroy postfix hands the machine to
 * the manager for removal. The updateWorkOnRecipes prefix acts only on machines with an entry. It
 * reads the private recipe result by reflection, advances its DurationDone by ticks derived from
 * the rate, and skips the original method until the recipe reaches its duration. If a reflection
 * lookup fails or there is no active result, the original method runs unchanged.
 */
using Mafi.Core.Factory.Machines;
using Mafi.Core.Simulation;
using HarmonyLib;
using System.Reflection;
using OverclockingMod.Overclocking;
using Mafi;
using Mafi.Core.Entities;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 加工机器加速超频的补丁类
    /// </summary>
    [HarmonyPatch]
    public static class OverclockingPatches
    {
        /// <summary>
        /// 补丁Machine.SimUpdateInternal方法，为尚无超频数据的机器应用默认设置
        /// </summary>
        /// <param name="__instance">Machine实例，提供此方法所属类的信息</param>
        [HarmonyPatch(typeof(Machine), "SimUpdateInternal")]
        [HarmonyPostfix]
        public static void SimUpdateInternalPostfix(Machine __instance)
        {
            // 仅在实体没有超频数据时应用默认设置，避免覆盖用户手动调整的超频
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id))
            {
                // Repeats on every update for as long as the dictionary has no entry for this
                // machine.
                OverclockManager.ApplyDefaultToMachine(__instance);
            }
        }
        
        /// <summary>
        /// 补丁Machine.OnDestroy方法，移除销毁实体的超频字典值
        /// </summary>
        /// <param name="__instance">Machine实例，提供此方法所属类的信息</param>
        [HarmonyPatch(typeof(Machine), "OnDestroy")]
        [HarmonyPostfix]
        public static void OnDestroyPostfix(ref Machine __instance)
        {
            OverclockManager.TryRemoveEntity(__instance);
        }
        
        /// <summary>
        /// 补丁Machine.updateWorkOnRecipes方法，应用超频速率
        /// </summary>
        /// <param name="__instance">Machine实例，提供此方法所属类的信息</param>
        /// <param name="__result">方法返回值</param>
        /// <returns>是否继续执行原方法</returns>
        [HarmonyPatch(typeof(Machine), "updateWorkOnRecipes")]
        [HarmonyPrefix]
        public static bool UpdateWorkOnRecipesPrefix(
            Machine __instance,
            ref Machine.State __result)
        {
            // 检查机器是否在超频字典中
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id))
            {
                return true; // 如果不在字典中，继续执行原方法
            }
            
            // 获取当前机器的超频倍率
            float overclockRate = OverclockManager.GetOverclockRate(__instance).ToFloat();
            
            // 使用反射访问私有字段m_recipeResult（RecipeWorkResult类型）
            FieldInfo recipeResultField = typeof(Machine).GetField("m_recipeResult", BindingFlags.NonPublic | BindingFlags.Instance);
            
            // If the private field is not found, overclocking is skipped for this update.
            if (recipeResultField == null)
            {
                return true;
            }
            
            // 获取字段值
            object recipeResult = recipeResultField.GetValue(__instance);
            
            if (recipeResult == null)
            {
                return true;
            }
            
            // 获取HasResult属性
            PropertyInfo hasResultProperty = recipeResult.GetType().GetProperty("HasResult");
            
            // 获取DurationDone属性
            PropertyInfo durationDoneProperty = recipeResult.GetType().GetProperty("DurationDone");
            
            // 获取Duration属性
            PropertyInfo durationProperty = recipeResult.GetType().GetProperty("Duration");
            
            // All three properties must be found; if any is missing, the original method runs
            // instead.
            if (hasResultProperty == null || durationProperty == null || durationDoneProperty == null)
            {
                return true;
            }
            
            // 获取当前值
            bool hasResult = (bool)hasResultProperty.GetValue(recipeResult);
            if (!hasResult)
            {
                return true; // 恢复到原始方法逻辑
            }
            
            Mafi.Duration durationDone = (Mafi.Duration)durationDoneProperty.GetValue(recipeResult);
            Mafi.Duration duration = (Mafi.Duration)durationProperty.GetValue(recipeResult);
            
            // 修改runningTime属性（DurationDone属性，用于计算进度显示，属性仍需要正确的值）
            // 计算实际的超频持续时间增量
            int overclockTicks = System.Math.Max(1, (int)overclockRate);
            // The float rate is a fraction and an update is one tick, so the ticks added per update
            // are the rate, truncated, and at least one. For example, 2.0 adds 2 ticks and 0.5 adds 1.
            Mafi.Duration overclockDuration = overclockTicks.Ticks();
            
            // 应用超频加速
            Mafi.Duration durationDoneWithOverclock = durationDone + overclockDuration;
            // Capped at Duration so progress never passes it. Example: Duration of 10 ticks,
            // DurationDone of 9 and rate 3.0 give 12, capped to 10; the check below then fails and
            // the original method runs for that update.
            Mafi.Duration adjustedDurationDone = durationDoneWithOverclock.Min(duration);
            
            // 设置为新值进度计算
            durationDoneProperty.SetValue(recipeResult, adjustedDurationDone);
            
            // 检查获取新值的已用时间是否已达到总时长
            // 来防止覆盖机器状态
            if (adjustedDurationDone < duration)
            {
                // 未完成配方，中断方法，将机器状态设置为Working
                __result = Machine.State.Working;
                // Returning false skips the original method, so while the recipe is unfinished the
                // overclock ticks are the only progress made in this update.
                return false;
            }
            
            // 继续执行原方法
            return true;
        }
    }
}
