/*
 * Converts an IFC product represented by one indexed polycurve into a Civil 3D feature line. The
 * curve becomes a 3D polyline under the combined placement and context transform. That polyline is
 * appended to model space in the factory's transaction and used as the source of a feature line.
 * The feature line's name is kept unique through the repository's set of feature line names. It is
 * tied to the repository's site for the product's inputs when one exists. Returns true only when
 * the feature line is created and finished.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Civil
{
    static class Import_FeatureLine
    {
        internal static bool ImportFeatureLine(this IfcProduct product, Matrix3d contextTransform, IfcProductWrapper productWrapper, ImportFactory importFactory)
        {
            // Any exception thrown inside this block ends in the final return of false.
            try
            {
                ProductInputs inputs = productWrapper.mImportInputs;
                Database database = importFactory.Document.Database;

                IfcPresentationLayerAssignment layer = null;
                IfcRepresentationItem representationItem = product.SingleRepresentationItem(out layer);
                if (representationItem == null)
                    return false;

                if (representationItem is IfcIndexedPolyCurve curve)
                {
                    Matrix3d placemt = product.ProductPlacement(importFactory); // how is this product placed relative to its container.
                    
                    // PostMultiplyBy gives contextTransform times placemt, so points get the
                    // placement first and the context transform second, the same order the COGO
                    // point import uses.
                    Matrix3d arrangement = contextTransform.PostMultiplyBy(placemt);
                    var featurelinePolyline = curve.convertToPolyline3d(arrangement, false);
                    // A null polyline means the curve was not converted, and nothing has been
                    // added to the drawing yet.
                    if (featurelinePolyline == null)
                        return false;

                    Transaction transaction = importFactory.Transaction;

                    BlockTable blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpaceRecord = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    // The polyline has to be in the database, appended to model space and
                    // registered with the transaction, before its ObjectId can be handed to
                    // FeatureLine.Create.
                    featurelinePolyline.SetDatabaseDefaults();
                    modelSpaceRecord.AppendEntity(featurelinePolyline);
                    transaction.AddNewlyCreatedDBObject(featurelinePolyline, true);

                    ObjectId featureLineId = ObjectId.Null;

                    // We need to check if the name needs to be reset because it already exists (e.g. exported as part of an assembly).
                    string feaureLineName = product.Name;
                    if (string.IsNullOrEmpty(feaureLineName))
                        feaureLineName = "Unamed";
                    string originalName = feaureLineName;
                    int extension = 1;
                    // Suffixes are built from the original name, not stacked: if "Road" and "Road
                    // (1)" are taken, the loop tries "Road (1)" and then settles on "Road (2)".
                    while (importFactory.mImportEntityRepository.mFeatureLineNames.Contains(feaureLineName))
                    {
                        feaureLineName = originalName + " (" + extension.ToString() + ")";
                        extension++;
                    }
                    // Registering the chosen name makes later feature line imports through this
                    // repository step past it.
                    importFactory.mImportEntityRepository.mFeatureLineNames.Add(feaureLineName);

                    // create featureline from polyline3d.
                    ObjectId siteId = importFactory.mImportEntityRepository.GetSiteId(inputs.Site);
                    // A null site id creates the feature line without a site.
                    if (siteId.IsNull)
                        featureLineId = FeatureLine.Create(feaureLineName, featurelinePolyline.Id);
                    else
                        featureLineId = FeatureLine.Create(feaureLineName, featurelinePolyline.Id, siteId);

                    FeatureLine featureline = transaction.GetObject(featureLineId, OpenMode.ForWrite) as FeatureLine;
                    // Joins the name and description with a space, or uses just the name when the
                    // description is empty; it uses the product's own name, not the deduplicated
                    // one.
                    featureline.Description = product.Name + (!string.IsNullOrEmpty(product.Description) ? (" " + product.Description) : "");

                    importFactory.FinishObjectImport(featureline, product, layer, true, productWrapper.mLog);

                    return true;
                }

            }
            catch
            {

            }

            return false;
        }


    }
}
