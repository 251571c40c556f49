/*
 * Builds or refreshes a Civil 3D TIN surface from an IFC triangulated face set. A previous import
 * with the same product GlobalId is looked up in the repository. If one is found, its vertices are
 * cleared and it may be renamed; otherwise a new surface is created under a unique name. The face
 * set's 3D or 2D coordinates are transformed and added as vertices, and the surface is rebuilt, so
 * Civil triangulates from the points alone; the face set's triangle indices are not read. When
 * there is a product, the factory finishes the import and the repository stores the surface.
 */
using System.Collections.Generic;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;
using CivSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using Autodesk.AutoCAD.DatabaseServices;


namespace Civil3D_IFC.Importer.Civil
{
    public static class Import_Surface
    {

        /// <summary>
        /// Surfaces in Civil are composed of points the act as nodes, and TINs, that act as the triangulation boundary for the surface
        /// </summary>
        internal static TinSurface ImportTinSurface(this IfcTriangulatedFaceSet triangulatedFaceSet, string name, IfcProductWrapper productWrapper, Matrix3d transform, ImportFactory importFactory, IfcPresentationLayerAssignment layer)
        {
            Autodesk.Civil.ApplicationServices.CivilDocument civilDocument = importFactory.CivilDocument;
            
            // Closed face sets are rejected and yield null, as does a missing wrapper.
            if (triangulatedFaceSet.Closed || productWrapper == null)
                return null;

            IfcProduct product = productWrapper.mProduct;
            ImportEntityRepository repository = importFactory.mImportEntityRepository;
            string guid = product == null ? "" : product.GlobalId;

            // does a tinsurface exist with the same product guid in the repository?
            TinSurface surface = importFactory.mImportEntityRepository.IdentifyPreviousImport<TinSurface>(guid);
            if (surface != null)
            {
                // update it
                TinSurfaceVertexCollection vertices = surface.Vertices;
                // Removing every existing vertex makes the refreshed surface come only from the
                // new coordinates instead of merging with the old ones.
                surface.DeleteVertices(vertices);

                // Renaming happens only for a non-empty name that differs from the current one,
                // and the new name still passes the uniqueness check against the repository's
                // surface names.
                if (!string.IsNullOrEmpty(name) && string.Compare(surface.Name, name) != 0)
                {
                    surface.Name = repository.GenerateUniqueName(name, guid, repository.mSurfaceNames);
                }
            }
            else
            {
                // create it
                name = repository.GenerateUniqueName(name, guid, repository.mSurfaceNames);
                var surfaceStyleId = civilDocument.Styles.SurfaceStyles[3];
                surface = TinSurface.Create(name, surfaceStyleId).GetObject(OpenMode.ForWrite) as TinSurface;
            }

            // what are we creating?
            List<Point3d> points = new List<Point3d>();

            // If Coordinates is neither list type, points stays empty and the surface gets no
            // vertices.
            IfcCartesianPointList3D cartesianPointList3D = triangulatedFaceSet.Coordinates as IfcCartesianPointList3D;
            if (cartesianPointList3D != null)
                points = cartesianPointList3D.Coordinates();
            else
            {
                IfcCartesianPointList2D cartesianPointList2D = triangulatedFaceSet.Coordinates as IfcCartesianPointList2D;
                if (cartesianPointList2D != null)
                    points = cartesianPointList2D.Coordinates();
            }

            // Each point is transformed into drawing coordinates before it becomes a vertex.
            Point3dCollection point3dCollection = new Point3dCollection(points.ConvertAll(x => x.TransformBy(transform)).ToArray());


            surface.AddVertices(point3dCollection);
            // Rebuild runs after the vertices are added, so the triangulation reflects the new
            // points.
            surface.Rebuild();

            // Surfaces made without a product are returned, but they are neither finished nor
            // stored in the repository.
            if (product != null)
            {
                importFactory.FinishObjectImport(surface, productWrapper.mProduct, layer, true, productWrapper.mLog);
                importFactory.mImportEntityRepository.StoreSurface(productWrapper.mProduct, surface);
            }
            return surface;
        }

    }
}
