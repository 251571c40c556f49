/*
 * Places an IFC mapped item in the drawing as a block reference. The first overload opens model
 * space through the factory's transaction and passes it on. The second asks the factory for the
 * block definition of the mapping source and creates one when none is found. It then combines the
 * caller's transform with the item's mapping target and inserts a reference at the origin moved by
 * that matrix. It returns null when no block can be obtained.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Civil3D_IFC.Common;
using Civil3D_IFC.ExtensionMethods;
using Civil3D_IFC.Civil3D;

using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Geometry
{
    public static class Import_MappedItem
    {
        internal static BlockReference ConvertToBlock(this IfcMappedItem mappedItem, IfcProduct product, Matrix3d transform, ImportFactory importFactory)
        {
            Transaction transaction = importFactory.Transaction;
            Database database = importFactory.Document.Database;
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);

            var blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            return mappedItem.ConvertToBlock(blockTableRecord, product, transform, importFactory);
        }

        internal static BlockReference ConvertToBlock(this IfcMappedItem mappedItem, BlockTableRecord blockTableRecord, IfcProduct product, Matrix3d transform, ImportFactory importFactory)
        {
            Transaction transaction = importFactory.Transaction;

            // A null id from the lookup triggers creation; a null id after creation makes the
            // method give up and return null without adding anything.
            ObjectId blockId = importFactory.GetBlock(mappedItem.MappingSource);

            if (blockId == ObjectId.Null)
                blockId = importFactory.CreateBlock(null, mappedItem.MappingSource, importFactory);

            if (blockId == ObjectId.Null)
                return null;

            // Target
            IfcCartesianTransformationOperator cartesianTransform = mappedItem.MappingTarget;
            Matrix3d trans = Matrix3d.Identity;

            if (cartesianTransform != null)
            {
                // When the target operator reports an invalid matrix, the problem is logged
                // against the product but the returned matrix is still used.
                trans = cartesianTransform.Matrix(out bool valid);
                if (!valid)
                {
                    Civil3DEvent.AddErrorEvent(product, "Problem calculating transform " + cartesianTransform.ToString());
                }
            }

            // The mapping target is applied first and the caller's transform second, matching the
            // order used for extruded solids.
            Matrix3d blockTransform = transform.PostMultiplyBy(trans);

            // Block Reference
            var blockReference = new BlockReference(Point3d.Origin, blockId);

            blockReference.TransformBy(blockTransform);

            blockTableRecord.AppendEntity(blockReference);
            // Registering the reference with the transaction ties it to that transaction, so
            // whether it is kept depends on the caller committing.
            transaction.AddNewlyCreatedDBObject(blockReference, true);

            return blockReference;
        }
    }
}
