/*
 * Postfix on WellPump.TryGetNewWork that, for pumps overclocked above 100%, calls Machine's
 * private SetBaseSpeedFactor by reflection, passing the rate as the factor.
 */
using Mafi.Core.Factory.WellPumps;
using Mafi.Core.Factory.Machines;
using HarmonyLib;
using System.Reflection;
using OverclockingMod.Overclocking;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 深井泵超频补丁类
    /// </summary>
    [HarmonyPatch]
    public static class WellPumpPatches
    {
        /// <summary>
        /// 补丁WellPump.TryGetNewWork方法，应用超频速率
        /// </summary>
        /// <param name="__instance">WellPump实例</param>
        [HarmonyPatch(typeof(WellPump), "TryGetNewWork")]
        [HarmonyPostfix]
        public static void TryGetNewWorkPostfix(WellPump __instance)
        {
            // 获取当前机器的超频倍率
            Mafi.Percent overclockRate = OverclockManager.GetOverclockRate(__instance);
            
            // 如果超频倍率大于100%，则应用超频
            if (overclockRate > Mafi.Percent.Hundred)
            {
                // 设置基础速度因子
                MethodInfo setBaseSpeedFactor = typeof(Machine).GetMethod("SetBaseSpeedFactor", BindingFlags.NonPublic | BindingFlags.Instance);
                // If the lookup fails, the speed change is skipped; at or below 100% the factor is
                // not touched at all.
                if (setBaseSpeedFactor != null)
                {
                    setBaseSpeedFactor.Invoke(__instance, new object[] { overclockRate });
                }
            }
        }
    }
}
