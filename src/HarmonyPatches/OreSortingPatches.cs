/*
 * Redirects an ore sorting plant's power, maintenance, workers, input capacity and sorting speed
 * to values computed by OreSortingOverclockManager whenever the plant has an entry in its
 * OverclockDict. The power getter is also where a prototype's saved default settings are first
 * applied to a plant, so plants get their entry lazily on that query. Unlike the generic machine
 * patches, these postfixes replace the result at any rate, including 100% or below. A switched-off
 * power, maintenance or worker setting turns that value into zero. Destroying a plant drops its
 * per-entity records.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Entities;
using OverclockingMod.OreSorting;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 矿石分拣机超频Harmony补丁
    /// </summary>
    [HarmonyPatch]
    public static class OreSortingPatches
    {
        // PowerRequired 补丁
        [HarmonyPatch(typeof(OreSortingPlant), "Mafi.Core.Factory.ElectricPower.IElectricityConsumingEntity.get_PowerRequired")]
        [HarmonyPostfix]
        public static void PowerRequiredPostfix(ref OreSortingPlant __instance, ref Electricity __result)
        {
            // 在任何其他逻辑之前就应用默认值
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
            {
                OreSortingOverclockManager.ApplyDefaultToPlant(__instance);
            }
            
            // Checked again because ApplyDefaultToPlant adds an entry only when the prototype has
            // a saved default. Without one, the original power is kept.
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
                return;
                
            Percent overclockRate = OreSortingOverclockManager.GetOverclockRate(__instance);
            __result = OreSortingOverclockManager.GetNewPowerCost(__instance, overclockRate);
            // A negative computed power is clamped to zero.
            if (__result < Electricity.Zero) __result = Electricity.Zero;
        }

        // MaintenanceCosts 补丁
        [HarmonyPatch(typeof(OreSortingPlant), "Mafi.Core.Maintenance.IMaintainedEntity.get_MaintenanceCosts")]
        [HarmonyPostfix]
        public static void MaintenanceCostsPostfix(ref OreSortingPlant __instance, ref Mafi.Core.Maintenance.MaintenanceCosts __result)
        {
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
                return;
                
            Percent overclockRate = OreSortingOverclockManager.GetOverclockRate(__instance);
            Percent scaling = OreSortingOverclockManager.GetNewMaintenanceCost(__instance, overclockRate);
            // A zero factor means maintenance is switched off or the prototype has no maximum
            // maintenance. Both amounts are then zeroed while the product and buffer settings are
            // kept.
            if (scaling.IsZero)
            {
                __result = new Mafi.Core.Maintenance.MaintenanceCosts(
                    __result.Product,
                    PartialQuantity.Zero,
                    PartialQuantity.Zero,
                    __result.ExtraBufferDuration,
                    __result.InitialMaintenanceBoost);
            }
            else
            {
                // The scaled amounts start from the prototype's costs rather than __result, so the
                // factor is applied once to the base values and not on top of what the getter
                // returned.
                var originalCosts = __instance.Prototype.Costs;
                
                PartialQuantity maintenancePerMonth = originalCosts.Maintenance.MaintenancePerMonth.ScaledBy(scaling);
                PartialQuantity maxMaintenancePerMonth = originalCosts.Maintenance.MaxMaintenancePerMonth.ScaledBy(scaling);
                
                maintenancePerMonth = maintenancePerMonth.Clamp(PartialQuantity.Zero, PartialQuantity.MaxValue);
                maxMaintenancePerMonth = maxMaintenancePerMonth.Clamp(PartialQuantity.Zero, PartialQuantity.MaxValue);
                
                __result = new Mafi.Core.Maintenance.MaintenanceCosts(
                    __result.Product,
                    maintenancePerMonth,
                    maxMaintenancePerMonth,
                    __result.ExtraBufferDuration,
                    __result.InitialMaintenanceBoost);
            }
        }

        // WorkersNeeded 补丁
        [HarmonyPatch(typeof(OreSortingPlant), "Mafi.Core.Population.IEntityWithWorkers.get_WorkersNeeded")]
        [HarmonyPostfix]
        public static void WorkersNeededPostfix(ref OreSortingPlant __instance, ref int __result)
        {
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
                return;
                
            Percent overclockRate = OreSortingOverclockManager.GetOverclockRate(__instance);
            // Replaces the count even with zero, which the manager returns when workers are
            // switched off.
            __result = OreSortingOverclockManager.GetNewWorkerCost(__instance, overclockRate);
        }

        // Capacity 补丁
        [HarmonyPatch(typeof(OreSortingPlant), "Capacity", MethodType.Getter)]
        [HarmonyPostfix]
        public static void CapacityPostfix(ref OreSortingPlant __instance, ref Quantity __result)
        {
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
                return;
                
            Percent overclockRate = OreSortingOverclockManager.GetOverclockRate(__instance);
            // The new capacity comes from the prototype's input buffer capacity scaled by the
            // rate, ignoring the getter's own value.
            __result = OreSortingOverclockManager.GetNewCapacity(__instance, overclockRate);
        }

        // SortedPerDuration 补丁
        [HarmonyPatch(typeof(OreSortingPlant), "SortedPerDuration", MethodType.Getter)]
        [HarmonyPostfix]
        public static void SortedPerDurationPostfix(ref OreSortingPlant __instance, ref Quantity __result)
        {
            if (!OreSortingOverclockManager.OverclockDict.ContainsKey(__instance.Id))
                return;
                
            Percent overclockRate = OreSortingOverclockManager.GetOverclockRate(__instance);
            // Also computed from the prototype's base amount per duration.
            __result = OreSortingOverclockManager.GetNewSortedPerDuration(__instance, overclockRate);
        }

        // 删除实体时移除超频记录
        [HarmonyPatch(typeof(OreSortingPlant), "OnDestroy")]
        [HarmonyPostfix]
        public static void OnDestroyPostfix(ref OreSortingPlant __instance)
        {
            // Clears the rate, switch and initialization records for this entity. Prototype
            // defaults saved from it are kept.
            OreSortingOverclockManager.RemoveEntity(__instance);
        }
    }
}
