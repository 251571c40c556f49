/*
 * Exports corridors to IFC as a tree: a product per corridor under a host found from its folder, a
 * product per baseline beneath it, feature-line annotation products grouped by code name, and
 * finally each baseline region through Export_BaselineRegion. One CorridorAggregate is built per
 * ExportCorridors call and shared by every corridor, baseline, feature line and region exported in
 * that call. Property definitions flow downward: each baseline's CorridorEntityPropertyDefinitions
 * is built from its corridor's and is then handed to that baseline's regions. User properties are
 * looked up by corridor name, then baseline name, then region name. Logging mirrors the same tree,
 * with corridor entries, baseline child entries and feature-line collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using GeometryGym.Ifc;
using Civil3D_IFC.Common.Log;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class Export_Corridors
    {
        /// <summary>
        /// Returns false when the list is empty, corridor export is switched off, or
        /// AbortIfOutOfDate meets an out-of-date corridor; in that last case corridors already
        /// handled stay exported and the rest are skipped. An exception from one corridor is
        /// recorded as an error event and the loop goes on, so true can be returned even when some
        /// corridors failed.
        /// </summary>
        internal bool ExportCorridors(IfcSpatialStructureElement host, List<Corridor> corridors, ExportFactory exportFactory,
            CollectionEntities log)
        {
            IfcInfraExportConfiguration export = exportFactory.Configuration.Export;
            if (corridors.Count == 0 || !export.ExportCorridors) return false;
            var trans = exportFactory.Transaction;
            // Built once here and passed to every corridor, so any state it gathers is shared
            // across the whole call.
            var corridorAggregate = new CorridorAggregate(exportFactory.CivilDocument, exportFactory, host.Database, trans);
            foreach (var corridor in corridors)
            {
                try
                {
                    // This check runs before each corridor is exported, so the return leaves
                    // earlier corridors in place and stops at the first out-of-date one.
                    if (exportFactory.Configuration.Export.AbortIfOutOfDate && corridor.IsOutOfDate)
                    {
                        Civil3DEvent.AddErrorEvent("Corridor " + corridor.Name, "Out of Date Corridor, export aborted");
                        return false;
                    }
                    ExportCorridor(corridor, host, exportFactory, corridorAggregate, log);
                }
                catch (Exception e)
                {
                    // The error is keyed by the corridor name rather than an IFC object, because
                    // the product may never have been created.
                    Civil3DEvent.AddErrorEvent("Corridor " + corridor.Name, e.Message);
                }
            }
            return true;
        }


        /// <summary>
        /// Builds one corridor product, attaches identity, model-information and user properties,
        /// then hands off to ExportBaselines with the corridor's coordinate system and property
        /// definitions.
        /// </summary>
        private void ExportCorridor(Corridor corridor, IfcSpatialStructureElement nominatedHost, ExportFactory exportFactory,
            CorridorAggregate corridorAggregate, CollectionEntities log)
        {
            // The host is resolved from the corridor's folder id, with the caller's host passed in
            // alongside it.
            var host = exportFactory.HostByFolderId(corridor.FolderId, nominatedHost, log);
            var intendedIfcType = "IfcRoad";                                      //default IfcRoad
            try
            {
                // Any baseline on a rail alignment switches the type to IfcRailway, and nothing
                // switches it back, so baseline order does not matter; any exception leaves the
                // value reached so far.
                foreach (Baseline baseLine in corridor.Baselines)
                {
                    var alignment = exportFactory.Transaction.GetObject(baseLine.AlignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment != null && alignment.AlignmentType == AlignmentType.Rail)   //IfcRailWay
                    {
                        intendedIfcType = "IfcRailway";
                    }
                }
            }
            catch {; }
            // The log entry is created with the guessed type before the mapping is read, so an
            // excluded corridor still appears in the log but gets no IFC product.
            ObjectLogExport corridorLog = log.AddEntity(corridor, intendedIfcType);
            var nominatedMappings = exportFactory.MappingExport.GetCorridorMapping(corridor, corridorLog);
            if (nominatedMappings != null && nominatedMappings.ExcludedForExport())
                return;
            var corridorProps = exportFactory.ExtractObjectProperties(corridor, nominatedMappings, corridorLog, true);
            var corridorIfc = exportFactory.ConstructProduct(corridorLog, host, corridorProps);
            // With AbortIfOutOfDate off, out-of-date corridors are still exported; the error event
            // is attached to the created IFC object.
            if (corridor.IsOutOfDate)
                Civil3DEvent.AddErrorEvent(corridorIfc, "Corridor is out of date");
            // The TRAFFIC usage is set only when the constructed product is a facility part, such
            // as a road or railway part.
            if(corridorIfc is IfcFacilityPart traffic)
                traffic.UsageType = IfcFacilityUsageEnum.TRAFFIC;

            var cep = new CorridorEntityPropertyDefinitions();
            cep.SetCorridorModelInformationProperty("CorridorName", new IfcLabel(corridor.Name));
            cep.SetCorridorModelInformationProperty("CorridorDesc", new IfcLabel(corridor.Description));
            cep.SetCorridorIdentityProperty("CorridorHandle", Civil3DUtils.HandleToIfcValue(corridor));

            // User properties are keyed by corridor name; when none match, corridorUserProperties
            // is left null, which ExportBaselines checks before using it.
            if (corridorAggregate.mAllCorridorUserProperties.mCorridorUserProperties.TryGetValue(corridor.Name, out CorridorUserProperties corridorUserProperties))
                corridorProps.mProperties.AddRange(corridorUserProperties.mProperties);

            // Runs after the user properties are appended, so the definitions are applied to the
            // full property set before the IFC object is updated.
            cep.UpdateProperties(corridorProps);

            exportFactory.UpdateIfcObject(corridorIfc, corridor, corridorProps);
            // "Corridor" is a fallback only; an ObjectType already set by UpdateIfcObject is kept.
            if (string.IsNullOrEmpty(corridorIfc.ObjectType))
            {
                corridorIfc.ObjectType = "Corridor";
            }


            // The corridor's coordinate system becomes the host coordinate system for every
            // baseline, feature line and region below it.
            ExportBaselines(corridor, corridorIfc, exportFactory, corridorAggregate, corridorLog,
                                       corridorProps.mCoordinateSystem3d, cep, corridorUserProperties);
        }


        /// <summary>
        /// Per baseline: creates its product and properties, gathers feature-line points into the
        /// baseline wrapper, optionally exports feature lines as grouped annotations, then exports
        /// its regions; the corridor is logged only after all of this.
        /// </summary>
        private void ExportBaselines(Corridor corridor, IfcProduct corridorIfc, ExportFactory exportFactory,
            CorridorAggregate corridorAggregate, ObjectLogExport corridorLog, CoordinateSystem3d hostCoordinateSystem,
                                                CorridorEntityPropertyDefinitions corridorProperties, CorridorUserProperties corridorUserProperties)
        {
            // A corridor with no baselines is logged at once; otherwise it is logged at the end,
            // after all children.
            if (corridor.Baselines.Count == 0)
            {
                corridorLog.LogObject(corridorIfc);
                return;
            }

            var database = corridorIfc.Database;
            var zDir = database.Factory.ZAxis;

            // The child type follows the corridor product: spatial elements get IfcSpace, others
            // IfcBuiltElement, and road or railway types override both; for example an IfcRailway
            // corridor yields "IfcRailWayPart.TRACK".
            var intendedIfcType = corridorIfc is IfcSpatialStructureElement ? "IfcSpace" : "IfcBuiltElement";
            if (corridorIfc is IfcRoad || corridorIfc is IfcRoadPart)
                intendedIfcType = "IfcRoadPart.ROADSEGMENT";
            else if (corridorIfc is IfcRailway || corridorIfc is IfcRailwayPart)
                intendedIfcType = "IfcRailWayPart.TRACK";

            // One feature-line exporter serves every baseline of this corridor.
            var exportFeatureLines = new Export_FeatureLines();

            foreach (Baseline baseline in corridor.Baselines)
            {
                // Excluded baselines get a log entry but no product, and their feature lines and
                // regions are skipped with them.
                var log = corridorLog.AddEntity(baseline, intendedIfcType);
                var nominatedMappings = exportFactory.MappingExport.GetBaselineMapping(baseline, log);
                if (nominatedMappings != null && nominatedMappings.ExcludedForExport())
                    continue;

                // Built from the corridor's definitions and then extended with baseline entries;
                // this same object is later passed to every region of the baseline.
                var baselineProperties = new CorridorEntityPropertyDefinitions(corridorProperties);
                BaselineWrapper baselineWrapper = new BaselineWrapper(baseline, baselineProperties, exportFactory);
                var props = new ObjectProperties(exportFactory, nominatedMappings, log, hostCoordinateSystem);

                // SetIfcObject must follow ConstructProduct, since the wrapper needs the created
                // product.
                var baselineIfc = exportFactory.ConstructProduct(log, corridorIfc, props); baselineWrapper.SetIfcObject(baselineIfc, exportFactory);
                baselineIfc.Name = baseline.Name;
                if (baselineIfc is IfcFacilityPart baseTraffic)
                    baseTraffic.UsageType = IfcFacilityUsageEnum.TRAFFIC;

                // The product's GUID is replaced by the baseline's own GUID, the same value later
                // stored as the BaselineGuid property.
                baselineIfc.Guid = baseline.baselineGUID;
                var alg = baselineWrapper.mAlignment;

                baselineProperties.SetCorridorModelInformationProperty("BaselineName", new IfcLabel(baseline.Name));

                // With an alignment, stations are formatted with its station equations; without
                // one, the raw numbers are written with ToString, so 1234.5 becomes "1234.5".
                if (alg != null)
                {
                    var stationLabel = new IfcLabel(alg.GetStationStringWithEquations(baseline.StartStation));
                    baselineProperties.SetCorridorIdentityProperty("StartStation", stationLabel);
                    stationLabel = new IfcLabel(alg.GetStationStringWithEquations(baseline.EndStation));
                    baselineProperties.SetCorridorIdentityProperty("EndStation", stationLabel);
                    baselineProperties.SetCorridorModelInformationProperty("HorizontalBaseline", new IfcLabel(alg.Name));
                    baselineProperties.SetCorridorIdentityProperty("HorizontalBaselineHandle", Civil3DUtils.HandleToIfcValue(alg));
                    // The GlobalId is recorded only when the alignment wrapper already holds an
                    // exported horizontal IFC alignment.
                    if (baselineWrapper.mAlignmentWrapper != null && baselineWrapper.mAlignmentWrapper.mAlignmentHorizontalIfc != null)
                        baselineProperties.SetCorridorIdentityProperty("HorizontalBaselineIfcGlobalId", new
                            IfcIdentifier(baselineWrapper.mAlignmentWrapper.mAlignmentHorizontalIfc.GlobalId));
                    if (baselineWrapper.mBaselineProfile != null)
                    {
                        var profileObj = baselineWrapper.mBaselineProfile.Profile;
                        if (profileObj != null)
                        {
                            baselineProperties.SetCorridorModelInformationProperty("VerticalBaseline", new IfcLabel(profileObj.Name));
                            baselineProperties.SetCorridorIdentityProperty("VerticalBaselineHandle", Civil3DUtils.HandleToIfcValue(profileObj));

                            // Likewise, the vertical GlobalId is written only when an IFC vertical
                            // alignment exists for the profile.
                            if (baselineWrapper.mBaselineProfile.AlignmentVertical != null)
                                baselineProperties.SetCorridorIdentityProperty("VerticalBaselineIfcGlobalId", new
                                    IfcIdentifier(baselineWrapper.mBaselineProfile.AlignmentVertical.GlobalId));
                        }
                    }
                }
                else
                {
                    baselineProperties.SetCorridorIdentityProperty("StartStation", new IfcLabel(baseline.StartStation.ToString()));
                    baselineProperties.SetCorridorIdentityProperty("EndStation", new IfcLabel(baseline.EndStation.ToString()));
                    // With no alignment, a feature line in the wrapper, if present, supplies the
                    // horizontal baseline name and handle.
                    if (baselineWrapper.mFeatureLine is not null)
                    {
                        baselineProperties.SetCorridorModelInformationProperty("HorizontalBaseline", new IfcLabel(baselineWrapper.mFeatureLine.Name));
                        baselineProperties.SetCorridorIdentityProperty("HorizontalBaselineHandle", Civil3DUtils.HandleToIfcValue(baselineWrapper.mFeatureLine));
                    }
                }

                baselineProperties.SetCorridorIdentityProperty("BaselineGuid", Civil3DUtils.GuidToIdentifier(baseline.baselineGUID));

                // Definitions are applied before baseline user properties are appended, the
                // reverse of the corridor's order, so user properties matching no definition are
                // simply added to the list.
                baselineProperties.UpdateProperties(props);
                BaselineUserProperties baselineUserProperties = null;
                // Baseline user properties are found by baseline name within the corridor's entry;
                // the result is kept on the wrapper and reused below for region lookups.
                if (corridorUserProperties != null && corridorUserProperties.mBaselineProperties.TryGetValue(baseline.Name, out baselineUserProperties))
                {
                    baselineWrapper.mBaselineUserProperties = baselineUserProperties;
                    props.mProperties.AddRange(baselineUserProperties.mProperties);
                }
                // Unlike the corridor call, no source entity is passed, so only the prepared
                // properties are applied.
                exportFactory.UpdateIfcObject(baselineIfc, null, props);
                if (string.IsNullOrEmpty(baselineIfc.ObjectType))
                {
                    baselineIfc.ObjectType = "Baseline";
                }
                // The baseline is logged before its feature lines and regions are exported.
                log.LogObject(baselineIfc);

                // The main map comes first, followed by every offset map; all of them feed the
                // same code-name dictionary.
                var featureLinesCol = new List<FeatureLineCollectionMap>() { baseline.MainBaselineFeatureLines.FeatureLineCollectionMap };
                featureLinesCol.AddRange(baseline.OffsetBaselineFeatureLinesCol.Select(x => x.FeatureLineCollectionMap));
                var flsDict = baselineWrapper.mFeatureLineDictionaries;
                foreach (var flsCol in featureLinesCol)
                {
                    foreach (var fls in flsCol)
                    {
                        // Each feature line with at least one point adds one PointDictionary under
                        // its code name; one with no points still creates an empty list if the
                        // code is new. For example, two "ETW" lines of 10 and 8 points give "ETW"
                        // two entries.
                        foreach (CorridorFeatureLine corridorFeatureLine in fls)
                        {
                            List<PointDictionary> pointsDic = new List<PointDictionary>();
                            var vertices = corridorFeatureLine.FeatureLinePoints.Select(x => x.XYZ).ToList();

                            if (vertices.Count > 0)
                            {
                                pointsDic.Add(new(vertices));
                            }
                            if (flsDict.TryGetValue(corridorFeatureLine.CodeName, out List<PointDictionary> pdL))
                            {
                                pdL.AddRange(pointsDic);
                            }
                            else
                            {
                                flsDict[corridorFeatureLine.CodeName] = pointsDic;
                            }

                        }
                    }
                }
                // The dictionary is filled whatever the setting, so regions can use it; only the
                // annotation export depends on ExportCorridorFeatureLines.
                if (exportFactory.Configuration.Export.ExportCorridorFeatureLines && flsDict.Count > 0)
                {
                    // For corridor "C1" and baseline "BL1" the prefix is "C1:BL1:".
                    string flsExportPrefix = (corridor.Name) + ":" + baseline.Name + ":";

                    IfcLocalPlacement lp = new IfcLocalPlacement(baselineIfc.ObjectPlacement, database.Factory.XYPlanePlacement);
                    // Shared by the main and offset maps, so their feature line names stay unique.
                    var featureLineNameActive = new HashSet<string>();

                    if (baseline.MainBaselineFeatureLines.FeatureLineCollectionMap.Count > 0)
                    {
                        var colEntity = new CollectionEntities("MainBaselineFeatureLines");
                        log.Collections.Add(colEntity);
                        var ifcGroupList = ExportCorridorFeaturelines(baselineIfc, flsExportPrefix, hostCoordinateSystem,
                            baseline.MainBaselineFeatureLines.FeatureLineCollectionMap, exportFeatureLines,
                            exportFactory, baselineWrapper, colEntity, corridor, corridorAggregate, featureLineNameActive);
                        // The per-code groups are wrapped in one main group, which is referenced
                        // from the baseline only when the baseline is a spatial element.
                        if (ifcGroupList != null && ifcGroupList.Count > 0)
                        {
                            var ifcGroup = new IfcGroup(database, flsExportPrefix + "MainBaselineFeatureLines");
                            if (baselineIfc is IfcSpatialElement ise)
                                _ = new IfcRelReferencedInSpatialStructure(ifcGroup, ise);


                            ifcGroup.AddRelated(ifcGroupList);
                        }
                    }
                    if (baseline.OffsetBaselineFeatureLinesCol.Count > 0)
                    {
                        var colEntity = new CollectionEntities("OffsetBaselineFeatureLines");
                        log.Collections.Add(colEntity);
                        var offsetIfcGroup = new List<IfcGroup>();
                        // Offset maps with no entries are skipped, so they create no groups.
                        foreach (var offsetFls in baseline.OffsetBaselineFeatureLinesCol.Where(x => x.FeatureLineCollectionMap.Count > 0))
                        {
                            string offsetBaselineName = "";
                            try
                            {
                                // The offset name may be unavailable; any exception leaves it
                                // empty, and the group is then named with the prefix alone.
                                offsetBaselineName = offsetFls.HardcodedOffsetBaselineName;
                            }
                            catch { }

                            var ifcGroupList = ExportCorridorFeaturelines(baselineIfc, flsExportPrefix, hostCoordinateSystem,
                                offsetFls.FeatureLineCollectionMap, exportFeatureLines,
                                exportFactory, baselineWrapper, colEntity, corridor, corridorAggregate, featureLineNameActive);
                            if (ifcGroupList.Count > 0)
                            {
                                // Because the prefix already ends in a colon, an offset named
                                // "OB1" yields a group named "C1:BL1::OB1".
                                var flsPrefix = flsExportPrefix + (string.IsNullOrEmpty(offsetBaselineName) ? "" : (":" + offsetBaselineName));
                                var ifcGroup = new IfcGroup(database, flsPrefix);
                                ifcGroup.AddRelated(ifcGroupList);
                                offsetIfcGroup.Add(ifcGroup);
                            }
                        }
                        if (offsetIfcGroup.Count > 0)
                        {
                            // Groups nest three deep: this collection group holds one group per
                            // offset baseline, and each of those holds one group per feature-line
                            // code.
                            var ifcGroup = new IfcGroup(database, flsExportPrefix + "OffsetBaselineFeatureLines");
                            if (baselineIfc is IfcSpatialElement ise)
                                _ = new IfcRelReferencedInSpatialStructure(ifcGroup, ise);


                            ifcGroup.AddRelated(offsetIfcGroup);
                        }
                    }
                }
                // Regions are exported for every baseline that is not excluded, whatever the
                // feature-line setting; region user properties are matched by name and stay null
                // when absent.
                foreach (var baselineRegion in baseline.BaselineRegions)
                {
                    BaselineRegionUserProperties baselineRegionUserProperties = null;
                    if (baselineUserProperties != null)
                        baselineUserProperties.mBaselineRegionProperties.TryGetValue(baselineRegion.Name, out baselineRegionUserProperties);
                    var exportBaselineRegion = new Export_BaselineRegion(baselineRegion, corridorAggregate, baselineWrapper, corridor);
                    exportBaselineRegion.ExportBaselineRegion(log.ExportAs, baselineIfc,
                                                              log, exportFactory, baselineProperties,
                                                              hostCoordinateSystem, baselineRegionUserProperties);
                }

            }
            // Logged last so the corridor entry is written after all its children.
            corridorLog.LogObject(corridorIfc);

        }

        /// <summary>
        /// Splits each corridor feature line into pieces at break points, gives each piece a unique
        /// name and an annotation product, and groups the products by code. Only codes that
        /// produced at least one product get a group, so an empty list is returned rather than
        /// null.
        /// </summary>
        private List<IfcGroup> ExportCorridorFeaturelines(IfcProduct baselineIfc,
                string namePrefix, CoordinateSystem3d hostCoordinates,
                FeatureLineCollectionMap featureLineCollectionMap, Export_FeatureLines featureLineExporter,
                ExportFactory exportFactory, BaselineWrapper baseline, CollectionEntities collection,
                Corridor corridor, CorridorAggregate corridorAggregate, HashSet<string> featureLineNameActive)
        {
            var database = baselineIfc.Database;
            List<IfcGroup> ifcGroupList = new List<IfcGroup>();
            foreach (FeatureLineCollection flC in featureLineCollectionMap)
            {
                var ifcFeatureLinePhysicalList = new List<IfcProduct>();

                foreach (CorridorFeatureLine corridorFeatureLine in flC)
                {
                    var log = collection.AddFeatureLine(corridorFeatureLine);
                    // No mapping is passed, and one property set serves every piece of this
                    // feature line.
                    var props = new ObjectProperties(exportFactory, null, log, hostCoordinates);
                    List<FeatureLineWrapper> lFeatureLineWrapper = new List<FeatureLineWrapper>();
                    var lFLP = new List<FeatureLinePoint>();

                    foreach (var featureLinePoint in corridorFeatureLine.FeatureLinePoints)
                    {
                        lFLP.Add(featureLinePoint);
                        // A break point closes the current piece and belongs to it; the next piece
                        // starts after it. With points P0 to P5 and a break at P2, the points fall
                        // into P0 to P2 and P3 to P5.
                        if (featureLinePoint.IsBreak)
                        {
                            // A piece needs at least two points, so a break on the first point, or
                            // right after another break, produces no piece.
                            if (lFLP.Count > 1)
                            {
                                var corridorFLW = new FeatureLineWrapper(corridorFeatureLine, lFLP,
                                                                         baseline, corridor, corridorAggregate,
                                                                         database, props);
                                lFeatureLineWrapper.Add(corridorFLW);
                            }
                            lFLP.Clear();
                        }
                    }

                    // Points left after the last break form a final piece under the same two-point
                    // rule.
                    if (lFLP.Count > 1)
                    {
                        var corridorFLW = new FeatureLineWrapper(corridorFeatureLine, lFLP,
                                                                 baseline, corridor, corridorAggregate,
                                                                 database, props);
                        lFeatureLineWrapper.Add(corridorFLW);
                    }

                    foreach (var fls in lFeatureLineWrapper)
                    {
                        var name = namePrefix + corridorFeatureLine.CodeName;
                        var counter = 0;
                        // Feature line names must be unique within one baseline: the first copy
                        // keeps the plain name and later copies get "(1)", "(2)" and so on. For
                        // example, two pieces of code "ETW" under prefix "C1:BL1:" become
                        // "C1:BL1:ETW" and "C1:BL1:ETW(1)", whether in the main or an offset map.
                        while (featureLineNameActive.Add(name) == false)
                        {
                            counter++;
                            name = namePrefix + corridorFeatureLine.CodeName + "(" + counter.ToString() + ")";
                        }

                        fls.mName = name;
                        // A null product is skipped, but its name stays reserved in the set, so
                        // later copies keep counting upward.
                        IfcProduct ifcProduct = featureLineExporter.createFeatureLineAnnotation(baselineIfc, fls, exportFactory, log);
                        if (ifcProduct != null)
                        {
                            // The GlobalId is set from a hash of the unique name rather than left
                            // as created.
                            exportFactory.UpdateObjectIfcGlobalIdDeterministic(ifcProduct, ParserIfc.HashGlobalID(name), log);
                            ifcFeatureLinePhysicalList.Add(ifcProduct);
                            log.LogObject(ifcProduct);
                        }
                    }
                }
                if (ifcFeatureLinePhysicalList.Count > 0)
                {
                    // Named by prefix and code, for example "C1:BL1:ETW"; the relation built next
                    // is kept by the IFC model, so its result is not stored.
                    var ifcGroup = new IfcGroup(database, namePrefix + flC.FeatureLineCodeInfo.CodeName);
                    ifcGroup.Description = "StringLineCollection";
                    new IfcRelAssignsToGroup(ifcFeatureLinePhysicalList, ifcGroup);
                    ifcGroupList.Add(ifcGroup);
                }
            }
            return ifcGroupList;
        }
    }
}
