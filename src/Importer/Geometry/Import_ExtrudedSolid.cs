/*
 * Turns an IFC extruded area solid into an AutoCAD Solid3d stored in a drawing. The first overload
 * opens model space of the factory's document inside the factory's transaction and hands it to the
 * second overload, which does the work. That overload combines the caller's transform with the
 * solid's own placement, converts the swept profile into curves, builds a region from them and
 * extrudes it by the scaled depth. It then appends the solid to the given record and registers it
 * with the transaction. It returns null when the profile yields no curves.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Civil3D_IFC.ExtensionMethods;

using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Geometry
{
    public static class Import_ExtrudedSolid
    {
        /// <summary>
        /// Both objects are opened through the factory's transaction, so a transaction must already
        /// be active; model space is opened for write because the solid is appended to it.
        /// </summary>
        internal static Solid3d ConvertToSolid3d(this IfcExtrudedAreaSolid extrudedAreaSolid, Autodesk.AutoCAD.Geometry.Matrix3d transform, ImportFactory factory)
        {
            Transaction transaction = factory.Transaction;
            Database database = factory.Document.Database;
            BlockTable blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;

            var blockTableRecord = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

            return extrudedAreaSolid.ConvertToSolid3d(blockTableRecord, transform, factory);
        }

        internal static Solid3d ConvertToSolid3d(this IfcExtrudedAreaSolid extrudedAreaSolid, BlockTableRecord blockTableRecord, Autodesk.AutoCAD.Geometry.Matrix3d transform, ImportFactory factory)
        {
            Transaction transaction = factory.Transaction;
            // The transform's scale is applied to the extrusion depth below so the length matches
            // the scaled profile; for example, depth 2 with scale 1000 gives a 2000-unit
            // extrusion.
            double scale = transform.GetScale();

            // Profile
            IfcProfileDef profileDef = extrudedAreaSolid.SweptArea;

            IfcAxis2Placement3D placement = extrudedAreaSolid.Position;
            Autodesk.AutoCAD.Geometry.Matrix3d trans = Autodesk.AutoCAD.Geometry.Matrix3d.Identity;

            if (placement != null)
            {
                trans = placement.Matrix();
            }

            // PostMultiplyBy yields transform × placement, so points are first moved by the
            // solid's own placement and then by the caller's transform.
            Autodesk.AutoCAD.Geometry.Matrix3d trans3d = transform.PostMultiplyBy(trans);

            // The same combined matrix positions the profile curves, so profile and extrusion
            // direction share one coordinate system.
            var curves = profileDef.ToProfileCurves(trans3d, true);

            if (curves == null || curves.Count == 0)
                return null;

            var dbObjectCollection = new DBObjectCollection();
            foreach (var curve in curves)
            {
                dbObjectCollection.Add(curve);
            }

            DBObjectCollection regions = Region.CreateFromCurves(dbObjectCollection);

            // Only the first region created is extruded; every region in the collection is
            // disposed further down.
            var region = regions[0] as Region;

            // Extrusion
            var direction = extrudedAreaSolid.ExtrudedDirection.Vector();
            // The direction is treated as a point and moved with the full matrix, then the
            // transformed origin is subtracted, leaving only the rotated direction; for example,
            // direction (0,0,1) with a pure translation of (10,0,0) gives end (10,0,1), start
            // (10,0,0) and direction (0,0,1).
            Autodesk.AutoCAD.Geometry.Point3d endPoint = new Autodesk.AutoCAD.Geometry.Point3d(direction.X, direction.Y, direction.Z);
            endPoint = endPoint.TransformBy(trans3d);
            Autodesk.AutoCAD.Geometry.Point3d startPoint = trans3d.CoordinateSystem3d.Origin;
            direction = endPoint - startPoint;
            // The vector is rescaled to Depth × scale, so only its orientation comes from the IFC
            // data; depth 3 at scale 1 turns (0,0,1) into (0,0,3).
            direction = direction.MultiplyBy((extrudedAreaSolid.Depth * scale) / direction.Length);

            // Create Solid3d by extruding the region
            Solid3d solid = new Solid3d();
            solid.SetDatabaseDefaults();
            // Keeping history stores how the solid was built along with it.
            solid.RecordHistory = true;

            var options = new SweepOptions();
            solid.CreateExtrudedSolid(region, direction, options);

            blockTableRecord.AppendEntity(solid);
            // Registering the new solid with the transaction ties it to that transaction, so
            // whether it is kept depends on the caller committing.
            transaction.AddNewlyCreatedDBObject(solid, true);

            // The profile curves and regions were never added to the database, so they are disposed
            // here once the solid exists.
            foreach (var curve in curves)
            {
                curve.Dispose();
            }
            foreach (DBObject r in regions)
            {
                r.Dispose();
            }

            return solid;
        }
    }
}
