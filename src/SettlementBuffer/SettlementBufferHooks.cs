/*
 * Lets per-entity, per-product buffer sizes override the capacity the game assigns. A Harmony
 * prefix on ProductBuffer.ForceNewCapacityTo finds the buffer's owning entity and swaps in the
 * size stored in SettlementBufferManager when one exists. Initialize wipes every stored size.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.PropertiesSystem;
using Mafi.Core.SimLoop;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Collections;
using OverclockingMod.SettlementBuffer;

namespace OverclockingMod.SettlementBuffer
{
    public static class SettlementBufferHooks
    {
        /// <summary>
        /// The keys are copied with ToArray before the loop because ClearAll removes entries from
        /// the same dictionary, which would break a live enumeration.
        /// </summary>
        public static void Initialize()
        {
            // A new game starts without the custom sizes of the game before, whose entity ids it
            // reuses.
            foreach (EntityId entityId in System.Linq.Enumerable.ToArray(SettlementBufferManager.BufferSizes.Keys))
                SettlementBufferManager.ClearAll(entityId);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Mafi.Core.Entities.Static.ProductBuffer), "ForceNewCapacityTo")]
    public static class ProductBufferForceCapacityPatch
    {
        /// <summary>
        /// Runs before the original method; because newCapacity is passed by ref, changing it
        /// changes the capacity the game applies. Without a valid owner id, a product or a stored
        /// size, the requested value passes through unchanged.
        /// </summary>
        private static void Prefix(Mafi.Core.Entities.Static.ProductBuffer __instance, ref Mafi.Quantity newCapacity)
        {
            EntityId entityId = GetEntityIdFromBuffer(__instance);

            if (entityId.IsValid && __instance.Product != null)
            {
                Mafi.Quantity customSize = SettlementBufferManager.GetBufferSize(entityId, __instance.Product, newCapacity);
                
                if (customSize != newCapacity)
                {
                    newCapacity = customSize;
                }
            }
        }

        /// <summary>
        /// Reads the private m_entity field by reflection and returns its Id property. A missing
        /// field, a null entity, a missing property or a failed cast all end in EntityId.Invalid.
        /// </summary>
        private static EntityId GetEntityIdFromBuffer(Mafi.Core.Entities.Static.ProductBuffer buffer)
        {
            try
            {
                var bufferType = buffer.GetType();
                var entityField = bufferType.GetField("m_entity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (entityField != null)
                {
                    var entityObj = entityField.GetValue(buffer);
                    if (entityObj != null)
                    {
                        var idProp = entityObj.GetType().GetProperty("Id");
                        if (idProp != null)
                        {
                            return (EntityId)idProp.GetValue(entityObj);
                        }
                    }
                }
            }
            catch
            {
                // Silently ignore
            }
            
            return EntityId.Invalid;
        }
    }

    public static class SettlementBufferManager
    {
        /// <summary>
        /// Maps entity id to product to size; the inner dictionary is created on the first
        /// SetBufferSize call for that entity.
        /// </summary>
        private static Dict<EntityId, Dict<ProductProto, Quantity>> s_bufferSizes = new Dict<EntityId, Dict<ProductProto, Quantity>>();

        /// <summary>
        /// Returns the same object, not a copy, so it reflects later changes.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<EntityId, Dict<ProductProto, Quantity>> BufferSizes => s_bufferSizes;

        public static void SetBufferSize(EntityId entityId, ProductProto product, Quantity size)
        {
            if (!s_bufferSizes.ContainsKey(entityId))
            {
                s_bufferSizes[entityId] = new Dict<ProductProto, Quantity>();
            }
            s_bufferSizes[entityId][product] = size;
        }

        public static Quantity GetBufferSize(EntityId entityId, ProductProto product, Quantity defaultValue)
        {
            if (s_bufferSizes.TryGetValue(entityId, out Dict<ProductProto, Quantity> innerDict) && 
                innerDict.TryGetValue(product, out Quantity customSize))
            {
                return customSize;
            }
            return defaultValue;
        }

        public static bool HasCustomSize(EntityId entityId, ProductProto product)
        {
            return s_bufferSizes.TryGetValue(entityId, out Dict<ProductProto, Quantity> innerDict) && 
                   innerDict.ContainsKey(product);
        }

        /// <summary>
        /// Removing the last product leaves an empty inner dictionary in place; ClearAll drops the
        /// entity entirely.
        /// </summary>
        public static void ClearCustomSize(EntityId entityId, ProductProto product)
        {
            if (s_bufferSizes.TryGetValue(entityId, out Dict<ProductProto, Quantity> innerDict))
            {
                innerDict.Remove(product);
            }
        }

        public static void ClearAll(EntityId entityId)
        {
            s_bufferSizes.Remove(entityId);
        }
    }
}
