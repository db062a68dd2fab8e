using Mafi.Core.Buildings.RainwaterHarvesters;
using HarmonyLib;
using OverclockingMod.RainwaterHarvesterModule;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 雨水收集器超频补丁
    /// </summary>
    [HarmonyPatch(typeof(RainwaterHarvester), "Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate")]
    public static class RainwaterHarvester_SimUpdate_Prefix
    {
        /// <summary>
        /// 前缀方法
        /// </summary>
        /// <param name="__instance">雨水收集器实例</param>
        [HarmonyPrefix]
        public static void Prefix(ref RainwaterHarvester __instance)
        {
            // 应用默认超频设置
            RainwaterHarvesterOverclockManager.ApplyDefaultToHarvester(__instance);
        }
    }
}
