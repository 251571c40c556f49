/*
 * Builds the IFC objects for one corridor baseline region by walking its applied assemblies
 * station by station. ExportBaselineRegion creates the region product, sets its station and
 * assembly properties, then resolves each station to a 3D point on the alignment and profile or on
 * the feature line. At each station, ExportAppliedAssembly feeds every applied subassembly's
 * shapes and coded links into ProcessCorridorShapes and ProcessCorridorLinks, which group matching
 * cross-sections into solid and surface aggregates by key. The active lists hold the groups that
 * are still continuing, and IdentifyActiveSolidsAndSurfaces prunes them after each station. Once
 * every station has been visited, each aggregate becomes a product swept along a directrix through
 * the collected points, under a host that DetermineSubassemblyHost creates once per subassembly.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class Export_BaselineRegion
    {
        BaselineRegion mBaselineRegion;
        BaselineWrapper mBaselineWrapper;
        CorridorAggregate mCorridorAggregate;
        Corridor mCorridor;
        /// <summary>
        /// Groups that can still be extended at the current station; ProcessCorridorShapes and
        /// ProcessCorridorLinks only match new cross-sections against these lists, so a group
        /// dropped from them is never continued again.
        /// </summary>
        List<CollectionSectionedSolids> mActiveSolidDefinitions = new List<CollectionSectionedSolids>();
        List<CollectionSectionedSurfaces> mActiveSurfaceDefinitions = new List<CollectionSectionedSurfaces>();
        /// <summary>
        /// Every aggregate created during the station walk, whether or not it is still active;
        /// after the walk, each entry in these lists becomes one IFC product.
        /// </summary>
        List<SectionedSolidAggregate> mAllSolidDefinitions = new List<SectionedSolidAggregate>();
        List<SectionedSurfaceAggregate> mAllSurfaceDefinitions = new List<SectionedSurfaceAggregate>();

        public Export_BaselineRegion(BaselineRegion baselineRegion, CorridorAggregate corridorAggregate,
            BaselineWrapper baselineWrapper, Corridor corridor)
        {
            mBaselineRegion = baselineRegion;
            mCorridorAggregate = corridorAggregate;
            mBaselineWrapper = baselineWrapper;
            mCorridor = corridor;
        }

        internal void ExportBaselineRegion(string ifcExportAs, GeometryGym.Ifc.IfcProduct baselineIfc,
            ObjectLogExport baseLineLog, ExportFactory exportFactory, CorridorEntityPropertyDefinitions baselineProperties,
            CoordinateSystem3d hostCoordinates, BaselineRegionUserProperties baselineRegionUserProperties)
        {
            DatabaseIfc db = baselineIfc.Database;
            double tol = db.Tolerance;
            ObjectLogExport log = baseLineLog.AddEntity(mBaselineRegion, ifcExportAs);
            // The log entry is added before the mapping is checked, so a region excluded by its
            // mapping is still logged, but the method returns before any product is built.
            NominatedMappings exportAs = exportFactory.MappingExport.GetBaselineRegionMapping(mBaselineRegion, log);
            if (exportAs != null)
            {
                if (exportAs.ExcludedForExport())
                    return;
            }
            AssemblyRegionWrapper assemblyWrapper = mBaselineWrapper.GetAssemblyForRegion(mBaselineRegion);
            // A region with no assembly wrapper passes a null assembly to ExtractObjectProperties,
            // and the product is still constructed from the resulting properties.
            Autodesk.Civil.DatabaseServices.Assembly assembly = assemblyWrapper == null ? null : assemblyWrapper.mAssembly;
            ObjectProperties assemblyProps = exportFactory.ExtractObjectProperties(assembly, exportAs, log);
            assemblyProps.SetCoordinateSystem(baselineIfc.ObjectPlacement, hostCoordinates);
            var prod = exportFactory.ConstructProduct(log, baselineIfc, assemblyProps);
            prod.Name = mBaselineRegion.Name;
            // The GlobalId is hashed from the baseline's GlobalId plus the region name, so
            // exporting the same region again gives the same id; an unnamed region keeps whatever
            // id ConstructProduct assigned.
            if (!string.IsNullOrEmpty(mBaselineRegion.Name))
                exportFactory.UpdateObjectIfcGlobalIdDeterministic(prod, GeometryGym.Ifc.ParserIfc.HashGlobalID(baselineIfc.GlobalId + mBaselineRegion.Name), log);
            var facility = prod as GeometryGym.Ifc.IfcFacilityPart;
            if (facility != null)
                facility.UsageType = GeometryGym.Ifc.IfcFacilityUsageEnum.USERDEFINED;
            Dictionary<string, SubassemblyWrapper> subAssembliesIfc = new Dictionary<string, SubassemblyWrapper>();
            CorridorEntityPropertyDefinitions regionProperties = new CorridorEntityPropertyDefinitions(baselineProperties);
            regionProperties.SetCorridorModelInformationProperty("RegionName", new GeometryGym.Ifc.IfcLabel(mBaselineRegion.Name));
            ProfileWrapper profileWrapper = mBaselineWrapper.mBaselineProfile;
            Alignment alignment = mBaselineWrapper.mAlignment;
            FeatureLine featureLine = mBaselineWrapper.mFeatureLine;
            Profile profile = profileWrapper == null ? null : profileWrapper.Profile;
            SubassemblyWrapper host = new SubassemblyWrapper(prod, regionProperties, log);
            if (alignment != null)
            {
                if (profileWrapper != null)
                {
                    if (profileWrapper.Alignment != null)
                    {
                        // The product is passed to the profile alignment's PositionByReferent
                        // twice, once for the region's start station and once for its end station.
                        profileWrapper.Alignment.PositionByReferent(prod, mBaselineRegion.StartStation, exportFactory);
                        profileWrapper.Alignment.PositionByReferent(prod, mBaselineRegion.EndStation, exportFactory);
                    }
                }
                // With an alignment, stations are written as station strings that include station
                // equations; without one (for example a feature-line baseline) the raw numeric
                // station values are written instead.
                GeometryGym.Ifc.IfcLabel sv = new GeometryGym.Ifc.IfcLabel(alignment.GetStationStringWithEquations(mBaselineRegion.StartStation));
                regionProperties.SetCorridorIdentityProperty("StartStation", sv);
                sv = new GeometryGym.Ifc.IfcLabel(alignment.GetStationStringWithEquations(mBaselineRegion.EndStation));
                regionProperties.SetCorridorIdentityProperty("EndStation", sv);
            }
            else
            {
                regionProperties.SetCorridorIdentityProperty("StartStation", new GeometryGym.Ifc.IfcLabel(mBaselineRegion.StartStation.ToString()));
                regionProperties.SetCorridorIdentityProperty("EndStation", new GeometryGym.Ifc.IfcLabel(mBaselineRegion.EndStation.ToString()));
            }
            if (assemblyWrapper != null)
            {
                assemblyWrapper.SetAssemblyProperties(regionProperties);
            }
            // The order matters: region and assembly identity properties are merged into
            // assemblyProps first, user properties are appended after them, and only then does
            // UpdateIfcObject write the combined set onto the product.
            regionProperties.UpdateProperties(assemblyProps);
            if (baselineRegionUserProperties != null)
            {
                assemblyProps.mProperties.AddRange(baselineRegionUserProperties.mProperties);
            }
            exportFactory.UpdateIfcObject(prod, assembly, assemblyProps);
            // Fallback object type, used only when the mapping and assembly properties left it
            // empty.
            if (string.IsNullOrEmpty(prod.ObjectType))
                prod.ObjectType = "BaselineRegion";

            AppliedAssemblyCollection appliedAssemblyCollection = mBaselineRegion.AppliedAssemblies;
            // Stations are sorted in ascending order so sections are visited along the baseline,
            // and the directrix built later follows the same order.
            var stationsList = appliedAssemblyCollection.Stations().ToList();
            stationsList.Sort();
            List<Point3d> section3DPoints = new List<Point3d>();
            // Every section point is transformed by this matrix before it is stored, so the
            // directrix is in the same coordinate system as the product's placement.
            Matrix3d gt = assemblyProps.GeometryTransformation();
            CoordinateSystem3d coordinateSystem = assemblyProps.mCoordinateSystem3d;
            Point3d lastPoint = Point3d.Origin;
            // lastPoint starts at the baseline's end point, not at the first station, so a first
            // station within the facet tolerance of the end point is also skipped by the distance
            // test below.
            if (alignment != null)
                lastPoint = new Point3d(alignment.EndPoint.X, alignment.EndPoint.Y, alignment.EndPoint.Z);
            else if (featureLine != null)
                lastPoint = new Point3d(featureLine.EndPoint.X, featureLine.EndPoint.Y, featureLine.EndPoint.Z);
            // The facet tolerance is in drawing units, so the imperial value is used when the
            // drawing is in feet.
            double dtol = exportFactory.Configuration.Export.FacetDistanceToleranceMetric;
            if (exportFactory.mDrawingUnitType == DrawingUnitType.Feet)
                dtol = exportFactory.Configuration.Export.FacetDistanceToleranceImperial;

            for (int i = 0; i < stationsList.Count; i++)
            {
                double stationKey = stationsList[i];

                double pointX = 0.0;
                double pointY = 0.0;
                double pointZ = 0.0;
                // A station is resolved from the alignment and profile when both exist, otherwise
                // from the feature line as a distance along it; with neither, the station is
                // skipped.
                if (alignment != null && profile != null)
                {
                    try
                    {
                        alignment.PointLocation(stationKey, 0.0, ref pointX, ref pointY);
                        pointZ = profile.ElevationAt(stationKey);
                    }
                    catch (System.Exception)
                    {
                        // the station can't be resolved on the alignment/profile,
                        // so this skips the applied assembly/station and continues the loop
                        mActiveSolidDefinitions.Clear();
                        mActiveSurfaceDefinitions.Clear();
                        continue;
                    }
                }
                else if (featureLine != null)
                {
                    Point3d p3d = featureLine.GetPointAtDist(stationKey);
                    pointX = p3d.X;
                    pointY = p3d.Y;
                    pointZ = p3d.Z;
                }
                else
                {
                    // Without any geometry source, the active groups are ended the same way as a
                    // failed station.
                    mActiveSolidDefinitions.Clear();
                    mActiveSurfaceDefinitions.Clear();
                    continue;
                }
                Point3d section3DPoint = new Point3d(pointX, pointY, pointZ);
                // A station closer than the facet tolerance to the previously kept point is
                // dropped without clearing the active lists, so groups continue across it. For
                // example, with dtol 0.01, points 0.004 apart keep only the first.
                if (section3DPoint.DistanceTo(lastPoint) < dtol)
                    continue;
                lastPoint = section3DPoint;
                StationPlacementWrapper stationWrapper = new StationPlacementWrapper(stationKey, mBaselineWrapper);
                Point3d coordPoint = section3DPoint.TransformBy(gt);
                section3DPoints.Add(coordPoint);
                // The applied assembly is fetched only after the point is accepted, so skipped
                // stations add no cross-sections to any aggregate.
                AppliedAssembly appliedAssembly = appliedAssemblyCollection.GetItemAt(stationKey);

                ExportAppliedAssembly(appliedAssembly, stationWrapper, db, exportFactory);
                // Pruning runs after each station, so a group that received no cross-section here
                // is no longer offered for matching at the next station.
                IdentifyActiveSolidsAndSurfaces();

            }

            // A directrix needs at least two points; with fewer, the aggregates gathered during
            // the walk produce no products.
            if (section3DPoints.Count > 1)
            {
                DirectrixWrapper directrix = new DirectrixWrapper(section3DPoints, db);
                foreach (var sectionSolidShape in mAllSolidDefinitions)
                {
                    // Each aggregate is placed under its subassembly's own product, created on
                    // first use and reused from subAssembliesIfc after that, or under the region
                    // product when it has no subassembly or the subassembly is excluded.
                    SubassemblyWrapper shapeHost = DetermineSubassemblyHost(sectionSolidShape.mSubassembly, host, regionProperties,
                        baselineRegionUserProperties, exportFactory, subAssembliesIfc);
                    var shapeLog = shapeHost.mLog.AddEntity("Shape", "IfcBuiltElement");
                    sectionSolidShape.createProduct(shapeHost.mProduct, directrix, exportFactory, assemblyProps.mCoordinateSystem3d,
                        mCorridor, mCorridorAggregate, shapeHost, shapeLog);
                }
                foreach (var sectionSurfaceShape in mAllSurfaceDefinitions)
                {
                    SubassemblyWrapper surfaceHost = DetermineSubassemblyHost(sectionSurfaceShape.mSubassembly, host, regionProperties,
                        baselineRegionUserProperties, exportFactory, subAssembliesIfc);
                    var linkLog = surfaceHost.mLog.AddEntity("Link", "IfcBuiltElement");
                    sectionSurfaceShape.createProduct(surfaceHost.mProduct, directrix, exportFactory, coordinateSystem,
                        mCorridor, mCorridorAggregate, surfaceHost, linkLog);
                }
            }

            log.LogObject(prod);
        }

        private void ExportAppliedAssembly(AppliedAssembly appliedAssembly, StationPlacementWrapper stationPlacement,
            GeometryGym.Ifc.DatabaseIfc db, ExportFactory exportFactory)
        {
            Transaction t = exportFactory.Transaction;
            double tol = db.Tolerance;
            foreach (var appliedSubassembly in appliedAssembly.GetAppliedSubassemblies())
            {
                ObjectId subassemblyId = appliedSubassembly.SubassemblyId;
                Subassembly subassembly;
                // Subassemblies are cached on the corridor aggregate, so later regions and
                // stations skip the database read; the as cast stores null if the object is not a
                // Subassembly, and null is cached as well.
                if (!mCorridorAggregate.mSubAssemblies.TryGetValue(subassemblyId, out subassembly))
                {
                    subassembly = t.GetObject(subassemblyId, OpenMode.ForRead) as Subassembly;
                    mCorridorAggregate.mSubAssemblies[subassemblyId] = subassembly;
                }

                ProcessCorridorShapes(subassembly, appliedSubassembly, stationPlacement, tol);

                // Links are collected only when the export configuration enables corridor links;
                // shapes are always processed.
                if (exportFactory.Configuration.Export.ExportCorridorLinks)
                {
                    ProcessCorridorLinks(subassembly, appliedSubassembly, stationPlacement, tol, exportFactory);
                }
            }
        }
        private void IdentifyActiveSolidsAndSurfaces()
        {
            // Each list is rebuilt from the entries for which DetectAndSetActive returns true; the
            // others drop out of the active set, although they remain in the all-definition lists.
            mActiveSolidDefinitions = mActiveSolidDefinitions.Where(x => x.DetectAndSetActive()).ToList();
            mActiveSurfaceDefinitions = mActiveSurfaceDefinitions.Where(x => x.DetectAndSetActive()).ToList();

        }
        private void ProcessCorridorShapes(Subassembly subassembly, AppliedSubassembly appliedSubassembly, StationPlacementWrapper stationPlacement,
            double tol)
        {
            ObjectId subassemblyId = subassembly == null ? ObjectId.Null : subassembly.Id;
            Autodesk.Civil.DatabaseServices.CalculatedShapeCollection shapes = appliedSubassembly.Shapes;
            CalculatedShapeCollection.CalculatedShapeEnumerator shapeEnumerator = shapes.GetEnumerator();
            while (shapeEnumerator.MoveNext())
            {
                Autodesk.Civil.DatabaseServices.CalculatedShape shape = shapeEnumerator.Current;
                List<LinkWrapper> links = new List<LinkWrapper>();
                foreach (Autodesk.Civil.DatabaseServices.CalculatedLink link in shape.CalculatedLinks)
                {
                    links.Add(new LinkWrapper(link));
                }

                // The cross-section profile is built from all of the shape's links using the
                // database tolerance.
                CrossSectionProfile crossSection = new CrossSectionProfile(links, tol);
                if (crossSection.mPoints.Count < 3)  // must be at least 3 points to create a shape
                    continue;

                string shapeCodes = string.Join(", ", shape.CorridorCodes);

                // The key combines the shape codes, each point's code (or $ for an uncoded point)
                // and the subassembly side, so only shapes with the same coded outline and side
                // can join one group.
                string shapeKey = computeShapeDictionaryKey(subassembly, shape, crossSection);
                List<PointWrapper> codedPoints = crossSection.mPoints.Where(x => !string.IsNullOrEmpty(x.mCode)).ToList();
                // Key comparison ignores case. Among groups with a matching key, one already
                // associated with this subassembly is preferred; otherwise a group whose
                // aggregates match the coded points adopts this subassembly id.
                List<CollectionSectionedSolids> collectionsCodeMatch = mActiveSolidDefinitions.Where(x => string.Compare(x.mShapeKey, shapeKey, true) == 0).ToList();
                CollectionSectionedSolids collections = null;
                if (collectionsCodeMatch.Count > 0)
                {
                    if (subassembly != null)
                    {
                        collections = collectionsCodeMatch.Where(x => x.mAssociatedSubassemblies.Contains(subassembly.Id)).FirstOrDefault();

                    }
                    if (collections == null && codedPoints.Count > 0)
                    {
                        foreach (var collection in collectionsCodeMatch)
                        {
                            foreach (SectionedSolidAggregate s in collection.mSectionedShapes)
                            {
                                if (s.MatchPoints(codedPoints))
                                {
                                    collections = collection;
                                    collections.mAssociatedSubassemblies.Add(subassemblyId);
                                    break;
                                }
                            }
                            if (collections != null)
                                break;
                        }
                    }
                }
                // When no existing group fits, a new active group is started for this key and
                // subassembly.
                if (collections == null)
                {
                    collections = new CollectionSectionedSolids(shapeKey, subassemblyId);
                    mActiveSolidDefinitions.Add(collections);
                }
                SectionedSolidAggregate definition = null;
                // Without coded points, the first aggregate whose last placement lies at a
                // different station (beyond tol) is reused. For example, at station 100.0 an
                // aggregate last placed at 100.0 is passed over and one last placed at 80.0 is
                // taken, so two uncoded shapes at the same station stay in separate aggregates.
                if (codedPoints.Count == 0)
                {
                    foreach (SectionedSolidAggregate s in collections.mSectionedShapes)
                    {
                        if (Math.Abs(s.Placements.Last().Station - stationPlacement.Station) > tol)
                        {
                            definition = s;
                            break;
                        }
                    }

                }
                else
                {
                    // With coded points, the first aggregate in the group whose points match is
                    // reused.
                    foreach (SectionedSolidAggregate s in collections.mSectionedShapes)
                    {
                        if (s.MatchPoints(codedPoints))
                        {
                            definition = s;
                            break;
                        }
                    }
                }

                if (definition == null)
                {
                    string side = "No";
                    if (subassembly != null && subassembly.HasSide)
                        side = subassembly.Side.ToString();


                    // The first calculated point of each link, taken in link order, gives the
                    // outline used to identify the shape.
                    var pts3D = shape.CalculatedLinks.Select(x => x.CalculatedPoints.First().XYZ);
                    CorridorShapeIdentification shapeId = new CorridorShapeIdentification(mCorridor.Name, mBaselineWrapper.mBaseline.Name,
                        mBaselineRegion.Name, shapeCodes, side, pts3D);
                    List<Tuple<string, Civil3D_IFC.Common.PointDictionary>> featureLinePoints =
                        new List<Tuple<string, PointDictionary>>();
                    // For each coded point, the first feature-line point dictionary under that
                    // code that contains the point is recorded, linking the new aggregate to the
                    // baseline's feature lines.
                    if (codedPoints.Count > 0)
                    {
                        foreach (var codedPoint in codedPoints)
                        {
                            Point3d point = codedPoint.mXYZ;
                            if (mBaselineWrapper.mFeatureLineDictionaries.TryGetValue(codedPoint.mCode, out List<Civil3D_IFC.Common.PointDictionary> list))
                            {
                                foreach (Civil3D_IFC.Common.PointDictionary fldict in list)
                                {
                                    if (fldict.Find(point))
                                    {
                                        featureLinePoints.Add(new Tuple<string, PointDictionary>(codedPoint.mCode, fldict));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    definition = new SectionedSolidAggregate(shape, shapeCodes, subassembly, shapeId, featureLinePoints);
                    mAllSolidDefinitions.Add(definition);
                    collections.mSectionedShapes.Add(definition);
                }
                // Placement and profile are appended together at each station, so an aggregate's
                // Placements and CrossSectionProfiles lists stay index-aligned.
                definition.IsActive = true;
                definition.Placements.Add(stationPlacement);
                definition.CrossSectionProfiles.Add(crossSection);
            }
        }

        private void ProcessCorridorLinks(Subassembly subassembly, AppliedSubassembly appliedSubassembly, StationPlacementWrapper stationPlacement, 
            double tol, ExportFactory exportFactory)
        {
            ObjectId subassemblyId = subassembly == null ? ObjectId.Null : subassembly.Id;
            CalculatedLinkCollection links = appliedSubassembly.Links;
            CalculatedLinkCollection.CalculatedLinkEnumerator linkEnumerator = links.GetEnumerator();
            HashSet<string> linksKeyed = new HashSet<string>();
            while (linkEnumerator.MoveNext())
            {
                CalculatedLink link = linkEnumerator.Current;

                // Links that carry no corridor codes are ignored completely.
                if (link.CorridorCodes.Count == 0)
                    continue;

                string linkKey = computeLinkDictionaryKey(subassembly, link);
                // Within one applied subassembly, a link with the same key as one already handled
                // is processed only once.
                if (linksKeyed.Contains(linkKey))
                    continue;
                linksKeyed.Add(linkKey);
                /* check that there are not duplicated feature/corridor codes
                 */
                bool found = false;
                // If one of the link's codes is already on the corridor's active list, the mapping
                // lookup is skipped and the link goes straight to surface grouping.
                foreach (string str in link.CorridorCodes)
                {
                    if (mCorridorAggregate.mActiveLinkCodes.Contains(str))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    bool cancelProcess = false;
                    List<string> orderedCodes = new List<string>();
                    orderedCodes.AddRange(link.CorridorCodes);
                    // PriorityLinkCode is asked repeatedly for a code and its mapping. An
                    // exporting mapping adds the code to the active list; a non-exporting mapping
                    // cancels the link; a code with no mapping is removed and the lookup repeats.
                    // If the codes run out with no mapping, the link is still processed.
                    while (orderedCodes.Count > 0)
                    {
                        if (found || cancelProcess)
                            break;
                        Mapping mapping;
                        string code = exportFactory.MappingExport.PriorityLinkCode(orderedCodes, out mapping);
                        if (mapping != null)
                        {
                            if (mapping.mExport)
                            {
                                mCorridorAggregate.mActiveLinkCodes.Add(code);
                                found = true;
                            }
                            else
                                cancelProcess = true;
                            break;
                        }
                        else
                            orderedCodes.Remove(code);
                    }
                    if (cancelProcess)
                        continue;
                }
                // These codes are joined with ", " for shape identification, which differs from
                // the "," separator used in the grouping key.
                string linkCodes = string.Join(", ", link.CorridorCodes);

                // A surface is built from a single link, so its profile comes from one LinkWrapper
                // rather than from a shape's full link set.
                CrossSectionProfile crossSection = new CrossSectionProfile(new LinkWrapper(link), tol);
                List<PointWrapper> codedPoints = crossSection.mPoints.Where(x => !string.IsNullOrEmpty(x.mCode)).ToList();
                // Group selection follows the same rules as for shapes: a case-insensitive key
                // match, then subassembly association, then coded-point matching.
                List<CollectionSectionedSurfaces> collectionsCodeMatch = mActiveSurfaceDefinitions.Where(x => string.Compare(x.mShapeKey, linkKey, true) == 0).ToList();
                CollectionSectionedSurfaces collections = null;
                if (collectionsCodeMatch.Count > 0)
                {
                    if (subassembly != null)
                    {
                        collections = collectionsCodeMatch.Where(x => x.mAssociatedSubassemblies.Contains(subassembly.Id)).FirstOrDefault();
                    }
                    if (collections == null && codedPoints.Count > 0)
                    {
                        foreach (var collection in collectionsCodeMatch)
                        {
                            foreach (SectionedSurfaceAggregate s in collection.mSectionedShapes)
                            {
                                if (s.MatchPoints(codedPoints))
                                {
                                    collections = collection;
                                    collections.mAssociatedSubassemblies.Add(subassemblyId);
                                    break;
                                }
                            }
                            if (collections != null)
                                break;
                        }
                    }
                }
                if (collections == null)
                {
                    collections = new CollectionSectionedSurfaces(linkKey, subassemblyId);
                    mActiveSurfaceDefinitions.Add(collections);
                }
                List<SectionedSurfaceAggregate> sectionedSurfaces = collections.mSectionedShapes;
                SectionedSurfaceAggregate surfaceDefinition = null;
                // An existing surface is reused when a coded point is found in one of its
                // feature-line dictionaries recorded under the same code, compared
                // case-sensitively; a later match replaces an earlier one.
                foreach (var codedPoint in codedPoints)
                {
                    Point3d point = codedPoint.mXYZ;

                    foreach (SectionedSurfaceAggregate s in sectionedSurfaces)
                    {
                        foreach (Civil3D_IFC.Common.PointDictionary dict in s.FeatureLinePoints.Where(x => string.Compare(x.Item1, codedPoint.mCode, false) == 0).Select(x => x.Item2))
                        {
                            if (dict.Find(point))
                            {
                                surfaceDefinition = s;
                                break;
                            }
                        }
                    }
                }
                // No surface matched, so a new one is created with its own feature-line
                // dictionaries, collected with the same first-match-per-code rule used for shapes.
                if (surfaceDefinition == null)
                {
                    List<Tuple<string, PointDictionary>> featureLinePoints = new List<Tuple<string, PointDictionary>>();
                    foreach (PointWrapper point in crossSection.mPoints.Where(x => !string.IsNullOrEmpty(x.mCode)))
                    {
                        Point3d p3d = point.mXYZ;
                        if (mBaselineWrapper.mFeatureLineDictionaries.TryGetValue(point.mCode, out List<Civil3D_IFC.Common.PointDictionary> list))
                        {
                            foreach (Civil3D_IFC.Common.PointDictionary fldict in list)
                            {
                                if (fldict.Find(p3d))
                                {
                                    featureLinePoints.Add(new Tuple<string, PointDictionary>(point.mCode, fldict));
                                    break;
                                }
                            }
                        }
                    }

                    string side = "No";
                    if (subassembly != null && subassembly.HasSide)
                        side = subassembly.Side.ToString();
                    var pts3D = link.CalculatedPoints.Select(x => x.XYZ);
                    CorridorShapeIdentification shapeId = new CorridorShapeIdentification(mCorridor.Name, mBaselineWrapper.mBaseline.Name,
                        mBaselineRegion.Name, linkCodes, side, pts3D);
                    surfaceDefinition = new SectionedSurfaceAggregate(link, linkCodes, subassembly, shapeId, featureLinePoints);
                    sectionedSurfaces.Add(surfaceDefinition);
                    mAllSurfaceDefinitions.Add(surfaceDefinition);
                }

                // As with solids, each station appends a placement and a profile together.
                surfaceDefinition.IsActive = true;
                surfaceDefinition.Placements.Add(stationPlacement);
                surfaceDefinition.CrossSectionProfiles.Add(crossSection);
            }
        }

        private SubassemblyWrapper DetermineSubassemblyHost(Subassembly subassembly, SubassemblyWrapper host, CorridorEntityPropertyDefinitions baselineRegionProperties,
            BaselineRegionUserProperties baselineRegionUserProperties, ExportFactory exportFactory, Dictionary<string, SubassemblyWrapper> subAssembliesIfc)
        {
            // Geometry without a subassembly goes directly under the region product.
            if (subassembly == null)
                return host;
            // Hosts are cached by the subassembly's handle string, so each subassembly gets one
            // product per region however many aggregates it owns.
            string id = Civil3DUtils.HandleToString(subassembly);
            if (subAssembliesIfc.TryGetValue(id, out SubassemblyWrapper wrapper))
                return wrapper;
            DatabaseIfc db = host.mProduct.Database;
            GeometryGym.Ifc.IfcProduct prod = host.mProduct;
            // The default export class follows the host type: a facility or facility part gives
            // IfcFacilityPartCommon, anything else gives IfcSpace, and a road or railway host (or
            // part) overrides this with IfcRoadPart or IfcRailwayPart.
            string exportAs = (prod is GeometryGym.Ifc.IfcFacility || prod is GeometryGym.Ifc.IfcFacilityPart) ? "IfcFacilityPartCommon" : "IfcSpace";
            if (prod is GeometryGym.Ifc.IfcRoad || prod is GeometryGym.Ifc.IfcRoadPart)
                exportAs = "IfcRoadPart";
            else if (prod is GeometryGym.Ifc.IfcRailway || prod is GeometryGym.Ifc.IfcRailwayPart)
                exportAs = "IfcRailwayPart";
            ObjectLogExport log = host.mLog.AddEntity(subassembly, exportAs);
            NominatedMappings exportMapping = exportFactory.MappingExport.GetSubassemblyMapping(subassembly);
            if (exportMapping != null)
            {
                // An excluded subassembly falls back to the region host and is not cached, so the
                // mapping is checked and a log entry added again on each call.
                if (exportMapping.ExcludedForExport())
                    return host;
                // The nominated mapping may replace the default class; if it yields an empty name,
                // the fallback below chooses one from the host type.
                exportAs = exportMapping.mNominatedMapping.IfcExportAs(exportAs);
            }
            if (string.IsNullOrEmpty(exportAs))
            {
                // default export
                if (prod is GeometryGym.Ifc.IfcFacility)
                    exportAs = "IfcFacilityPartCommon";
                else
                    exportAs = "IfcBuiltElement";
            }
            log.ExportAs = exportAs;
            ObjectProperties props = exportFactory.ExtractObjectProperties(subassembly, exportMapping, log);
            var shapeProd = exportFactory.ConstructProduct(log, prod, props);
            var fp = shapeProd as GeometryGym.Ifc.IfcFacilityPart;
            if (fp != null)
                fp.UsageType = GeometryGym.Ifc.IfcFacilityUsageEnum.LONGITUDINAL;
            if (string.IsNullOrEmpty(shapeProd.ObjectType))
                shapeProd.ObjectType = "SubAssembly";
            shapeProd.Name = subassembly.Name;
            // Subassembly property definitions are built from the region's definitions, then given
            // the subassembly's name, handle and side when it has one.
            CorridorEntityPropertyDefinitions subassemblyProperties = new CorridorEntityPropertyDefinitions(baselineRegionProperties);
            SubassemblyWrapper shapeHost = new SubassemblyWrapper(shapeProd, subassemblyProperties, log);

            subassemblyProperties.SetCorridorIdentityProperty("SubassemblyName", new GeometryGym.Ifc.IfcLabel(subassembly.Name));
            subassemblyProperties.SetCorridorIdentityProperty("SubassemblyHandle", Civil3DUtils.HandleToIfcValue(subassembly));
            if (subassembly.HasSide)
                subassemblyProperties.SetCorridorShapeInformationProperty("Side", new GeometryGym.Ifc.IfcLabel(subassembly.Side.ToString()));

            subassemblyProperties.UpdateProperties(props);
            SubassemblyUserProperties commonUserProperties;
            // Corridor-wide user properties for this subassembly name are appended first, then any
            // specific to this region, and UpdateIfcObject writes both sets.
            if (mCorridorAggregate.mAllCorridorUserProperties.mSubAssemblyProperties.TryGetValue(subassembly.Name, out commonUserProperties))
            {
                shapeHost.mCommonProperties = commonUserProperties;
                props.mProperties.AddRange(commonUserProperties.mProperties);
            }
            SubassemblyUserProperties subassemblyUserProperties;
            if (baselineRegionUserProperties != null && baselineRegionUserProperties.mSubassemblyProperties.TryGetValue(subassembly.Name, out subassemblyUserProperties))
            {
                shapeHost.mSpecificProperties = subassemblyUserProperties;
                props.mProperties.AddRange(subassemblyUserProperties.mProperties);
            }
            exportFactory.UpdateIfcObject(shapeProd, subassembly, props);
            // The host is cached only after it is fully built, so later aggregates of the same
            // subassembly reuse this product.
            subAssembliesIfc[id] = shapeHost;
            log.LogObject(shapeProd);

            return shapeHost;
        }
        /// <summary>
        /// Link keys list the link's codes, then each point's codes joined by | (or * when a point
        /// has none), then the side. For example, codes Top with points coded ETW and none, on a
        /// subassembly without a side, give "Top=ETW,*=none".
        /// </summary>
        private string computeLinkDictionaryKey(Subassembly subassembly, CalculatedLink calculatedLink)
        {
            string linkCodes = string.Join(",", calculatedLink.CorridorCodes);

            List<string> codedLinks = new List<string>();
            foreach (var calculatedPoint in calculatedLink.CalculatedPoints)
            {
                string pointCodes = "*";
                if (calculatedPoint.CorridorCodes.Count > 0)
                {
                    pointCodes = string.Join("|", calculatedPoint.CorridorCodes);
                }
                codedLinks.Add(pointCodes);
            }
            string pts = string.Join(",", codedLinks);
            return computeKey(subassembly, linkCodes + "=" + pts);
        }
        /// <summary>
        /// Shape keys list the shape codes, then each profile point's code ($ when empty), then the
        /// side. For example, codes Pave,Top with points ETW, uncoded and CL give
        /// "Pave,Top=ETW,$,CL=none" when there is no side.
        /// </summary>
        private string computeShapeDictionaryKey(Subassembly subassembly, CalculatedShape calculatedShape, CrossSectionProfile crossSection)
        {
            string codes = string.Join(",", calculatedShape.CorridorCodes);
            string pts = string.Join(",", crossSection.mPoints.Select(x => string.IsNullOrEmpty(x.mCode) ? "$" : x.mCode));
            return computeKey(subassembly, codes + "=" + pts);
        }
        /// <summary>
        /// Appending the side keeps mirrored instances of the same shape or link in separate
        /// groups; subassemblies that are null or have no side share the suffix "none".
        /// </summary>
        private string computeKey(Subassembly subassembly, string codes)
        {
            string side = "none";
            if (subassembly != null && subassembly.HasSide)
                side = subassembly.Side.ToString();
            return codes + "=" + side;
        }
    }
}
