using GeometryGym.Ifc;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3D_IFC.Common.Log;
using System.Diagnostics.SymbolStore;
using Civil3D_IFC.Civil3D;
using System.Windows.Documents;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Keeps no state besides the injected factory, so every step reads configuration, mapping
    /// rules, the open transaction, the project base point and the shared logging and property
    /// helpers through mExportFactory.
    /// </summary>
    internal class Export_IfcAlignments
    {
        private ExportFactory mExportFactory;

        /// <summary>
        /// Export_IfcAlignment class is used to export alignments to ifc model.
        /// </summary>
        /// <param name="exportFactory"> The underlying ExportFactory is injected via the constructor.</param>
        internal Export_IfcAlignments(
          ExportFactory exportFactory)
        {
            this.mExportFactory = exportFactory;
        }

        /// <summary>
        /// The facility serves only to reach the IfcProject. The candidate host is passed to each
        /// ExportAlignment call as the nominated host, and ExportAlignment may still redirect it by
        /// the alignment's folder.
        /// </summary>
        internal void ExportAlignments(
    IfcSpatialStructureElement facility,
    IfcSpatialStructureElement candiateSpatialHost,
    List<AlignmentWrapper> alignments,
    Civil3D_IFC.Common.Log.CollectionEntities log)
        {
            // The facility is dereferenced before the empty-list check, so it must be non-null
            // even when there is nothing to export.
            IfcProject project = facility.Database.Project;
            // An empty list returns before the configuration check, so no exclusion is recorded in
            // the log in that case.
            if (alignments.Count == 0)
            {
                return;
            }
            // When alignment export is switched off, the whole collection log is marked as
            // excluded once and no alignment is visited.
            if (!mExportFactory.Configuration.Export.ExportAlignments)
            {
                log.SetExcludedByConfig();

                return;
            }

            // Null wrappers are skipped quietly and get no log entry.
            foreach (AlignmentWrapper alignmentWrapper in alignments)
            {
                if (alignmentWrapper != null)
                {
                    ExportAlignment(project, candiateSpatialHost, alignmentWrapper, log);
                }              
            }
        }


        /// <summary>
        /// Exports a single Acitve Object of type Alignment to Ifc.
        /// </summary>
        /// <param name="project">Reference to the Ifc project object.</param>
        /// <param name="nominatedHost">The nominated as host object for the created ifc object.</param>
        /// <param name="alignmentWrapper">The alignmentWrapper of the actitve object to be exported</param>
        /// <param name="hostLog">The log object associated with the ifc entity hosting the created ifc entity</param>
        internal void ExportAlignment(
          IfcProject project,
          IfcSpatialStructureElement nominatedHost,
          AlignmentWrapper alignmentWrapper,
          Civil3D_IFC.Common.Log.CollectionEntities hostLog)
        {
            // An alignment already exported, on demand for linear positioning, is not exported again.
            if (alignmentWrapper.mAlignmentProductIfc != null)
                return;
            var alignment = alignmentWrapper.mAlignment;

            // The log entry is created before the mapping check, so an alignment that a mapping
            // excludes still shows up in the export log.
            ObjectLogExport alignmentLog = hostLog.AddEntity(alignment, "IfcAlignment");

            try
            {
                // get specific mapping
                NominatedMappings alignmentMapping = mExportFactory.MappingExport.GetAlignmentMapping(alignment, alignmentLog);
                // A null mapping means no specific rule applies and export goes ahead. Only an
                // explicit exclusion stops here, and it does so without writing any exclusion text
                // to the log.
                if (alignmentMapping != null && alignmentMapping.ExcludedForExport())
                {

                    return;
                }

                Autodesk.AutoCAD.DatabaseServices.Transaction transaction = mExportFactory.Transaction;
                var dbIfc = project.Database;
                // The alignment's folder can redirect the host away from the nominated one. The
                // `as` cast yields null when the resolved host is not a spatial element.
                IfcSpatialElement iNominatedHost = this.mExportFactory.HostByFolderId(alignment.FolderId, nominatedHost, hostLog) as IfcSpatialElement;

                var tolerance = dbIfc.Tolerance;
                // Releases older than IFC4 have no IfcAlignment entity, so the type names below
                // switch to annotation-based forms for them.
                bool ifc2x3 = project.Database.Release < ReleaseVersion.IFC4;

                // Gives one flat list of horizontal sub-entities in alignment order. It feeds both
                // the spiral support check and the horizontal geometry.
                var horizontalEntities = SortedHorizontalEntities(alignment);

                // createHorizontal reads this flag: when any spiral is unsupported, the horizontal
                // is exported as a sampled polyline instead of semantic segments.
                alignmentWrapper.mSupportedSemanticAlignment = IsSupportedSemanticAlignment(horizontalEntities);
                             
                string ifcHorizontalType = "IfcAlignmentHorizontal";
                string verticalType = "IfcAlignmentVertical";

                // Only an export type that asks for IfcAlignment is rewritten. Any other ExportAs
                // chosen by mapping is kept as it is for IFC2x3.
                if (ifc2x3)
                {
                    if (alignmentLog.ExportAs.ToLower().StartsWith("ifcalignment"))
                    {
                        alignmentLog.ExportAs = "IfcAnnotation.IfcAlignment";
                    }
                    ifcHorizontalType = "IfcAnnotation.IfcAlignmentHorizontal";
                    verticalType = "IfcAnnotation.IfcAlignmentVertical";
                }

                // With no sub-entities, or a length below the database tolerance (for example
                // 0.00005 against 0.0001), the export is limited. Depending on configuration,
                // either a bare alignment product is created with no horizontal, profiles or cant,
                // or the exclusion is logged. Both paths return.
                if (horizontalEntities.Count == 0 || alignment.Length < tolerance)
                {
                    if (mExportFactory.Configuration.Export.ExportAlignmentWithNoHorizontalGeometry)
                    {                        
                        alignmentLog.WarningMessage = "No horizontal geometry, primitive alignment exported";
                        CreateAlignment(iNominatedHost, alignmentWrapper, alignmentMapping, true, alignmentLog);
  
                    }
                    else
                    {
                        alignmentLog.ExcludedBy = "Excluded by configuration option as no horizontal geometry";
                    }
                    return;
                }

                Point3d alignmentStart = alignment.StartPoint;
                List<Autodesk.Civil.DatabaseServices.Profile> profilesFixed = new List<Autodesk.Civil.DatabaseServices.Profile>();
                List<Autodesk.Civil.DatabaseServices.Profile> profilesExistingGround = new List<Autodesk.Civil.DatabaseServices.Profile>();

                
                // Orders the profiles as follows. Each FG is inserted at the front, so FG profiles
                // end up in reverse order. Other types are appended, and EG profiles go after
                // everything. For example, [Layout, FG1, EG1, FG2] becomes [FG2, FG1, Layout,
                // EG1]. The first entry is the one placed on the parent alignment when nesting is
                // off.
                foreach (Autodesk.Civil.DatabaseServices.Profile profile in alignmentWrapper.mActiveProfiles.Values)
                {
                    // The profile is logged under the vertical type before the mapping check, so
                    // excluded profiles still appear in the log but are not collected.
                    ObjectLogExport profileLog = alignmentLog.AddEntity(profile, verticalType);
                    
                    NominatedMappings profileMapping = this.mExportFactory.MappingExport.GetProfileMapping(profile, profileLog);
                    if (profileMapping != null && profileMapping.ExcludedForExport())
                    {
                        continue;
                    }

                    if (profile.ProfileType == ProfileType.FG)
                    {
                        profilesFixed.Insert(0, profile);
                    }
                    else if (profile.ProfileType == ProfileType.EG)
                    {
                        profilesExistingGround.Add(profile);
                    }
                    else
                    {
                        profilesFixed.Add(profile);
                    }
                }

                // The EG profiles are appended last, so design profiles always take the earlier
                // slots.
                profilesFixed.AddRange(profilesExistingGround);

                // The alignment is created only after profile filtering. The GlobalId is saved
                // because saveGlobalId is true.
                IfcProduct alignmentIfc = CreateAlignment(iNominatedHost, alignmentWrapper, alignmentMapping, true, alignmentLog);

                ObjectLogExport alignmentHorizontalLog = alignmentLog.AddEntity(alignment, ifcHorizontalType);

                // createHorizontal stores the semantic horizontal curve on the wrapper when it can
                // build one. AdoptProfile and SetChildAlignment below depend on that stored curve.
                IfcProduct alignmentHorizontalIfc = createHorizontal(alignmentIfc, alignmentWrapper, horizontalEntities, this.mExportFactory,  alignmentHorizontalLog);

                alignmentWrapper.ExportStationing(alignmentIfc, mExportFactory, alignmentLog);

            
                // The same flag controls two things: whether sample lines are exported, and
                // whether the horizontal keeps its representation. When it is false, FootPrint
                // representations are also stripped from each alignment later. Sample lines use
                // the nominated host, not the host resolved from the folder.
                if (alignmentWrapper.mGenerateHorizontalRepresentation)
                {
                    ExportSampleLines(alignmentWrapper, nominatedHost, alignmentLog);
                }
                else
                {
                    alignmentHorizontalIfc.Representation = null;
                }                

                // The cast fails when CreateAlignment built a generic product, for example the
                // IFC2x3 annotation form. That case takes the else branch, which has no child
                // alignments and no cant.
                IfcAlignment parentAlignmentIfc = alignmentIfc as IfcAlignment;

                if (parentAlignmentIfc != null)
                {
                    bool useNestedAlignments = this.mExportFactory.Configuration.Export.ExportNestedAlignmentWhenMultipleProfiles;
                    List<IfcAlignment> alignmentFixedList = new List<IfcAlignment>();
                    List<IfcProduct> nestedAlignments = new List<IfcProduct>();
                    foreach (Autodesk.Civil.DatabaseServices.Profile profile in profilesFixed)
                    {
                        IfcAlignment alignmentCurrentIfc = null;
                        ObjectLogExport alignmentCurrentLog = null;
                        // The parent alignment is reused for a single profile, or for the first
                        // profile when nesting is off. With three profiles and nesting off, the
                        // first goes on the parent and the other two get separate top-level
                        // alignments. With nesting on, all three become children and the parent
                        // carries no vertical.
                        if (profilesFixed.Count == 1 || (!useNestedAlignments && alignmentFixedList.Count == 0))
                        {
                            alignmentCurrentIfc = parentAlignmentIfc;
                            alignmentCurrentLog = alignmentLog;
                        }
                        else 
                        {
                            // ConstructAlignment places the new alignment in the spatial structure
                            // or the project. For nesting, it is then detached from that
                            // containment or decomposition, so that the aggregation created after
                            // the loop is its only parent.
                            alignmentCurrentIfc = ConstructAlignment(project, iNominatedHost);
        
                            if (useNestedAlignments)
                            {
                                if (alignmentCurrentIfc.ContainedInStructure != null)
                                {
                                    alignmentCurrentIfc.ContainedInStructure.RelatedElements.Remove(alignmentCurrentIfc);
                                }
                                else if (alignmentCurrentIfc.Decomposes != null)
                                {
                                    alignmentCurrentIfc.Decomposes.RelatedObjects.Remove(alignmentCurrentIfc);
                                }
                                nestedAlignments.Add(alignmentCurrentIfc);
                            }

                            alignmentCurrentLog = alignmentLog.AddEntity("Alignment", "IfcAlignment");
                            // Copies the parent's names and predefined type. In non-nested mode it
                            // also duplicates the parent's horizontal segments, because a separate
                            // alignment needs its own horizontal.
                            SetChildAlignment(parentAlignmentIfc, alignmentCurrentIfc, alignmentHorizontalIfc as IfcAlignmentHorizontal, alignmentWrapper.mAlignmentHorizontalCurve, useNestedAlignments, alignmentCurrentLog);
                        }
                        
                        IfcGradientCurve gradientCurve = null;
                        IfcAlignmentVertical alignmentVertical;
                        
                        // The vertical offset is the negated Z of the project base point, so
                        // elevations are written relative to that base point.
                        alignmentVertical = AdoptProfile(alignmentCurrentIfc, alignmentWrapper, profile, this.mExportFactory, -mExportFactory.ProjectBasePoint.Z, out gradientCurve, alignmentCurrentLog) as IfcAlignmentVertical;
                        if (alignmentVertical != null)
                        {
                            // The name becomes the alignment name plus the vertical's name, for
                            // example "Main - Design". When the parent is reused, the parent
                            // itself is renamed this way.
                            alignmentCurrentIfc.Name = alignment.Name + " - " + alignmentVertical.Name;

                            // Nested children take the vertical's ObjectType and Description, so
                            // the children can be told apart. AdoptProfile sets that ObjectType to
                            // the profile type string.
                            if (useNestedAlignments)
                            {
                                alignmentCurrentIfc.ObjectType = alignmentVertical.ObjectType;
                                alignmentCurrentIfc.Description = alignmentVertical.Description;
                            }
                        }

                        // Cant is written only for non-EG profiles with no data source. When
                        // reading DataSourceId throws, the flag keeps its initial true and cant is
                        // still exported.
                        bool exportCant = profile.ProfileType != ProfileType.EG;
                        try
                        {
                            if (exportCant)
                            {
                                exportCant = profile.DataSourceId == ObjectId.Null;
                            }
                        }
                        catch
                        { }

                        // ExportCant returns null by itself for non-rail alignments or those
                        // without rail info, so this call is harmless for other types.
                        if (exportCant)
                        {
                            ExportCant(alignmentCurrentIfc, alignment, gradientCurve, alignmentCurrentLog);
                        }

                        // Logging happens after the vertical and the cant are attached, so the
                        // logged object includes them.
                        alignmentCurrentLog.LogObject(alignmentCurrentIfc);                                                

                        alignmentFixedList.Add(alignmentCurrentIfc);

                        // Runs per alignment, children included, because SetChildAlignment may
                        // have given a child a FootPrint representation of its own.
                        if (!alignmentWrapper.mGenerateHorizontalRepresentation)
                        {
                            RemoveAlignment2dRepresentation(alignmentCurrentIfc);
                        }
                    }

                    // The aggregation is built only when children were detached above.
                    // Constructing it links them under the parent, and nothing else uses the
                    // variable.
                    if (nestedAlignments.Count > 0)
                    {
                        IfcRelAggregates nestAlignments = new IfcRelAggregates(alignmentIfc, nestedAlignments);
                    }
                }
                else
                {
                    // For a non-alignment product, every profile is adopted onto the same product.
                    // gradientCurve is overwritten on each pass and no cant is produced.
                    IfcGradientCurve gradientCurve = null;
                    foreach (Autodesk.Civil.DatabaseServices.Profile profile in profilesFixed)
                    {
                        AdoptProfile(alignmentIfc, alignmentWrapper, profile, this.mExportFactory, mExportFactory.ProjectBasePoint.Z, out gradientCurve, alignmentLog);
                    }                    
                    if (!alignmentWrapper.mGenerateHorizontalRepresentation)
                    {
                        RemoveAlignment2dRepresentation(alignmentIfc);
                    }                
                }              
                
            }
            catch (Exception ex)
            {
                // Any failure ends this alignment's export. The message is stored on the log and
                // raised as an error event, and entities created before the failure are not
                // removed.
                Civil3DEvent.AddErrorEvent("Alignment " + alignment.Name, alignmentLog.ExceptionMessage = ex.Message);
            }            
        }

        /// <summary>
        /// Removes only representations identified as "FootPrint", compared case-insensitively.
        /// Axis or other representations stay.
        /// </summary>
        private void RemoveAlignment2dRepresentation(IfcProduct alignmentIfc)
        {
            if (alignmentIfc.Representation != null)
            {
                // The list is copied so that representations can be removed from the live
                // collection while it is iterated.
                foreach (IfcShapeModel shapeModel in alignmentIfc.Representation.Representations.ToList())
                {
                    if (string.Compare(shapeModel.RepresentationIdentifier, "FootPrint", true) == 0)
                    {
                        alignmentIfc.Representation.Representations.Remove(shapeModel);
                        // A shape model is disposed only when no other product representation
                        // still refers to it, so shared models survive.
                        if (shapeModel.OfProductRepresentation.Count == 0) // Also remove all reference to the product representation
                        {
                            shapeModel.Dispose(false);
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Only spirals are checked; lines and arcs always pass. An empty list returns true, and
        /// the first unsupported spiral returns false.
        /// </summary>
        private bool IsSupportedSemanticAlignment(List<AlignmentSubEntity> horizontalEntities)
        {
            foreach (var entity in horizontalEntities)
            {
                var spiral = entity as AlignmentSubEntitySpiral;
                if (spiral != null)
                {
                    if (!ExportExtension_IfcAlignmentHorizontal.SupportedIfcExportSpiral(spiral))
                    {
                        return false;
                    }
                }
            }
     
            return true;
        }

        /// <summary>
        /// Creates an alignment placed at the root element's placement. The placement object is
        /// shared, not built per alignment.
        /// </summary>
        private IfcAlignment ConstructAlignment(IfcProject project, IfcProduct host)
        {
            IfcAlignment alignmentIfc = null;
            IfcObjectPlacement placement = mExportFactory.RootElement.ObjectPlacement;

            // With the within-structure option set, a site or facility host contains the
            // alignment. Any other host gets a project-level alignment, and that host is not
            // referenced.
            if (mExportFactory.Configuration.Export.ExportAlignmentWithinSpatialStructure)
            {
                IfcSite hostSite = host as IfcSite;
                if (hostSite != null)
                {
                    alignmentIfc = new IfcAlignment(hostSite, placement);
                }
                else
                {
                    IfcFacility hostFacility = host as IfcFacility;
                    if (hostFacility != null)
                    {
                        alignmentIfc = new IfcAlignment(hostFacility, placement);
                    }
                    else
                    {
                        alignmentIfc = new IfcAlignment(project, placement);
                    }
                }
            }

            // Without the option, the alignment belongs to the project, and a spatial-structure
            // host only references it. For example, an IfcBuilding host would reference rather
            // than contain it.
            if (alignmentIfc == null)
            {
                alignmentIfc = new IfcAlignment(project, placement);
                IfcSpatialStructureElement ssHost = host as IfcSpatialStructureElement;
                if (ssHost != null)
                { ssHost.ReferenceElement(alignmentIfc); }
            }

            return alignmentIfc;
        }

        /// <summary>
        /// Returns null only when the generic product path yields nothing. In that case the wrapper
        /// is not set, nothing is logged and the alignment is not mapped.
        /// </summary>
        internal IfcProduct CreateAlignment(
            IfcProduct host,
            AlignmentWrapper alignmentWrapper,
            NominatedMappings mapping,
            bool saveGlobalId,
            Common.Log.ObjectLogExport log)
        {
            Alignment alignment = alignmentWrapper.mAlignment;
            IfcProduct alignmentIfc = null;

            // host is dereferenced at once, so callers must pass a non-null host.
            IfcProject project = host.Database.Project;

            // Collect Properties in case we need them
            ObjectProperties alignmentProperties = mExportFactory.ExtractObjectProperties(alignment, mapping, log, true);

            // The prefix test on ExportAs ignores case. An alignment created here gets type
            // CENTRELINE and the Civil 3D alignment type as its ObjectType text.
            if (log.ExportAs.ToLower().StartsWith("ifcalignment"))
            {
                IfcAlignment linearAlignmentIfc = ConstructAlignment(project, host);
                linearAlignmentIfc.ObjectType = alignment.AlignmentType.ToString();
                linearAlignmentIfc.PredefinedType = IfcAlignmentTypeEnum.CENTRELINE;
                alignmentIfc = linearAlignmentIfc;
            }
            else
            {
                // Properties are extracted first because the generic product constructor consumes
                // them.
                alignmentIfc = mExportFactory.ConstructProduct(log, host, alignmentProperties);
             
                if (alignmentIfc == null)
                {
                    return null;
                }
            }

            // Define offset based on the project Base Point
            var offSetPoint = new Vector3d(-mExportFactory.ProjectBasePoint.X, -mExportFactory.ProjectBasePoint.Y, -mExportFactory.ProjectBasePoint.Z);
            // The offset is the negated project base point. For a base point of (1000, 2000, 50),
            // the wrapper receives (-1000, -2000, -50).
            alignmentWrapper.SetAlignment(alignmentIfc, offSetPoint);

            alignmentIfc.Name = alignment.Name;

            // Update Ifc Properties
            mExportFactory.UpdateIfcObject(alignmentIfc, alignment, alignmentProperties, saveGlobalId);
   
            log.LogObject(alignmentIfc);
            mExportFactory.MapAlignment(alignmentWrapper);

            return alignmentIfc;
        }

        
        /// <summary>
        /// Prepares a sibling or child alignment that copies a parent's attributes. Its log and its
        /// horizontal log are both marked as deterministic GlobalId sources.
        /// </summary>
        internal IfcAlignment SetChildAlignment(IfcAlignment parentAlignment, IfcAlignment childAlignment,
            IfcAlignmentHorizontal parentHorizontal, IfcCompositeCurve horizontalCurve, bool exportNestedAlignments, Civil3D_IFC.Common.Log.ObjectLogExport log)
        {
            adoptAttributes(parentAlignment, childAlignment);
            log.SourceIfcGlobalId = GlobalIdSource.Deterministic;

            ObjectLogExport alignmentHorizontalLog = log.AddEntity("Alignment", "IfcAlignmentHorizontal");
            alignmentHorizontalLog.SourceIfcGlobalId = GlobalIdSource.Deterministic;

            // Nested children get no horizontal of their own; they sit under the parent by
            // aggregation. Separate alignments get a copy of the horizontal.
            if (!exportNestedAlignments)
            {
                IfcAlignmentHorizontal childHorizontal = new IfcAlignmentHorizontal(childAlignment);
                mExportFactory.UpdateObjectIfcGlobalIdDeterministic(childHorizontal, ParserIfc.HashGlobalID(childAlignment.GlobalId + "Horizontal"), alignmentHorizontalLog);
                adoptAttributes(parentHorizontal, childHorizontal);
                // Each parent segment is recreated on the child. The child passes on the parent's
                // DesignParameters and is assigned the same Representation object. The child
                // horizontal's GlobalId is hashed from the child's GlobalId plus "Horizontal", so
                // it stays stable between exports.
                foreach (var seg in parentHorizontal.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentSegment>())
                {
                    IfcAlignmentSegment childSegment = new IfcAlignmentSegment(childHorizontal, seg.DesignParameters);
                    childSegment.Representation = seg.Representation;
                }

                alignmentHorizontalLog.LogObject(childHorizontal);
            }

            // The child gets a FootPrint representation built on the parent's composite curve.
            // When no semantic curve exists, the child keeps whatever representation construction
            // gave it.
            if (horizontalCurve != null)
            {
                IfcShapeRepresentation sr = new IfcShapeRepresentation(parentAlignment.Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.FootPrint), horizontalCurve, ShapeRepresentationType.Curve);
                childAlignment.Representation = new IfcProductDefinitionShape(sr);
            }          
            log.LogObject(childAlignment);

            return childAlignment;
        }

        /// <summary>
        /// Copies name, description and object type. PredefinedType is copied only when both parent
        /// and child are alignments.
        /// </summary>
        private void adoptAttributes(IfcProduct parent, IfcProduct child)
        {
            child.Name = parent.Name;
            child.Description = parent.Description;
            child.ObjectType = parent.ObjectType;

            IfcAlignment parentAlignment = parent as IfcAlignment;
            if (parentAlignment != null)
            {
                IfcAlignment alignment = child as IfcAlignment;
                if (alignment != null)
                {
                    alignment.PredefinedType = parentAlignment.PredefinedType;
                }
            }

        }

        /// <summary>
        /// Builds the horizontal layout. Two conditions decide the path: when the product is an
        /// IfcAlignment and every spiral is supported, the horizontal gets semantic segments and
        /// the composite curve is stored on the wrapper. Otherwise the geometry is sampled into a
        /// 2D polyline. This method assigns mAlignmentHorizontalCurve only on the semantic path.
        /// </summary>
        private IfcProduct createHorizontal(IfcProduct alignmentIfc, AlignmentWrapper alignmentWrapper,
            List<AlignmentSubEntity> entities, ExportFactory exportFactory, Common.Log.ObjectLogExport log)
        {
            Alignment alignment = alignmentWrapper.mAlignment;
            DatabaseIfc dbIfc = alignmentIfc.Database;
            IfcProduct horizontalIfc = null;
            IfcAlignment alignmentIfcAlignnment = alignmentIfc as IfcAlignment;

            // Collect Properties in case we need them
            ObjectProperties alignmentProperties = mExportFactory.ExtractObjectProperties(alignment, null, log, true);

            Vector2d offSetPoint = new Vector2d(-mExportFactory.ProjectBasePoint.X, -mExportFactory.ProjectBasePoint.Y);

            if (alignmentIfcAlignnment != null && alignmentWrapper.mSupportedSemanticAlignment)
            {
                IfcAlignmentHorizontal horizontal = new GeometryGym.Ifc.IfcAlignmentHorizontal(alignmentIfcAlignnment);

                alignmentWrapper.mAlignmentHorizontalCurve = ExportExtension_IfcAlignmentHorizontal.AdoptAlignment(horizontal, alignmentIfcAlignnment, alignment, entities, offSetPoint, exportFactory); ;                

                horizontalIfc = horizontal;

                alignmentWrapper.mAlignmentHorizontalIfc = horizontal;
            }
            else // Generate an IFC curve with discrete points
            {
                // The polyline starts at the alignment start point, shifted by the negated base
                // point. Each sub-entity then contributes points up to its end point.
                List<Tuple<double, double>> points = new List<Tuple<double, double>>(); ;
                // Discretize the Alignment to a point list

                points.Add(new Tuple<double, double>(alignment.StartPoint.X + offSetPoint.X, alignment.StartPoint.Y + offSetPoint.Y));

                foreach (AlignmentSubEntity entity in entities)
                {                  
                    // A line needs only its end point. Arcs and spirals are sampled roughly once
                    // per drawing unit of length.
                    if (entity is AlignmentSubEntityLine)
                    {
                        points.Add(new Tuple<double, double>(entity.EndPoint.X + offSetPoint.X, entity.EndPoint.Y + offSetPoint.Y));
                    }
                    else
                    {
                        double subLength = entity.Length;
                        double designedPointX = 0;
                        double designedPointY = 0;

                        // For an arc 2.5 long, the count is ceil(2.5) = 3 and the step is 0.8333.
                        // Interior points are taken at 0.833 and 1.667 along, then the end point,
                        // giving three points for the arc. A zero-length curve gives a count of 0,
                        // so the loop is skipped and only the end point is added.
                        int numberOfPoints = (int)Math.Ceiling(subLength);
                        double increment = subLength / numberOfPoints;

                        for (int i = 1; i < numberOfPoints; i++) // Use 1 as first and last point are inserted predefined
                        {
                            alignment.PointLocation(entity.StartStation + i * increment, 0.0, ref designedPointX, ref designedPointY);
                            points.Add(new Tuple<double, double>(designedPointX + offSetPoint.X, designedPointY + offSetPoint.Y));
                        }
                        points.Add(new Tuple<double, double>(entity.EndPoint.X + offSetPoint.X, entity.EndPoint.Y + offSetPoint.Y));
                    }
                }

                // The sampled curve goes into the Axis subcontext.
                IfcIndexedPolyCurve segmentedCurve = new IfcIndexedPolyCurve(new IfcCartesianPointList2D(dbIfc, points));
                IfcProductDefinitionShape shape = new IfcProductDefinitionShape(new IfcShapeRepresentation(dbIfc.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis), segmentedCurve, ShapeRepresentationType.Curve));

                // A generic product gets the shape through the factory constructor instead of a
                // horizontal entity.
                if (alignmentIfcAlignnment != null)
                {
                    IfcAlignmentHorizontal horizontal = new IfcAlignmentHorizontal(alignmentIfcAlignnment);
                    horizontal.Representation = shape;
                    horizontalIfc = horizontal;                    
                }
                else
                {
                    horizontalIfc = mExportFactory.ConstructProduct(log, alignmentIfc, alignmentProperties, shape);
                }

             
    

            }


            horizontalIfc.Name = alignment.Name;

            // A deterministic GlobalId from the alignment GlobalId plus "Horizontal" is set first.
            // A stored HorizontalAlignmentGlobalId property overrides it afterwards, and the log
            // source changes only when that override succeeds.
            mExportFactory.UpdateObjectIfcGlobalIdDeterministic(horizontalIfc, ParserIfc.HashGlobalID(alignmentIfc.GlobalId + "Horizontal"), log);

            if (!string.IsNullOrEmpty(alignmentProperties.HorizontalAlignmentGlobalId))
            {
                if (mExportFactory.UpdateObjectIfcGlobalId(horizontalIfc, alignmentProperties.HorizontalAlignmentGlobalId))
                {
                    log.SourceIfcGlobalId = GlobalIdSource.ExistingProperty;
                }
            }

            // Set Ifc Civil properties
            mExportFactory.UpdateIfcObject(horizontalIfc, alignment, alignmentProperties, false);
          
            log.LogObject(horizontalIfc);

            return horizontalIfc;


        }


        /// <summary>
        /// Exports a profile of the alignment to an ifc object
        /// </summary>        
        internal IfcProduct AdoptProfile(IfcProduct alignmentIfc, AlignmentWrapper alignmentWrapper, Autodesk.Civil.DatabaseServices.Profile profile, ExportFactory exportFactory, double verticalOffset,
            out IfcGradientCurve gradientCurve, Common.Log.ObjectLog alignmentLog)
        {
            // Reset first, so every early return leaves the caller with no gradient curve and
            // ExportCant skips its geometry step.
            gradientCurve = null;

            if (profile == null)
            {
                return null;
            }

            try
            {
                DatabaseIfc dbIfc = alignmentIfc.Database;
                ObjectLogExport profileLog = alignmentLog.AddEntity(profile, "IfcAlignmentVertical");

                // The mapping comes from LayerExportMapping. An exclusion returns null, so the
                // caller applies no renaming for this profile.
                NominatedMappings profileMapping = exportFactory.MappingExport.LayerExportMapping(profile, profileLog);
                if (profileMapping != null && profileMapping.ExcludedForExport())
                {
                    return null;
                }

                // A profile with no entities falls through to the final null return.
                if (profile.Entities.Count > 0)
                {
                    // convert profile to Ifc Product
                    IfcProduct profileIfc = null;
                    IfcAlignment alignmentIfcAlignnment = alignmentIfc as IfcAlignment;

                    ProfileWrapper pWrapper = null;

                    // The semantic vertical is attempted only when the wrapper has an IfcAlignment
                    // and a stored horizontal curve. Its gradient curve is passed out for cant
                    // geometry.
                    if (alignmentWrapper.mAlignmentIfc != null && alignmentWrapper.mAlignmentHorizontalCurve != null)
                    {
                        IfcAlignmentVertical alignmentVertical = new IfcAlignmentVertical(alignmentIfcAlignnment);                        
                        pWrapper = ExportExtension_IfcAlignmentVertical.AdoptProfile(alignmentVertical, alignmentWrapper, alignmentIfcAlignnment, profile, exportFactory, verticalOffset);
                        if ( pWrapper != null)
                        {
                            gradientCurve = pWrapper.GradientCurve;
                        }
                        profileIfc = alignmentVertical;
                    }

                    // The fallback runs when no semantic vertical was made. It builds an
                    // annotation aggregated under the alignment that shares its placement, and
                    // gives it a sampled 3D polyline.
                    if ( profileIfc == null || alignmentWrapper.mAlignmentHorizontalCurve == null)
                    {
                        // It did not work for some reasons, generate it as a  IfcPoyLine with discrete points based in Horizontal Geometry
                        if ( profileIfc == null)
                        {
                            // prepair IfcAlignmentVertical2D as a nested of IfcAlignment, sane properties
                            IfcAnnotation alignmentVertical = new IfcAnnotation(dbIfc);
                            alignmentVertical.ObjectType = "IfcAlignmentVertical";
                            profileIfc = alignmentVertical;
                            alignmentIfc.AddAggregated(alignmentVertical);
                            alignmentVertical.ObjectPlacement = alignmentIfc.ObjectPlacement;
                        }

                        // Discretize vertical alignment points
                        List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>();

                        double designedPointX = 0;
                        double designedPointY = 0;
                        // Points combine the alignment XY at each station with the profile
                        // elevation there, all shifted by the negated base point.
                        Vector3d offSetPoint = new Vector3d(-mExportFactory.ProjectBasePoint.X, -mExportFactory.ProjectBasePoint.Y, -mExportFactory.ProjectBasePoint.Z);

                        double startStation =  profile.StartingStation;
                        double endStation =  profile.EndingStation; 

                        double profileLength = endStation - startStation;

                        alignmentWrapper.mAlignment.PointLocation(startStation, 0.0, ref designedPointX, ref designedPointY);
                        double designedPointZ = profile.ElevationAt(startStation);

                        points.Add(new Tuple<double, double, double>(designedPointX + offSetPoint.X, designedPointY + offSetPoint.Y, designedPointZ + offSetPoint.Z));

                        // For stations 100 to 103.5, the length 3.5 gives a count of 4 and a step
                        // of 0.875. Samples fall at 100.875, 101.75 and 102.625, plus the start
                        // and end, for five points. Zero length gives the start and end point
                        // only, and both lie at the same station.
                        int numberOfPoints = (int)Math.Ceiling(profileLength);
                        double increment = profileLength / numberOfPoints;

                        for (int i = 1; i < numberOfPoints; i++)
                        {
                            double sampleStation = startStation + i * increment;

                            // Clamping keeps rounding in the station sum from sampling past the
                            // profile end.
                            if (sampleStation > endStation)
                            {
                                sampleStation = endStation;
                            }

                            try
                            {                              
                                alignmentWrapper.mAlignment.PointLocation(sampleStation, 0.0, ref designedPointX, ref designedPointY);
                                designedPointZ = profile.ElevationAt(sampleStation);

                                points.Add(new Tuple<double, double, double>(designedPointX + offSetPoint.X, designedPointY + offSetPoint.Y, designedPointZ + offSetPoint.Z));
                            }
                            catch
                            {
                                // The first station that cannot be evaluated ends interior
                                // sampling. Points already gathered are kept.
                                break;
                            }
                        }

                        // always include the last point , as the segmentation might not lead to this point
                        try
                        {
                            // The end point is attempted separately, so it is present even when
                            // interior sampling stopped early. A failure here is ignored.
                            alignmentWrapper.mAlignment.PointLocation(endStation, 0.0, ref designedPointX, ref designedPointY);
                            designedPointZ = profile.ElevationAt(endStation);    
                            points.Add(new Tuple<double, double, double>(designedPointX + offSetPoint.X, designedPointY + offSetPoint.Y, designedPointZ + offSetPoint.Z));
                        }
                        catch
                        { }

                        // This polyline goes into the Axis subcontext and is typed FootPrint.
                        IfcIndexedPolyCurve segmentedCurve = new IfcIndexedPolyCurve(new IfcCartesianPointList3D(dbIfc, points));
                        IfcProductDefinitionShape shape = new IfcProductDefinitionShape(new IfcShapeRepresentation(dbIfc.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis), segmentedCurve, ShapeRepresentationType.FootPrint));
                                                  
                        profileIfc.Representation = shape;

                        // The fallback wrapper carries no gradient curve, so no cant geometry is
                        // computed for this profile.
                        pWrapper = new ProfileWrapper(profile);
                    }

                    profileIfc.Name = profile.Name;

                    // The deterministic GlobalId is hashed from the alignment GlobalId, "Vertical"
                    // and the profile name. Renaming a profile therefore changes its GlobalId.
                    mExportFactory.UpdateObjectIfcGlobalIdDeterministic(profileIfc, ParserIfc.HashGlobalID(alignmentIfc.GlobalId +"Vertical"+ profile.Name), profileLog);

         

                    // An EG or FG profile with a data source is linked to the exported surface
                    // product through an assignment named "Source", matched case-insensitively. An
                    // existing relation is reused, so each surface gets one. Failures are ignored
                    // and only the link is lost.
                    if (profile.ProfileType == ProfileType.EG || profile.ProfileType == ProfileType.FG)
                    {
                        try
                        {
                            Autodesk.AutoCAD.DatabaseServices.ObjectId persistId = profile.DataSourceId;

                            if (persistId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                            {
                                IfcProduct prod = exportFactory.surfaceFromId(persistId);
                                if (prod != null)
                                {
                                    IfcRelAssignsToProduct sourceRelation = prod.ReferencedBy.Where(x => string.Compare(x.Name, "Source", true) == 0).FirstOrDefault();
                                    if (sourceRelation == null)
                                    {
                                        new IfcRelAssignsToProduct(profileIfc, prod) { Name = "Source" };
                                    }
                                    else
                                    {
                                        sourceRelation.RelatedObjects.Add(profileIfc);
                                    }
                                }
                            }
                        }
                        catch
                        { }
                    }

                    // Properties are applied after the GlobalId is set, and the ObjectType is then
                    // overwritten with the profile type, for example "FG". That overwrite must
                    // stay after UpdateIfcObject.
                    ObjectProperties profileProperties = exportFactory.ExtractObjectProperties(profile, profileMapping, profileLog, true);
                     
                    // Set Ifc Civil properties
                    exportFactory.UpdateIfcObject(profileIfc, profile, profileProperties);
                   
                    profileIfc.ObjectType = profile.ProfileType.ToString();

                    // Add to log
                    profileLog.LogObject(profileIfc);

                    // The profile wrapper is registered with the factory whether it came from the
                    // semantic or the fallback path.
                    exportFactory.MapProfile(pWrapper);

                    return profileIfc;
                }

            }
            catch (Exception ex)
            {
                // Errors are reported under the alignment name and the method returns null. The
                // caller then skips naming but still tries cant.
                Civil3DEvent.AddErrorEvent("Alignment " + alignmentWrapper.mAlignment.Name, ex.Message);
            }
            return null;         
        
        }

        /// <summary>
        /// Exports each sample line group as annotations assigned to the alignment product. It
        /// reads mAlignmentProductIfc, so it must run after CreateAlignment, as ExportAlignment
        /// does.
        /// </summary>
        internal void ExportSampleLines(AlignmentWrapper alignmentWrapper, IfcProduct host, ObjectLog alignmentLog)
        {
            Alignment alignment = alignmentWrapper.mAlignment;
            IfcProduct alignmentProdIfc = alignmentWrapper.mAlignmentProductIfc;
            DatabaseIfc dbIfc = alignmentProdIfc.Database;

            Autodesk.AutoCAD.DatabaseServices.Transaction transaction = this.mExportFactory.Transaction;
            Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection sampleLineGroupIds =  alignment.GetSampleLineGroupIds();

            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId groupId in sampleLineGroupIds)
            {
                // Objects that are not sample line groups are skipped.
                var sampleLineGroup = transaction.GetObject(groupId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.SampleLineGroup;

                if (sampleLineGroup == null)
                {
                    continue;
                }

                List<IfcAnnotation> sampleGroups = new List<IfcAnnotation>();

                var sampleLineIds = sampleLineGroup.GetSampleLineIds();
                List<SampleLine> sampleLines = new List<SampleLine>();
                foreach (ObjectId sampleLineId in sampleLineIds)
                {
                    var sampleLine = transaction.GetObject(sampleLineId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.SampleLine;

                    sampleLines.Add(sampleLine);
                }

                // Sorting by station makes output order follow the alignment, whatever order the
                // group stores its lines in.
                sampleLines = sampleLines.OrderBy(x => x.Station).ToList();

                foreach (SampleLine sampleLine in sampleLines)
                {
                    // The log entry is created before the mapping check, so excluded lines are
                    // still listed.
                    ObjectLogExport sampleLineLog = alignmentLog.AddEntity(sampleLine, "IfcAnnotation");

                    NominatedMappings sampleLineMapping = this.mExportFactory.MappingExport.LayerExportMapping(sampleLine, sampleLineLog);
                    if (sampleLineMapping != null && sampleLineMapping.ExcludedForExport())
                    {
                        continue;
                    }

                    // Each annotation belongs to the passed host and is placed at its station by
                    // the wrapper, so the vertices are stored relative to that placement.
                    IfcAnnotation sampleLineIfc = new IfcAnnotation(host);
                    // Collect Properties in case we need them
                    ObjectProperties sampleLineProperties = this.mExportFactory.ExtractObjectProperties(sampleLine, sampleLineMapping, sampleLineLog, true);

                    sampleLineIfc.Name = sampleLine.Name;

                    // placement
                    sampleLineIfc.ObjectPlacement = alignmentWrapper.CreateObjectPlacement(sampleLine.Station);

                    // The sample line geometry is already in real world coordinates.
                    double x = 0;
                    double y = 0;
                    // Uses the alignment point at the station with offset 0 as the local origin. A
                    // vertex at (510, 296) with an origin at (500, 300) becomes (10, -4, 0).
                    // Vertex elevation is dropped.
                    alignment.PointLocation(sampleLine.Station, 0.0, ref x, ref y);

                    List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>();
                    foreach (SampleLineVertex vertex in sampleLine.Vertices)
                    {
                        Autodesk.AutoCAD.Geometry.Point3d point = vertex.Location;

                        points.Add(new Tuple<double, double, double>(point.X - x, point.Y - y, 0.0));
                    }

                    // A single vertex cannot form a curve, so such a line is exported with no
                    // representation.
                    if (points.Count > 1)
                    {
                        IfcIndexedPolyCurve segmentedCurve = new IfcIndexedPolyCurve(new IfcCartesianPointList3D(dbIfc, points));
                        IfcShapeRepresentation sr = new IfcShapeRepresentation(dbIfc.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Profile), segmentedCurve, ShapeRepresentationType.GeometricCurveSet);
                        sampleLineIfc.Representation = new IfcProductDefinitionShape(sr);
                    }

                    this.mExportFactory.UpdateIfcObject(sampleLineIfc, sampleLine, sampleLineProperties);

                    sampleLineLog.LogObject(sampleLineIfc);

                    sampleGroups.Add(sampleLineIfc);
                }

                // A group with no exported lines creates nothing. Otherwise the annotations are
                // assigned to the alignment product and gathered in an IfcGroup named after the
                // Civil 3D group.
                if (sampleGroups.Count > 0)
                {
                    // Group IFC curves
                    IfcRelAssignsToProduct group = new IfcRelAssignsToProduct(sampleGroups, alignmentProdIfc);

                    IfcGroup groupIfc = new IfcGroup(sampleGroups);
                    groupIfc.Name = sampleLineGroup.Name;

                    // Declaring the group on the project ties it into the model, since it has no
                    // spatial container.
                    dbIfc.Project.AddDeclared(groupIfc);
                }
            }
        }

        /// <summary>
        /// Builds the cant layout of a rail alignment from its station set. It returns null for
        /// other alignment types, for missing rail info, for fewer than two visible stations, or on
        /// any exception, which is swallowed.
        /// </summary>
        internal IfcAlignmentCant ExportCant(IfcAlignment alignmentIfc, Alignment alignment, IfcGradientCurve gradientCurve, Common.Log.ObjectLog alignmentLog)
        {                       
            if (alignment.AlignmentType != AlignmentType.Rail)
            {
                return null;
            }
            try
            {
                RailAlignmentInfo railInfo = null;
                railInfo = alignment.RailAlignmentInfo;
                if (railInfo == null) { return null; }

                var dbIfc = alignmentIfc.Database;
                var tolerance = dbIfc.Tolerance;
                var cantLog = alignmentLog.AddEntity("Alignment", "IfcAlignmentCant");

                List<CantSegment> cantConstantSegments = new List<CantSegment>();

                // All station kinds are requested and hidden ones dropped. The remaining stations
                // are the candidate segment boundaries, in the order returned.
                Autodesk.Civil.DatabaseServices.Station[] stationSet = alignment.GetStationSet(Autodesk.Civil.DatabaseServices.StationTypes.All);

                List<Autodesk.Civil.DatabaseServices.Station> nonHiddenStations = new List<Autodesk.Civil.DatabaseServices.Station>();
                foreach (var station in stationSet)
                {
                    if (station.StationType != Autodesk.Civil.DatabaseServices.StationTypes.Hidden)
                    {
                        nonHiddenStations.Add(station);
                    }
                }

                if (nonHiddenStations.Count < 2)
                {
                    return null;
                }

                double startingStation = alignment.StartingStation;
                double endingStation = alignment.EndingStation;
         
                // The first two stations form the first segment. Stations within tolerance of the
                // alignment start or end snap onto them.
                var rawStationStart = nonHiddenStations[0].RawStation;
                var rawStationEnd = nonHiddenStations[1].RawStation;

                double rawStationEndAdjusted = rawStationEnd;

                if (Math.Abs(rawStationStart - startingStation) < tolerance)
                {
                    rawStationStart = startingStation;
                }
                // At the alignment end, the boundary stays at the end station, but cant is read
                // one tolerance earlier.
                if (Math.Abs(rawStationEnd - endingStation) < tolerance) // always adjust for the get info computation as it will result in undefined
                {
                    rawStationEnd = endingStation;
                    rawStationEndAdjusted = endingStation - tolerance;
                }

                var infoStart = railInfo.GetCantInfoAtStation(rawStationStart);
                var infoEnd = railInfo.GetCantInfoAtStation(rawStationEndAdjusted);

                // Example over stations 0, 50, 80 and 120 with cant 0, 0, 0.1, 0.1. This first
                // segment, 0 to 50, is constant. At 80 the cant changes, giving a transition from
                // 50 to 80. At 120 the slope predicts 0.233 but the cant is 0.1, so a constant
                // segment from 80 to 120 follows.
                CantSegment currSegment = new CantSegment(rawStationStart, infoStart, rawStationEnd, infoEnd, tolerance);

                cantConstantSegments.Add(currSegment);

                if (nonHiddenStations.Count > 2)
                {
              
                    foreach (var stationIdx in Enumerable.Range(2, nonHiddenStations.Count - 2))
                    {
                        var rawStationEntity = nonHiddenStations[stationIdx].RawStation;

                        // A station that matches the current segment end within tolerance adds
                        // nothing.
                        if (Math.Abs(rawStationEntity - currSegment.RawStationEnd) < tolerance)
                        {        
                            continue;
                        }

                        double rawStationEntityAdjusted = rawStationEntity;

                        // The same end-of-alignment adjustment is applied as for the first pair.
                        if (Math.Abs(rawStationEntity - endingStation) < tolerance) // always adjust for the get info computation as it will result in undefined
                        {
                            rawStationEntity = endingStation;
                            rawStationEntityAdjusted = endingStation - tolerance;
                        }
                        
                        var infoEntity = railInfo.GetCantInfoAtStation(rawStationEntityAdjusted);
                        
                        // IsContinuation may extend the current segment in place, in which case no
                        // new segment is started.
                        bool isContinuation = currSegment.IsContinuation(rawStationEntity, infoEntity, tolerance);

                        if (isContinuation)
                        {
                            continue;
                        }

                        // A new segment starts where the current one ends and reuses its end cant,
                        // so consecutive segments meet without gaps.
                        currSegment = new CantSegment(currSegment.RawStationEnd, currSegment.CantInfoEnd, rawStationEntity, infoEntity, tolerance);

                        cantConstantSegments.Add(currSegment);
                    }
                }

                // Converts each merged segment into an IFC cant segment measured from the
                // alignment start.
                List<IfcAlignmentCantSegment> cantSegments = cantConstantSegments.ConvertAll(x => x.generateSegment(dbIfc, alignment, tolerance));

                IfcAlignmentCant cant = new IfcAlignmentCant(alignmentIfc, railInfo.TrackWidth);

                // The cant GlobalId is hashed from the alignment GlobalId plus "Cant". Segment
                // GlobalIds below add a running index 0, 1, 2 and so on, so they are reproducible.
                cant.GlobalId = ParserIfc.HashGlobalID(alignmentIfc.GlobalId + "Cant");
                //last cant segment need to repeat last cant value
                var lastSeg = cantSegments.Last();
                // A zero-length closing segment is appended at the end distance, holding the final
                // cant. For a last segment starting at 250 with length 120, it sits at 370.
                var lastDistAlong = lastSeg.StartDistAlong + lastSeg.HorizontalLength;
                var lastCantLeft = lastSeg.EndCantLeft;
                var lastCantRight = lastSeg.EndCantRight;

                // generateSegment sets end cant only on transition segments. Where the end value
                // reads NaN, the start value is repeated.
                if (double.IsNaN(lastCantLeft))
                {
                    lastCantLeft = lastSeg.StartCantLeft;
                }
                if (double.IsNaN(lastCantRight))
                {
                    lastCantRight = lastSeg.StartCantRight;
                }
                var pCant = new IfcAlignmentCantSegment(dbIfc, lastDistAlong, 0.0, lastCantLeft, lastCantRight);
                pCant.StartTag = pCant.EndTag = lastSeg.EndTag;
                cantSegments.Add(pCant);
                int repCounter = 0;
                foreach (var segment in cantSegments)
                {
                    new IfcAlignmentSegment(cant, segment).GlobalId = ParserIfc.HashGlobalID(cant.GlobalId + repCounter.ToString());
                    repCounter++;
                }
                
                
                cantLog.LogObject(cant);

             
                if (gradientCurve != null)
                {
                    // Cant geometry is computed only when a gradient curve was supplied, and the
                    // returned cant is the same with or without it.
                    var newComp = cant.ComputeCantGeometry(alignmentIfc, gradientCurve);
                    if (newComp != null)
                    {
                        double epsilon = 1e-9;
                        // Clothoid constants that are NaN or below 1e-9 are replaced by 1.0 before
                        // the geometry is used further.
                        foreach (var s in newComp.Segments.OfType<IfcCurveSegment>())
                        {
                            IfcClothoid clothoid = s.ParentCurve as IfcClothoid;
                            if (clothoid != null)
                            {
                                double curr = clothoid.ClothoidConstant;
                                if (double.IsNaN(curr) || Math.Abs(curr) < epsilon)
                                {
                                    clothoid.ClothoidConstant = 1.0; // scamble clothoid paramter when radi is zero to avoid division by zero in computation
                                }
                             }
                        }
                    }
                }
                
                return cant;
            }
            catch { }

            return null;            
        }

        /// <summary>
        /// Flattens the alignment into sub-entities by entity order, not storage order. For
        /// example, a line followed by a spiral-arc-spiral group gives four sub-entities. An
        /// alignment with no entities gives an empty list.
        /// </summary>
        private List<AlignmentSubEntity> SortedHorizontalEntities(Autodesk.Civil.DatabaseServices.Alignment alignment)
        {
            var alignmentEntities = alignment.Entities;
            List<AlignmentEntity> entities = Enumerable.Range(0, alignmentEntities.Count).Select(x => alignmentEntities.GetEntityByOrder(x)).ToList();

            List<Autodesk.Civil.DatabaseServices.AlignmentSubEntity> subEntities = new List<Autodesk.Civil.DatabaseServices.AlignmentSubEntity>();
            foreach (AlignmentEntity entity in entities)
            {
                for (int j = 0; j < entity.SubEntityCount; j++)
                {
                    AlignmentSubEntity sub = entity[j];
                    subEntities.Add(sub);
                }
            }
            return subEntities;
        }

        /// <summary>
        /// One stretch of cant between two raw stations. A transition is cant that changes linearly
        /// and becomes a Helmert segment; otherwise the cant is constant. The boundary values are
        /// held as Civil 3D cant info.
        /// </summary>
        internal class CantSegment
        {
            private bool mIsTransitionSegment;

            internal double RawStationStart { get; set; }
            internal double RawStationEnd { get; set; }

            internal RailCANTInfo CantInfoStart { get; set; }
            internal RailCANTInfo CantInfoEnd { get; set; }

            internal CantSegment(double rawStationStart, RailCANTInfo startInfo, double rawStationEnd, RailCANTInfo endInfo, double tol)
            {
                RawStationStart = rawStationStart;
                CantInfoStart = startInfo;
                RawStationEnd = rawStationEnd;
                CantInfoEnd = endInfo;

                // The transition flag compares left and right rail elevation differences against
                // tolerance once, at construction. UpdateEndInfo does not recompute it.
                mIsTransitionSegment = Math.Abs(startInfo.LeftRailElevationDifference - endInfo.LeftRailElevationDifference) > tol || Math.Abs(startInfo.RightRailElevationDifference - endInfo.RightRailElevationDifference) > tol;
            }
            /// <summary>
            /// Returns true when the station can be absorbed into this segment, moving the end
            /// forward in most such cases. Returning false tells ExportCant to start a new segment.
            /// </summary>
            internal bool IsContinuation(double rawStation, RailCANTInfo cantInfo, double tol)
            {
                // A constant segment extends while both rail differences stay within tolerance of
                // its start values.
                if (!mIsTransitionSegment)
                {
                    if (Math.Abs(cantInfo.LeftRailElevationDifference - CantInfoStart.LeftRailElevationDifference) < tol)
                    {
                        if (Math.Abs(cantInfo.RightRailElevationDifference - CantInfoStart.RightRailElevationDifference) < tol)
                        {
                            UpdateEndInfo(rawStation, cantInfo);
                            return true;
                        }
                    }
                }
                // A station not beyond the current end, within tolerance, is absorbed. The end
                // info is replaced only when its applied cant is near zero or larger in magnitude
                // than the current end's.
                if (RawStationEnd + tol > rawStation)
                {
                    if (Math.Abs(cantInfo.AppliedCANT) < 1e-9 || Math.Abs(cantInfo.AppliedCANT) > Math.Abs(CantInfoEnd.AppliedCANT))
                    {
                        UpdateEndInfo(rawStation, cantInfo);
                    }
                    return true;
                }

                // A transition extends when the new values lie on its current slope. For 0 at
                // station 50 and 0.1 at station 80, station 110 must show about 0.2 on both rails.
                if (mIsTransitionSegment)
                {
                    var distStart = RawStationEnd - RawStationStart;
                    var leftSlope = (CantInfoEnd.LeftRailElevationDifference - CantInfoStart.LeftRailElevationDifference) / distStart;
                    var rightSlope = (CantInfoEnd.RightRailElevationDifference - CantInfoStart.RightRailElevationDifference) / distStart;
                    var slopeDist = rawStation - RawStationEnd;
                    var leftComp = slopeDist * leftSlope + CantInfoEnd.LeftRailElevationDifference;
                    var rightComp = slopeDist * rightSlope + CantInfoEnd.RightRailElevationDifference;
                    if (Math.Abs(cantInfo.LeftRailElevationDifference - leftComp) < tol)
                    {
                        if (Math.Abs(cantInfo.RightRailElevationDifference - rightComp) < tol)
                        {
                            UpdateEndInfo(rawStation, cantInfo);
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Moves the segment end to the given station and cant without touching the start or
            /// the transition flag.
            /// </summary>
            private void UpdateEndInfo(double rawStation, RailCANTInfo cantInfo)
            {
                RawStationEnd = rawStation;
                CantInfoEnd = cantInfo;
            }

            /// <summary>
            /// Converts the segment into an IFC cant segment. For raw stations 1050 to 1120 on an
            /// alignment starting at 1000, it starts at distance 50 with length 70. Transitions get
            /// HELMERTCURVE and end cant values.
            /// </summary>
            internal IfcAlignmentCantSegment generateSegment(DatabaseIfc db, Alignment alignment, double tol)
            {
                var distStart = RawStationStart - alignment.StartingStation;
                var distHor = RawStationEnd - RawStationStart;
                var leftCantStart = CantInfoStart.LeftRailElevationDifference;
                var rightCantStart = CantInfoStart.RightRailElevationDifference;
                var leftCantEnd = CantInfoEnd.LeftRailElevationDifference;
                var rightCantEnd = CantInfoEnd.RightRailElevationDifference;

                var seg = new IfcAlignmentCantSegment(db, distStart, distHor, leftCantStart, rightCantStart);
                if (mIsTransitionSegment)
                {
                    seg.PredefinedType = IfcAlignmentCantSegmentTypeEnum.HELMERTCURVE;
                    seg.EndCantLeft = leftCantEnd;
                    seg.EndCantRight = rightCantEnd;
                }

                // The tags carry station strings with equations applied. When a station cannot be
                // formatted, its tag is left unset and the segment is still returned.
                try
                {
                    seg.StartTag = alignment.GetStationStringWithEquations(RawStationStart);
                }
                catch { }

                try
                {
                    seg.EndTag = alignment.GetStationStringWithEquations(RawStationEnd);
                }
                catch { }



                return seg;
            }
        }
    }

}
