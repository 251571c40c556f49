/*
 * Turns an IFC product whose single representation item is a Cartesian point into a Civil 3D COGO
 * point. The location is moved by the product placement and then by the context transform. The
 * COGO point is added, named when the product has a name, and handed to the import factory to
 * finish the import and extract its groups.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Civil
{

    static class Import_Cogo
    {
        internal static bool ImportCogoPoint(this IfcProduct product, Matrix3d contextTransform, IfcProductWrapper productWrapper, ImportFactory importFactory)
        {
            Autodesk.Civil.ApplicationServices.CivilDocument civilDocument = importFactory.CivilDocument;

            IfcPresentationLayerAssignment layer = null;
            IfcRepresentationItem representationItem = product.SingleRepresentationItem(out layer);
            if (representationItem == null)
            {
                return false;
            }

            // Only a Cartesian point is handled here; any other representation item, like a
            // missing one, yields false.
            if (representationItem is IfcCartesianPoint cogoPoint)
            {
                Point3d location = cogoPoint.Location();
                Matrix3d placemt = product.ProductPlacement(importFactory); // how is this point placed relative to its container.
                // Placement goes first and the context transform second, so the location passes
                // from the product's local frame through its container into the drawing.
                location = location.TransformBy(placemt);
                location = location.TransformBy(contextTransform);

                var cgId = civilDocument.CogoPoints.Add(location, product.Description, true);
                CogoPoint cogoPointCivil = cgId.GetObject(OpenMode.ForWrite) as CogoPoint;

                // An empty product name leaves the name the COGO point was created with.
                if (!string.IsNullOrEmpty(product.Name))
                {
                    cogoPointCivil.PointName = product.Name;
                }

                importFactory.FinishObjectImport(cogoPointCivil, product, layer, true, productWrapper.mLog);
                importFactory.ExtractCogoGroups(product, cogoPointCivil);

                return true;


            }
            return false;
        }


        

    }

}
