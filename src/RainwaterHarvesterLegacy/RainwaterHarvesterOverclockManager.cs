using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Assemblers;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Game;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OverclockingMod.RainwaterHarvesterLegacy;

/// <summary>
/// Per-building speed rates for rainwater harvesters, held in memory and keyed by entity id. Unset
/// buildings read as 100%.
/// </summary>
public static class RainwaterHarvesterOverclockManager
{
    /// <summary>
    /// Static, so entries last until RemoveEntity drops them, not just for one building's lifetime.
    /// </summary>
    private static readonly Dictionary<EntityId, Percent> s_overclockDict = new Dictionary<EntityId, Percent>();

    public static Percent GetOverclockRate(Mafi.Core.Buildings.RainwaterHarvesters.RainwaterHarvester harvester)
    {
        // A null harvester, or one never set, reads as 100%, meaning unmodified.
        if (harvester == null) return Percent.Hundred;

        if (s_overclockDict.TryGetValue(harvester.Id, out var rate))
            return rate;
        return Percent.Hundred;
    }

    public static void SetOverclockRate(Mafi.Core.Buildings.RainwaterHarvesters.RainwaterHarvester harvester, Percent clockRate)
    {
        if (harvester == null) return;

        // Clamp to 1% - 3000% range
        clockRate = clockRate.Clamp(1.Percent(), 3000.Percent());

        // Update harvester water collection rate and buffer capacity
        UpdateHarvesterWaterCollection(harvester, clockRate);
        UpdateHarvesterBufferCapacity(harvester, clockRate);

        // The clamped rate is stored, so reads return the clamped value. A later call overwrites
        // it. It is stored after the update, which still reads the rate applied before.
        s_overclockDict[harvester.Id] = clockRate;
    }

    private static void UpdateHarvesterWaterCollection(Mafi.Core.Buildings.RainwaterHarvesters.RainwaterHarvester harvester, Percent clockRate)
    {
        // Access the harvesting helper to modify water collection rate
        var harvestingHelperField = typeof(Mafi.Core.Buildings.RainwaterHarvesters.RainwaterHarvester)
            .GetField("m_harvestingHelper", BindingFlags.NonPublic | BindingFlags.Instance);

        // If a reflected member is not found, this returns quietly. The rate stays stored anyway.
        if (harvestingHelperField == null) return;

        var harvestingHelper = harvestingHelperField.GetValue(harvester) as RainHarvestingHelper;
        if (harvestingHelper == null) return;

        // Get the base water collection amount and scale it
        var waterCollectedPerDayField = typeof(RainHarvestingHelper)
            .GetField("m_waterCollectedPerDay", BindingFlags.NonPublic | BindingFlags.Instance);

        if (waterCollectedPerDayField == null) return;

        var baseWaterCollection = (PartialQuantity)waterCollectedPerDayField.GetValue(harvestingHelper);

        // First, normalize by dividing 100% by the clock rate applied so far
        var normalizedWater = baseWaterCollection.ScaledBy(Percent.Hundred / GetOverclockRate(harvester));
        // Then apply new clock rate
        var scaledWater = normalizedWater.ScaledBy(clockRate);
        waterCollectedPerDayField.SetValue(harvestingHelper, scaledWater);
    }
    
    private static void UpdateHarvesterBufferCapacity(Mafi.Core.Buildings.RainwaterHarvesters.RainwaterHarvester harvester, Percent clockRate)
    {
        // Access the buffer through reflection
        var bufferProperty = typeof(StorageBase).GetProperty("Buffer", BindingFlags.NonPublic | BindingFlags.Instance);
        if (bufferProperty == null) return;

        var maybeBuffer = bufferProperty.GetValue(harvester);
        if (maybeBuffer == null) return;

        var maybeBufferType = maybeBuffer.GetType();
        var hasValueProperty = maybeBufferType.GetProperty("HasValue");
        // A buffer that has no value leaves capacity untouched.
        if (hasValueProperty == null || !(bool)hasValueProperty.GetValue(maybeBuffer)) return;

        var valueProperty = maybeBufferType.GetProperty("Value");
        if (valueProperty == null) return;

        var buffer = valueProperty.GetValue(maybeBuffer) as IProductBuffer;
        if (buffer == null) return;

        // Scaling from the prototype rather than the current capacity stops repeated calls from
        // compounding. For example, 100 at 250% gives 250, every time.
        var baseCapacity = harvester.Prototype.Capacity;
        var newCapacity = baseCapacity.ScaledBy(clockRate);

        // Only a concrete ProductBuffer can be resized here.
        if (buffer is ProductBuffer productBuffer)
        {
            productBuffer.ForceNewCapacityTo(newCapacity);
        }
    }

    /// <summary>
    /// Removing an id that was never set does nothing.
    /// </summary>
    public static void RemoveEntity(EntityId entityId)
    {
        s_overclockDict.Remove(entityId);
    }
}
