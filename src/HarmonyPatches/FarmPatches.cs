/*
 * Hooks farm queries into the farm overclock manager: the workers query applies stored defaults,
 * and destroying a farm resets its stored rate to 100%.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Population;
using Mafi.Core.Maintenance;
using OverclockingMod.FarmOverclocking;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 农场超频Harmony补丁
    /// </summary>
    [HarmonyPatch]
    public static class FarmPatches
    {
        // 只补丁WorkersNeeded，这是员工需求的接口方法
        [HarmonyPatch(typeof(Mafi.Core.Buildings.Farms.Farm), "Mafi.Core.Population.IEntityWithWorkers.get_WorkersNeeded")]
        [HarmonyPostfix]
        public static void WorkersNeededPostfix(ref Farm __instance, ref int __result)
        {
            // 检查是否需要应用默认值
            // 这个方法可能在加载时调用
            if (FarmOverclockManager.GetOverclockRate(__instance.Id).IsNearHundred)
            {
                // The original worker count is left as is. The getter only serves as a point where
                // defaults get applied to farms whose rate is still about 100%.
                FarmOverclockManager.ApplyDefaultToFarm(__instance);
            }
        }

        // 在农场销毁时重置
        [HarmonyPatch(typeof(Mafi.Core.Buildings.Farms.Farm), "OnDestroy")]
        [HarmonyPostfix]
        public static void OnDestroyPostfix(ref Farm __instance)
        {
            if (FarmOverclockManager.GetOverclockRate(__instance.Id) != Percent.Hundred)
            {
                // The entry is set back to 100% rather than removed, and only when it differs from
                // 100%.
                FarmOverclockManager.SetOverclockRate(__instance.Id, Percent.Hundred);
            }
        }
    }
}
