/*
 * Turns an IFC type product into a block through the factory when one representation map can be
 * chosen for it. A type with exactly one map uses that map. A type with no maps falls back to a
 * map that every product it types shares. Any other case returns ObjectId.Null and makes no block.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer;

public static class ExtensionImport_IfcTypeProduct
{
    internal static ObjectId DocumentImport(this IfcTypeProduct typeProduct, ImportFactory factory)
    {
        IfcRepresentationMap repMap = null;
        // With more than one map, neither branch runs, so repMap stays null and ObjectId.Null is
        // returned.
        int mapItems = typeProduct.RepresentationMaps.Count;
        if (mapItems == 0)
        {
            repMap = ValidateConsistentMappedItems(typeProduct);
        }
        if (mapItems == 1)
        {
            repMap = typeProduct.RepresentationMaps[0];
        }
        if(repMap is not null)
        {
            return factory.CreateBlock(typeProduct, repMap, factory);
        }

        return ObjectId.Null;
    }

    private static IfcRepresentationMap ValidateConsistentMappedItems(IfcTypeProduct typeProduct)
    {
        IfcRelDefinesByType relDefinesByType = typeProduct.Types;
        if (relDefinesByType is null)
        {
            return null;
        }

        // Related objects that are not IfcProduct are dropped before the empty check, so they
        // never take part in the comparison.
        var relatedObjects = relDefinesByType.RelatedObjects.OfType<IfcProduct>().ToList();
        if (relatedObjects.Count == 0)
        {
            return null;
        }

        if (
            relatedObjects[0].SingleRepresentationItem(out _, out _)
            is IfcMappedItem firstItem
        )
        {
            IfcRepresentationMap sourceMap = firstItem.MappingSource;
            foreach (IfcProduct product in relatedObjects.Skip(1))
            {
                if (
                    product.SingleRepresentationItem(
                        out _,
                        out _
                    ) is not IfcMappedItem secondItem
                )
                {
                    return null;
                }
                // Maps are compared by StepId, so products agree only when their mapped items
                // point at the same map record.
                if (sourceMap.StepId != secondItem.MappingSource.StepId)
                {
                    return null;
                }
            }
            // Also reached when exactly one product is typed, since the loop then has nothing to
            // compare.
            return sourceMap;
        }
        return null;
    }
}
