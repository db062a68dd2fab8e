/*
 * Raises the power, computing, maintenance and worker demands a machine reports when it is
 * overclocked. Each getter gets a Harmony postfix with the same gate: the machine must have an
 * entry in OverclockManager.OverclockDict and a rate above 100%, otherwise the game's value stays.
 * The new value comes from OverclockManager. It is used only when it is positive, or above 100%
 * for maintenance, so a zero result from the manager leaves the original in place.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core;
using OverclockingMod.Overclocking;

namespace OverclockingMod.HarmonyPatches
{
    [HarmonyPatch(typeof(Mafi.Core.Factory.Machines.Machine), "PowerRequired", MethodType.Getter)]
    public static class PowerRequiredPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Mafi.Core.Factory.Machines.Machine __instance, ref Electricity __result)
        {
            // 点击选择的机器使用默认倍率逻辑，不生效本实例的倍率值
            // 关键判断：只有在超频字典中存在记录时才应用超频倍率
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id)) return;
            Percent overclockRate = OverclockManager.GetOverclockRate(__instance);
            if (overclockRate <= Percent.Hundred) return;
            // 计算新的功耗
            Electricity newPower = OverclockManager.GetNewPowerCost(__instance, overclockRate);
            // A result of Electricity.Zero or less from the manager leaves the original power
            // demand in place.
            if (newPower > Electricity.Zero) __result = newPower;
        }
    }

    [HarmonyPatch]
    public static class ComputingRequiredPatch
    {
        /// <summary>
        /// Resolution order: first a property getter named ComputingRequired, otherwise the first
        /// target method of the machine's IComputingConsumingEntity interface map. The fallback
        /// relies on the getter being that map's first entry.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.PropertyGetter(typeof(Mafi.Core.Factory.Machines.Machine), "ComputingRequired") ??
            typeof(Mafi.Core.Factory.Machines.Machine)
                .GetInterfaceMap(typeof(Mafi.Core.Factory.ComputingPower.IComputingConsumingEntity))
                .TargetMethods[0];

        [HarmonyPostfix]
        public static void Postfix(Mafi.Core.Factory.Machines.Machine __instance, ref Mafi.Computing __result)
        {
            // 点击选择的机器使用默认倍率逻辑，不生效本实例的倍率值
            // 关键判断：只有在超频字典中存在记录时才应用超频倍率
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id)) return;
            Percent overclockRate = OverclockManager.GetOverclockRate(__instance);
            if (overclockRate <= Percent.Hundred) return;
            // 计算新的计算需求
            Mafi.Computing newComputing = OverclockManager.GetNewComputingCost(__instance, overclockRate);
            // As with power, a computed demand of zero or less keeps the original computing
            // requirement.
            if (newComputing > Mafi.Computing.Zero) __result = newComputing;
        }
    }

    [HarmonyPatch]
    public static class MaintenanceCostsPatch
    {
        /// <summary>
        /// Same lookup as above, falling back to the first mapped member of IMaintainedEntity.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.PropertyGetter(typeof(Mafi.Core.Factory.Machines.Machine), "MaintenanceCosts") ??
            typeof(Mafi.Core.Factory.Machines.Machine)
                .GetInterfaceMap(typeof(Mafi.Core.Maintenance.IMaintainedEntity))
                .TargetMethods[0];

        [HarmonyPostfix]
        public static void Postfix(Mafi.Core.Factory.Machines.Machine __instance, ref Mafi.Core.Maintenance.MaintenanceCosts __result)
        {
            // 点击选择的机器使用默认倍率逻辑，不生效本实例的倍率值
            // 关键判断：只有在超频字典中存在记录时才应用超频倍率
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id)) return;
            Percent overclockRate = OverclockManager.GetOverclockRate(__instance);
            if (overclockRate <= Percent.Hundred) return;
            // 计算新的维护费用倍率
            Percent newMaintenancePercent = OverclockManager.GetNewMaintenanceCost(__instance, overclockRate);
            // 维护费用：检查新倍率是否大于100%
            if (newMaintenancePercent > Percent.Hundred) {
                // Only the monthly and maximum monthly amounts are scaled; product, extra buffer
                // duration and initial boost are copied. Example: 2 per month at a factor of 150%
                // becomes 3 per month.
                __result = new Mafi.Core.Maintenance.MaintenanceCosts(__result.Product, __result.MaintenancePerMonth * newMaintenancePercent.ToFix32(), __result.MaxMaintenancePerMonth * newMaintenancePercent.ToFix32(), __result.ExtraBufferDuration, __result.InitialMaintenanceBoost);
            }
        }
    }

    [HarmonyPatch]
    public static class WorkersNeededPatch
    {
        /// <summary>
        /// Falls back to the first mapped member of IEntityWithWorkers when no WorkersNeeded getter
        /// is found.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.PropertyGetter(typeof(Mafi.Core.Factory.Machines.Machine), "WorkersNeeded") ??
            typeof(Mafi.Core.Factory.Machines.Machine)
                .GetInterfaceMap(typeof(Mafi.Core.Population.IEntityWithWorkers))
                .TargetMethods[0];

        [HarmonyPostfix]
        public static void Postfix(Mafi.Core.Factory.Machines.Machine __instance, ref int __result)
        {
            // 点击选择的机器使用默认倍率逻辑，不生效本实例的倍率值
            // 关键判断：只有在超频字典中存在记录时才应用超频倍率
            if (!OverclockManager.OverclockDict.ContainsKey(__instance.Id)) return;
            Percent overclockRate = OverclockManager.GetOverclockRate(__instance);
            if (overclockRate <= Percent.Hundred) return;
            // 计算新的员工需求
            int newWorkerCost = OverclockManager.GetNewWorkerCost(__instance, overclockRate);
            // A computed count of zero keeps the original worker count.
            if (newWorkerCost > 0) __result = newWorkerCost;
        }
    }
}
