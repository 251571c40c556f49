/*
 * Turns the geometry of an IFC product into AutoCAD or Civil 3D entities during import.
 * DocumentImportRepresentation builds the entity transform from the context transform and the
 * product placement. It then tries the Civil 3D paths (cogo points, feature lines) and dispatches
 * on the single representation item, switching to a secondary subtype item when some conversions
 * yield nothing. When no branch returns, it walks the items of the primary shape model, converting
 * each supported item and raising an error event for the rest. Converted entities go to
 * importFactory.FinishObjectImport with the product and a layer assignment, and
 * DetectPresentationLayer looks up a layer assignment on shape models first, then on their items.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using autoF=Autodesk.AutoCAD.Filters;
using autoDBS=Autodesk.AutoCAD.DatabaseServices;
using autoGeo=Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.ExtensionMethods;
using Civil3D_IFC.Importer.Civil;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Importer.Geometry;
using Autodesk.AutoCAD.Geometry;
using GeometryGym.Ifc;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3D_IFC.Common;
using Autodesk.AutoCAD.ApplicationServices;

namespace Civil3D_IFC.Importer
{
    /// <summary>
    /// Holds no state of its own; every method works only on the product and the parameters passed
    /// in.
    /// </summary>
    public static class ExtensionImport_IfcProduct
    {
        /// <summary>
        /// Stops at the first path that yields an entity. The cogo paths receive the raw
        /// contextTransform, while every geometric converter receives entTransformation, which also
        /// includes the product placement.
        /// </summary>
        static internal void DocumentImportRepresentation(this IfcProduct product, autoGeo.Matrix3d contextTransform, IfcProductWrapper productWrapper, ImportFactory importFactory)
        {
            ObjectLog log = productWrapper.mLog;
            // A product without a representation produces no entity and no log entry.
            if (product.Representation == null)
                return;
            // Runs before any representation item is read below, so every later lookup sees the
            // representation as it stands after this call.
            product.ImproveRepresentationCompliance();

            IfcPresentationLayerAssignment layerAssignment = null;
            var ObjPlacement = product.ProductPlacement(importFactory);
            // PostMultiplyBy gives contextTransform * placement, so a product-local point is first
            // placed by the product placement and then moved by the context transform.
            var entTransformation = contextTransform.PostMultiplyBy(ObjPlacement);
            string objectType = product.ObjectType;

            // Both object type names are compared case-insensitively. If the cogo import returns
            // false, execution goes on to the generic geometry checks below.
            if (string.Compare(objectType, "CogoPoint", ignoreCase: true) == 0
                || string.Compare(objectType, "SurveyPoint", ignoreCase: true) == 0)
            {
                // Unlike the object type checks, this name match is case-sensitive. A match skips
                // the product entirely, with no fallback geometry.
                if (string.Compare(BaseFactory.ProjectBasePointName(product.Database.Project), product.Name, ignoreCase: false) == 0)
                {
                    //skip projectBasePoint
                    return;
                }
                if (Import_Cogo.ImportCogoPoint(product, contextTransform, productWrapper, importFactory))
                    return;
            }

            // Returns only when the object type matches and the feature line import reports
            // success; otherwise the generic checks run.
            if (string.Compare(objectType, "StringLine", ignoreCase: true) == 0
                && Import_FeatureLine.ImportFeatureLine(product, contextTransform, productWrapper, importFactory))
                return;

            // Also fills subType with a secondary item and layerAssignment with the layer used by
            // every FinishObjectImport call in this block.
            var nativeRepresentationItem = product.SingleRepresentationItem(out var subType, out layerAssignment);

            if (nativeRepresentationItem != null) {
                // True when there is no secondary item; it is passed to both sectioned extractors.
                bool IsMainRepresentation = (subType == null);

                // This branch returns even when ConvertToBlock gives null, so a failed block
                // conversion never reaches the shape model fallback.
                if (nativeRepresentationItem is IfcMappedItem mappedItem)
                {
                    var block = mappedItem.ConvertToBlock(product, entTransformation, importFactory);
                    if (block != null)
                    {
                        importFactory.FinishObjectImport(block, product, layerAssignment, true, log);
                    }
                    return;
                }
                // When the TIN surface import gives null, the subtype replaces the item so the
                // later type checks test it instead. With a null subType every later check fails
                // and control reaches the shape model loop.
                if (nativeRepresentationItem is IfcTriangulatedIrregularNetwork tin)
                {
                    var entsurface = Import_Surface.ImportTinSurface(tin, name: product.Name, productWrapper, entTransformation, importFactory, layerAssignment);
                    if (entsurface != null) return;
                    //process INSTEAD subtype
                    nativeRepresentationItem = subType;
                }
                // Follows the same substitution pattern as the TIN branch when ExtractEntity gives
                // null.
                if (nativeRepresentationItem is IfcSectionedSolidHorizontal solidH)
                {
                    var solid = new SectionedShapeSolid(solidH, importFactory, entTransformation).ExtractEntity(IsMainRepresentation);
                    if (solid != null)
                    {
                        importFactory.FinishObjectImport(solid, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                    //process INSTEAD subtype
                    nativeRepresentationItem = subType;
                }
                // Also falls back to the subtype, so a subtype swapped in by an earlier branch can
                // be replaced again here.
                if (nativeRepresentationItem is IfcSectionedSurface sectionedSurface)
                {
                    var ent = new SectionedShapeSurface(sectionedSurface, importFactory, entTransformation).ExtractEntity(IsMainRepresentation);
                    if (ent != null)
                    {
                        importFactory.FinishObjectImport(ent, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                    nativeRepresentationItem = subType;
                }
                // A face set flagged by IsNotRegularMesh tries a solid conversion first. A regular
                // one, or a failed solid conversion, goes to the polyface mesh converter, and the
                // branch returns either way.
                if (nativeRepresentationItem is IfcPolygonalFaceSet faceSet)
                {

                    if (faceSet.IsNotRegularMesh()) {
                        var solid = Import_PolyFaceMesh.Convert(faceSet, entTransformation, importFactory);
                        if (solid != null) {
                            importFactory.FinishObjectImport(solid, product, layerAssignment, true, productWrapper.mLog);
                            // Only this branch disposes its entity, right after handing it to
                            // FinishObjectImport.
                            solid.Dispose();
                            return; 
                        }
                    }

                    var entPFM = Import_PolyFaceMesh.ConvertToPolyFaceMesh(faceSet, entTransformation, importFactory);
                    if (entPFM != null)
                    {
                        importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                    }
                    return;
                }
                // If the item is not a triangulated face set, the subtype is checked as well. When
                // the subtype already replaced the item above, both checks test the same object.
                var triFaceSet = nativeRepresentationItem as IfcTriangulatedFaceSet;
                if (triFaceSet == null)
                    triFaceSet = subType as IfcTriangulatedFaceSet;  //Rhino5 exported files
                if (triFaceSet != null)
                {
                    var dbpfm = Import_PolyFaceMesh.ConvertToPolyFaceMesh(triFaceSet, entTransformation, importFactory);
                    importFactory.FinishObjectImport(dbpfm, product, layerAssignment, true, productWrapper.mLog);
                    return;
                }

                // From here on, a null conversion lets the item fall through to the next type test
                // and finally to the shape model loop.
                if (nativeRepresentationItem is IfcFacetedBrep facetedBrep)
                {
                    var entPFM = Import_PolyFaceMesh.ConvertToPolyFaceMesh(facetedBrep, entTransformation, importFactory);
                    if (entPFM != null)
                    {
                        importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                if (nativeRepresentationItem is IfcFaceBasedSurfaceModel faceBasedSurfaceModel)
                {
                    var entPFM = Import_PolyFaceMesh.ConvertToPolyFaceMesh(faceBasedSurfaceModel, entTransformation, importFactory);
                    if (entPFM != null)
                    {
                        importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                if (nativeRepresentationItem is IfcShellBasedSurfaceModel shellBasedSurfaceModel)
                {
                    var entPFM = Import_PolyFaceMesh.ConvertToPolyFaceMesh(shellBasedSurfaceModel, entTransformation, importFactory);
                    if (entPFM != null)
                    {
                        importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                // Extruded area solids become 3D solids rather than polyface meshes.
                if (nativeRepresentationItem is IfcExtrudedAreaSolid exrudedAreaSolid)
                {
                    var entPFM = Import_ExtrudedSolid.ConvertToSolid3d(exrudedAreaSolid, entTransformation, importFactory);
                    if (entPFM != null)
                    {
                        importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                if (nativeRepresentationItem is IfcIndexedPolyCurve polyCurve)
                {
                    var entPoly3d = polyCurve.convertToPolyline3d(entTransformation, importFactory);
                    if (entPoly3d != null)
                    {
                        importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                if (nativeRepresentationItem is IfcPolyline polyLine)
                {
                    var entPoly3d = polyLine.convertToPolyline3d(entTransformation, importFactory);
                    if (entPoly3d != null)
                    {
                        importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                        return;
                    }
                }
                // Only IfcIndexedPolyCurve elements of the set are imported, each as its own
                // polyline, and other elements are ignored. The branch returns once any such curve
                // exists, even if every conversion gave null.
                if (nativeRepresentationItem is IfcGeometricSet geometricSet)
                {
                    var polyCurves = geometricSet.Elements.OfType<IfcIndexedPolyCurve>().ToList();
                    if (polyCurves.Count > 0)
                    {
                        foreach (var mPoly in polyCurves)
                        {
                            var entPoly3d = mPoly.convertToPolyline3d(entTransformation, importFactory);
                            if (entPoly3d != null)
                            {
                                importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                            }
                        }
                        return;                     
                    }
                }
                // A point item retries the cogo importer even when the object type did not name a
                // cogo or survey point.
                if (nativeRepresentationItem is IfcCartesianPoint cartesianPoint)
                {
                    if (Import_Cogo.ImportCogoPoint(product, contextTransform, productWrapper, importFactory))
                        return;
                }
            }


            //import the items of the primary shape model if no civil3D import was possible
            var shapeModel = product.DetectPrimaryShapeModel(out var boundingShapeModel);
            // Reached when no single item was found, or when none of the branches above returned.
            if (shapeModel != null)
            {
                // If the shape model has no layer, the first item carrying one sets it in the loop
                // below.
                layerAssignment = shapeModel.LayerAssignment;
                foreach (var item in shapeModel.Items)
                {
                    // The value is set only while it is still null, so it sticks for later items.
                    // For items A (no layer), B (L1), C (L2), A gets null, B gets L1 and C also
                    // gets L1.
                    if (layerAssignment == null) layerAssignment = item.LayerAssignment;

                    // Each item is tested against the types in order, and the first conversion
                    // that succeeds moves on to the next item. Unlike the single-item path, a
                    // polygonal face set here goes straight to the polyface mesh converter.
                    if (item is IfcTriangulatedFaceSet mTriFaceSet)
                    {
                        autoDBS.PolyFaceMesh mesh = Import_PolyFaceMesh.ConvertToPolyFaceMesh(mTriFaceSet, entTransformation, importFactory);
                        if (mesh != null)
                        {
                            importFactory.FinishObjectImport(mesh, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }

                    if (item is IfcPolygonalFaceSet polygonalFaceSet)
                    {
                        var plineMesh = Import_PolyFaceMesh.ConvertToPolyFaceMesh(polygonalFaceSet, entTransformation, importFactory);
                        if (plineMesh != null)
                        {
                            importFactory.FinishObjectImport(plineMesh, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }
                    if (item is IfcFacetedBrep facetedBrep)
                    {
                        var plineMesh = Import_PolyFaceMesh.ConvertToPolyFaceMesh(facetedBrep, entTransformation, importFactory);
                        if (plineMesh != null)
                        {
                            importFactory.FinishObjectImport(plineMesh, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }
                    if (item is IfcFaceBasedSurfaceModel faceBasedSurfaceModel)
                    {
                        var plineMesh = Import_PolyFaceMesh.ConvertToPolyFaceMesh(faceBasedSurfaceModel, entTransformation, importFactory);
                        if (plineMesh != null)
                        {
                            importFactory.FinishObjectImport(plineMesh, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }
                    if (item is IfcExtrudedAreaSolid exrudedAreaSolid)
                    {
                        var entPFM = Import_ExtrudedSolid.ConvertToSolid3d(exrudedAreaSolid, entTransformation, importFactory);
                        if (entPFM != null)
                        {
                            importFactory.FinishObjectImport(entPFM, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }

                    // Indexed poly curves and plain polylines both become 3D polylines through the
                    // same call pattern.
                    if (item is IfcIndexedPolyCurve polyCurve)
                    {
                        var entPoly3d = polyCurve.convertToPolyline3d(entTransformation, importFactory);
                        if (entPoly3d != null)
                        {
                            importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }

                    //manage alternative polyline representations

                    if (item is IfcPolyline polyLine)
                    {
                        var entPoly3d = polyLine.convertToPolyline3d(entTransformation, importFactory);
                        if (entPoly3d != null)
                        {
                            importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                            continue;
                        }
                    }
                    // As in the single-item path, only indexed poly curves inside the set are
                    // converted. Any such curve moves to the next item whether or not its
                    // conversion succeeded.
                    if (item is IfcGeometricSet geometricSet)
                    {
                        var polyCurves = geometricSet.Elements.OfType<IfcIndexedPolyCurve>().ToList();
                        if (polyCurves.Count > 0)
                        {
                            foreach (var mPoly in polyCurves)
                            {
                                var entPoly3d = mPoly.convertToPolyline3d(entTransformation, importFactory);
                                if (entPoly3d != null)
                                {
                                    importFactory.FinishObjectImport(entPoly3d, product, layerAssignment, true, productWrapper.mLog);
                                }
                            }
                            continue;
                        }
                    }


                    // Reached by an item of an unlisted type, or one whose conversion gave null.
                    // One error event is added per item and the loop keeps going.
                    Civil3DEvent.AddErrorEvent(product, "Unsupported Import for Shape representation " + item.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the layer assignment of the first shape model that has one. Otherwise it returns
        /// the first item carrying one, scanning the models in order, or null when neither exists.
        /// </summary>
        internal static IfcPresentationLayerAssignment DetectPresentationLayer(this IfcProduct product)
        {
            if (product.Representation == null) return null;

            var shapeModels = product.Representation.Representations;

            // Assignments at shape model level take precedence over those on individual items.
            IfcShapeModel shapeModel = shapeModels.Where(x => x.LayerAssignment != null).FirstOrDefault();
            if (shapeModel != null)
                return shapeModel.LayerAssignment;

            // SelectMany flattens the items of all shape models in order, so an item of an earlier
            // model wins over one in a later model.
            var item = shapeModels.SelectMany(x => x.Items).Where(x => x.LayerAssignment != null).FirstOrDefault();
            if (item != null)
                return item.LayerAssignment;

            return null;
        }
    }
}
