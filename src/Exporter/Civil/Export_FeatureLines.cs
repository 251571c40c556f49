/*
 * Turns Civil 3D feature lines into IFC products whose shape is an indexed 3D polyline in the Plan
 * subcontext. For each drawing feature line, the elevation points are moved by the object's
 * geometry transformation and packed into a point list. They are then wrapped, together with the
 * extracted properties, in a FeatureLineWrapper. createFeatureLineAnnotation turns any wrapper
 * into a product. It merges the wrapper's optional extra property sets into the object properties
 * and links a code classification when a code name is present. The second wrapper constructor
 * builds the same data from precomputed corridor points, adding baseline, station and code-set
 * style properties.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using GeometryGym.Ifc;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common.Log;
using AC = Autodesk.AutoCAD;
using CAGeom = Autodesk.AutoCAD.Geometry;
using CDS = Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class Export_FeatureLines
    {
        /// <summary>
        /// Create FeatureLines
        /// </summary>
        /// <param name="host"></param>
        /// <param name="featureLines"></param>
        /// <param name="exportFactory"></param>
        /// <param name="log"></param>
        /// <returns>List of created IfcProducts</returns>
        internal List<IfcProduct> CreateFeatureLines(IfcProduct host, List<CDS.FeatureLine> featureLines, ExportFactory exportFactory,
            LogObjectCollection log, string statusPrefix)
        {
            List<IfcProduct> result = new List<IfcProduct>();
            // Empty input returns before the configuration check, so the log is not marked as
            // excluded in that case.
            if (featureLines.Count == 0)
            {
                return new List<IfcProduct>();
            }
            if (!exportFactory.Configuration.Export.ExportFeatureLines)
            {
                // When feature line export is switched off, the whole log collection is marked
                // excluded and no lines are read.
                log.SetExcludedByConfig();
                return result;
            }

            var transaction = exportFactory.Transaction;
            var civilDatabase = exportFactory.CivilDatabase;
            DatabaseIfc db = host.Database;

            IfcLocalPlacement localPlacement = new IfcLocalPlacement(host.ObjectPlacement, db.Factory.XYPlanePlacement);

            var layerMaster = transaction.GetObject(civilDatabase.LayerTableId, OpenMode.ForRead) as LayerTable;
            IfcLocalPlacement lp = new IfcLocalPlacement(host.ObjectPlacement, db.Factory.XYPlanePlacement);

            // With a prefix, the progress text follows it in brackets after " : "; without one, it
            // stands alone.
            string statusLeft = string.IsNullOrEmpty(statusPrefix) ? "" : statusPrefix + " : [";
            // With prefix "Site", the text reads "Site : [FeatureLine 3 of 10 (name) PointCount :
            // 42]".
            string statusRight = string.IsNullOrEmpty(statusPrefix) ? "" : "]";

            int index = 0;
            int total = featureLines.Count;
            foreach (FeatureLine line in featureLines)
            {
                ObjectLogExport objectLog = log.AddEntity(line, "IfcAnnotation.StringLine");
                // The mapping lookup runs outside the try block, so an exception from it leaves
                // this method instead of being reported per line.
                NominatedMappings? nominatedMapping = exportFactory.MappingExport.GetFeatureLineMapping(line, objectLog);
                if ((nominatedMapping is not null) && nominatedMapping.ExcludedForExport())
                {
                    continue;
                }
                try
                {
                    ObjectProperties objectProperties = exportFactory.ExtractObjectProperties(line, nominatedMapping, objectLog, true);
                    Matrix3d localTransform = objectProperties.GeometryTransformation();

                    Point3dCollection fpoints = line.GetPoints(FeatureLinePointType.ElevationPoint);
                    // Lines with fewer than two elevation points are skipped before index is
                    // advanced, so the last message can show fewer than total.
                    if (fpoints.Count < 2)
                    {
                        continue;
                    }
                    exportFactory.UpdateProgress(statusLeft + "FeatureLine " + (++index) + " of " + total + " (" + line.Name + ") PointCount : " + fpoints.Count + statusRight);

                    List<Point3d> polyPoints = new List<Point3d>();
                    foreach (Point3d point in fpoints)
                    {
                        // Each point is moved by the object's geometry transformation before
                        // conversion to IFC coordinates.
                        Point3d p = point.TransformBy(localTransform);
                        polyPoints.Add(p);
                    }
                    IfcCartesianPointList3D plist = new IfcCartesianPointList3D(db, polyPoints.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));

                    FeatureLineWrapper fData = new FeatureLineWrapper(line, plist, objectProperties);

                    IfcProduct product = createFeatureLineAnnotation(host, fData, exportFactory, objectLog);
                    result.Add(product);
                    objectLog.LogObject(product);
                }
                catch (Exception e)
                {
                    // Errors are raised only as events, and the line is left out of the result.
                    Civil3DEvent.AddErrorEvent("Feature Line " + line.Name, e.Message);
                }
            }
            return result;
        }

        internal IfcProduct createFeatureLineAnnotation(IfcProduct host, FeatureLineWrapper featureLine, ExportFactory factory, ObjectLogExport log)
        {
            // Feature line curves go into the Plan subcontext as Curve3D, unlike the cogo points'
            // Annotation2D.
            IfcGeometricRepresentationContext context = host.Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Plan);
            IfcIndexedPolyCurve poly = new IfcIndexedPolyCurve(featureLine.mPointList);
            IfcProductDefinitionShape shape = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, poly, ShapeRepresentationType.Curve3D));

            ObjectProperties properties = featureLine.mObjectProperties;
            IfcProduct product = factory.ConstructProduct(log, host, properties, shape);
            product.Name = featureLine.mName;

            // Add Any Feature Line Corridor Specific Properties
            if( featureLine.mFeaturelineProperties is not null)
            {
                // Corridor identity, shape and style properties are written into the object
                // properties. This applies only to wrappers built from corridor feature lines.
                featureLine.mFeaturelineProperties.UpdateProperties(properties);
            }

            // Additional Properties
            if (featureLine.mCommonPointProperties is not null)
            {
                // The common and specific point property sets are appended to the same list, so
                // UpdateIfcObject receives the merged set.
                properties.mProperties.AddRange(featureLine.mCommonPointProperties);
            }

            if (featureLine.mSpecificProperties is not null)
            {
                properties.mProperties.AddRange(featureLine.mSpecificProperties);
            }

            factory.UpdateIfcObject(product, featureLine.mFeatureLine, properties);

            if (!string.IsNullOrEmpty(featureLine.mCodeName))
            {
                // The classification reference is obtained per code name from the factory and
                // linked to this product.
                factory.CodesFeatureLineClassification(host.Database, featureLine.mCodeName).Associate(product);
            }
            return product;
        }
    }

    internal class FeatureLineWrapper
    {
        internal CDS.FeatureLine mFeatureLine;
        internal string mName = "";
        internal string mCodeName = "";

        /// <summary>
        /// Set only by the corridor constructor. For plain feature lines it stays null, along with
        /// the two dictionaries below.
        /// </summary>
        internal CorridorEntityPropertyDefinitions? mFeaturelineProperties;
        /// <summary>
        /// Point properties shared across all corridors, chosen by code name.
        /// </summary>
        internal PropertyDictionary? mCommonPointProperties;
        /// <summary>
        /// Point properties from the baseline's own user settings, chosen by code name.
        /// </summary>
        internal PropertyDictionary? mSpecificProperties;

        internal ObjectProperties mObjectProperties { get; private set; }
        internal IfcCartesianPointList3D mPointList;
        internal FeatureLineWrapper(FeatureLine featureLine, IfcCartesianPointList3D pointList, ObjectProperties objectProperties)
        {
            mFeatureLine = featureLine;
            mName = featureLine.Name;
            mPointList = pointList;
            mObjectProperties = objectProperties;
        }

        /// <summary>
        /// Builds the wrapper from precomputed corridor points; mFeatureLine and mName are not set
        /// here.
        /// </summary>
        internal FeatureLineWrapper(CDS.CorridorFeatureLine corridorFeatureLine, List<FeatureLinePoint> points, BaselineWrapper baseline, CDS.Corridor corridor, CorridorAggregate corridorAggregate, DatabaseIfc db, ObjectProperties objectProperties) 
        {
            // Starts from the baseline's property definitions so that corridor-specific values can
            // be added on top.
            mFeaturelineProperties = new CorridorEntityPropertyDefinitions(baseline.mBaselineProperties);

            mObjectProperties = objectProperties;
            if( corridorAggregate.mAllCorridorUserProperties.mPointProperties.TryGetValue(corridorFeatureLine.CodeName, out PropertyDictionary? propDict) )
            {
                mCommonPointProperties = propDict;
            }

            // Baseline user properties are optional, and mSpecificProperties stays null when they
            // are absent.
            if( baseline.mBaselineUserProperties is not null )
            {
                if (baseline.mBaselineUserProperties.mPointProperties.TryGetValue(corridorFeatureLine.CodeName, out PointUserProperties? pointProps))
                {
                    mSpecificProperties = pointProps.mProperties; 
                }
            }

            Matrix3d transform = objectProperties.GeometryTransformation();
            // Each point's XYZ is transformed by the same geometry transformation used for plain
            // feature lines.
            List<Tuple<double, double, double>> pointList = points.Select(x => x.XYZ.TransformBy(transform)).
                Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)).ToList();

            mPointList = new IfcCartesianPointList3D(db, pointList);

            try
            {
                // Stations are formatted with station equations applied. Any exception here,
                // including from an empty point list, is swallowed and leaves both station
                // properties unset.
                if ( baseline.mAlignment is not null )
                {
                    FeatureLinePoint firstPT = points.First();
                    FeatureLinePoint lastPT = points.Last();

                    string startstation = baseline.mAlignment.GetStationStringWithEquations(firstPT.Station);
                    string endstation = baseline.mAlignment.GetStationStringWithEquations(lastPT.Station);
                   
                    mFeaturelineProperties.SetCorridorIdentityProperty("StartStation", new IfcLabel(startstation));
                    mFeaturelineProperties.SetCorridorIdentityProperty("EndStation", new IfcLabel(endstation));
                }
            }
            catch
            {
            }

            // CodeSet MarkerStyle 
            mCodeName = corridorFeatureLine.CodeName;
            // The code name is recorded even when it is empty. Only the marker-style lookup below
            // requires a non-empty code name.
            mFeaturelineProperties.SetCorridorShapeInformationProperty("CodeName", new IfcLabel(corridorFeatureLine.CodeName));

            // The code-set style is found by the corridor's style name, then its marker style by
            // this line's code name.
            if ( corridorAggregate.mCodeSetStyles.TryGetValue(corridor.CodeSetStyleName, out CodeSetStyleWrapper? codeSetStyle) )
            {
                if (!string.IsNullOrEmpty(this.mCodeName) && codeSetStyle.mMarkerStyles.TryGetValue(this.mCodeName, out CodeSetStyleItemWrapper? markerStyle) )
                {
                    PropertyCivil3D.CreateCorridorEntityProperties(mFeaturelineProperties, new List<CodeSetStyleItemWrapper>() { markerStyle });
                }
            }
        }
    }
}
