/*
 * Converts a list of Civil 3D cogo points into IFC products under a host spatial element, then
 * rebuilds the drawing's point groups as IFC groups over those products. The point pass gives each
 * point style one classification reference, cached by style id, under a shared "Point Styles"
 * parent. It returns a map from point number to product. The group pass reads that map, so only
 * points that got a product become group members. Both passes read objects through the factory's
 * transaction, so it must be open for the whole call.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class Export_CogoPoints
    {
        /// <summary>
        /// Export Cogo Points and then the Point Groups.
        /// </summary>
        internal void ExportCogoPoints(IfcSpatialStructureElement host, List<CogoPoint> cogoPoints, ExportFactory exportFactory, CollectionEntities log)
        {
            // Points must be exported first because the group pass only links points found in the
            // returned map.
            Dictionary<uint, IfcProduct> points = exportCogoPoints(host, cogoPoints, exportFactory, log);
            ExportPointGroups(host, points, exportFactory, log);
        }

        /// <summary>
        /// Export Cogo Points to IFC product
        /// </summary>
        /// <returns>Dictionary of unique point numbers and ifc products</returns>
        Dictionary<uint, IfcProduct> exportCogoPoints(IfcSpatialStructureElement host, List<CogoPoint> cogoPoints, ExportFactory exportFactory, CollectionEntities log)
        {
            Transaction transaction = exportFactory.Transaction;
            DatabaseIfc db = host.Database;
            Dictionary<uint, IfcProduct> result = new Dictionary<uint, IfcProduct>();

            // An empty list returns before the "Point Styles" reference is created, so no
            // classification entity is added to the IFC database.
            if (cogoPoints.Count == 0) { return result; }
            // Parent reference shared by every per-style reference made below.
            IfcClassificationReference baseClassification = new IfcClassificationReference(exportFactory.StylesClassification(db))
            {
                Name = "Point Styles"
            };

            // Cache keyed by style ObjectId, so each style gets one reference no matter how many
            // points use it.
            Dictionary<ObjectId, CogoClassification> styleClassifications = new Dictionary<ObjectId, CogoClassification>();
            #region Log and Progress Bar
            int total = cogoPoints.Count;
            // Progress is reported every 1000 points; below that, only the total count is shown
            // once.
            int show = 1000;
            int count = 0;
            int index = 1;
            if (total < show)
            {
                exportFactory.UpdateProgress("Exporting Cogo Points [CogoPoint Count " + total + "]");
            }
            else
            {
                exportFactory.UpdateProgress("Exporting Cogo Points [CogoPoint 1 of " + total + "]");
            }
            #endregion

            foreach (CogoPoint cogo in cogoPoints)
            {
                // index runs one ahead of the points already handled. For 2500 points the messages
                // read "1 of 2500", then "1000 of 2500" at the 1000th point and "2000 of 2500" at
                // the 2000th.
                if ((++count) == show)
                {
                    count = 0;
                    exportFactory.UpdateProgress("Exporting Cogo Points [CogoPoint " + index + " of " + total + "]");
                }
                index++;
                // The log entry is made before the mapping check, so excluded or failed points
                // still appear in the log.
                ObjectLogExport cogoLog = log.AddEntity(cogo, "IfcAnnotation");
                try
                {
                    // Get any overriding mappings from attributes
                    NominatedMappings? nominatedMapping = exportFactory.MappingExport.GetCogoPointMapping(cogo, transaction, cogoLog);

                    // Check to see if mapping manager want to override or exclude this
                    if ((nominatedMapping is not null) && nominatedMapping.ExcludedForExport())
                    {
                        // Excluded points never reach the result map, so they also stay out of
                        // every point group.
                        continue;
                    }

                    // Get ClassificationReferenceSelect
                    CogoClassification? classificationReference = null;
                    ObjectId styleId = cogo.StyleId;
                    // A cache hit fills classificationReference. A null style id leaves it null. A
                    // style that isn't a PointStyle is never cached, so it is looked up again for
                    // each point that uses it.
                    if ((styleId != ObjectId.Null) && !styleClassifications.TryGetValue(styleId, out classificationReference))
                    {
                        if (transaction.GetObject(styleId, OpenMode.ForRead) is PointStyle cogoPointStyle)
                        {
                            IfcClassificationReference reference = new IfcClassificationReference(baseClassification)
                            {
                                Name = cogoPointStyle.Name,
                                Description = cogoPointStyle.Description
                            };
                            // The cached entry stores the ExportAs value held by the first point
                            // of this style.
                            styleClassifications[styleId] = classificationReference = new CogoClassification(cogoLog.ExportAs, reference);
                        }
                    }
                    if ((classificationReference is not null) && !string.IsNullOrEmpty(classificationReference.IfcExportAs))
                    {
                        // Later points with the same style take that stored ExportAs in place of
                        // their own log's value.
                        cogoLog.ExportAs = classificationReference.IfcExportAs;
                    }

                    // Log Civil Settings 
                    ObjectProperties? cogoProps = exportFactory.ExtractObjectProperties(cogo, nominatedMapping, cogoLog, true);

                    // Create IFC Annotation point
                    IfcCartesianPoint point = new IfcCartesianPoint(db, 0.0, 0.0, 0.0);
                    // The representation is a single annotation point at the local origin in the
                    // Annotation subcontext.
                    IfcProductDefinitionShape shape = new IfcProductDefinitionShape(new IfcShapeRepresentation(db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Annotation), point, ShapeRepresentationType.Annotation2D));

                    // Construct IFC Product
                    IfcProduct? product = exportFactory.ConstructProduct(cogoLog, host, cogoProps, shape);
                    if (product is null)
                    {
                        // The message is stored on the log entry and raised as an error event in
                        // the same expression. The point then gets no map entry.
                        Civil3DEvent.AddErrorEvent("Cogo Point " + cogo.PointNumber + " " + cogo.PointName, cogoLog.ExceptionMessage = "Failed to construct product " + cogoLog.ExportAs);
                        continue;
                    }
                    // The product is mapped before its details are filled in, so an exception
                    // below still leaves it in the map for grouping. A repeated point number
                    // replaces the earlier product.
                    result[cogo.PointNumber] = product;

                    product.Name = cogo.PointName;
                    // A non-empty description override takes precedence over the full description.
                    product.Description = !string.IsNullOrEmpty(cogo.FullDescriptionOverride) ? cogo.FullDescriptionOverride : cogo.FullDescription;
                    // An ObjectType already set during construction is kept. Only an empty one
                    // gets the survey or cogo fallback.
                    if (string.IsNullOrEmpty(product.ObjectType))
                    {
                        product.ObjectType = cogo.IsSurveyPoint ? "SurveyPoint" : "CogoPoint";
                    }

                    // The point number is written as an identifier so each product can be traced
                    // back to its point.
                    IfcPropertySingleValue p = new IfcPropertySingleValue(db, "PointNumber", new IfcIdentifier(cogo.PointNumber.ToString()));
                    // The property set attaches itself to the product in its constructor.
                    new IfcPropertySet(product, "C3D_Attributes", p);

                    exportFactory.UpdateIfcObject(product, cogo, cogoProps);

                    if (classificationReference is not null)
                    {
                        classificationReference.ClassificationReference.Associate(product);
                    }
                    cogoLog.LogObject(product);
                }
                catch (Exception ex)
                {
                    // A failure is logged against this point only, and the loop goes on to the
                    // next point.
                    Civil3DEvent.AddErrorEvent("Cogo Point " + cogo.PointNumber + " " + cogo.PointName, cogoLog.ExceptionMessage = ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Export Point Groups
        /// </summary>
        /// <param name="host"></param>
        /// <param name="cogoPoints"></param>
        /// <param name="exportFactory"></param>
        /// <param name="log"></param>
        private void ExportPointGroups(IfcSpatialElement host, Dictionary<uint, IfcProduct> cogoPoints, ExportFactory exportFactory, CollectionEntities log)
        {
            CivilDocument document = exportFactory.CivilDocument;
            Transaction transaction = exportFactory.Transaction;

            // Every point group in the document is visited, including groups whose points were not
            // passed in.
            foreach (ObjectId pointGroupID in document.PointGroups)
            {
                // Point groups are only read here.
                if (transaction.GetObject(pointGroupID, OpenMode.ForRead) is PointGroup pointGroup)
                {
                    // The case-insensitive compare skips the built-in group that holds every
                    // point.
                    if (string.Compare(pointGroup.Name, "_All Points", true) != 0) // Autodesk "ALL' Point Group
                    {
                        ObjectLogExport pointGroupLog = log.AddEntity(pointGroup, "IfcGroup");
                        // The group is created before its members are checked, so a group with no
                        // exported points is still written, with no members.
                        IfcGroup group = new IfcGroup(host, pointGroup.Name);
                        foreach (uint pointNumber in pointGroup.GetPointNumbers())
                        {
                            // Check Point was actually exported
                            if (cogoPoints.TryGetValue(pointNumber, out IfcProduct? product))
                            {
                                group.AddRelated(product);
                            }
                        }
                        pointGroupLog.LogObject(group);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a style's classification reference with the ExportAs value captured when the style
        /// was first cached.
        /// </summary>
        internal class CogoClassification
        {
            internal IfcClassificationReference ClassificationReference;
            internal string IfcExportAs = "";
            internal CogoClassification(string ifcExportAs, IfcClassificationReference classificationReference)
            {
                IfcExportAs = ifcExportAs;
                ClassificationReference = classificationReference;
            }
        }

    }
}
