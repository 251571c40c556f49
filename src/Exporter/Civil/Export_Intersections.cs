/*
 * Opens each object in the given intersection collection for write in the export factory's
 * transaction. It returns immediately when the collection is empty.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common;
using Civil3D_IFC.Exporter.Civil;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
    class Export_Intersections
    {
        internal void CreateIntersections(IfcFacility host, ObjectIdCollection intersectionIds, ExportFactory exportFactory, Vector3d translation)
        {
            if (intersectionIds.Count == 0)
            {
                return;
            }

            Transaction transaction = exportFactory.Transaction;

            foreach (ObjectId intersectionId in intersectionIds)
            {
                // The object that GetObject returns is not kept, and nothing further is done with
                // it.
                transaction.GetObject(intersectionId, OpenMode.ForWrite);
            }
        }
    }
}
