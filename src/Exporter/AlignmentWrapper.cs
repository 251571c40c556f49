/*
 * Exports the stationing of one Civil 3D alignment to IFC as station referents and label-based
 * reference markers, and places other products along the alignment by station. SetAlignment must
 * run first, because it records the exported alignment product, its placement translation and the
 * grouping used for reference markers. ExportStationing then builds a referent for the starting
 * station and one for each station equation, and fills mStationEquations, which
 * StationWithEquation later reads to turn raw stations into displayed stations. When horizontal
 * geometry is generated, visible label sub-entities become referents whose exploded text and
 * curves are turned into 2D annotation representations. PositionByReferent reuses or creates
 * reference-marker referents and attaches products to them through IfcRelPositions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

using GeometryGym.Ifc;
using GeometryGym.STEP;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Civil3D;



namespace Civil3D_IFC.Exporter
{
    //
    // Helper object for storing object relating to IfcAlignment
    //
    internal class AlignmentWrapper
    {
        /// <summary>
        /// Created only in SetAlignment and only when the exported product is an IfcAlignment;
        /// while it is null, PositionByReferent and the one-argument-group
        /// CreateOrFindReferenceReferent do nothing.
        /// </summary>
        private GroupedReferents mGroupReferenceReferents;

        // Stores the alignment element to retrieve information required for the export
        internal Alignment mAlignment { get; set; }

        // Stores the corresponding Ifc Alignment element, set through SetAlignment
        internal IfcAlignment mAlignmentIfc { get; private set; }

        // Product form of the exported alignment element
        internal IfcProduct mAlignmentProductIfc { get; private set; }

        // Used for creating referent placements
        internal IfcCompositeCurve mAlignmentHorizontalCurve { get; set; }
        internal IfcAlignmentHorizontal mAlignmentHorizontalIfc { get; set; }

        internal bool mSupportedSemanticAlignment { get; set; }

        // Use for indiciating if alignment horizontal geometry should be generated
        internal bool mGenerateHorizontalRepresentation { get; set; } = true;

        /// <summary>
        /// Matching distance for reusing an existing referent at a station in the grouped
        /// referents, kept separate from the IFC database tolerance used elsewhere.
        /// </summary>
        private double mTolerance = 0.0001;

        /// <summary>
        /// Offset added to the plan X and Y of every Cartesian placement built in
        /// CreateObjectPlacement, so referents line up with the translated alignment product.
        /// </summary>
        private Vector3d mContextTranslation = new Vector3d(0, 0, 0);

        /// <summary>
        /// Filled by ExportStationing: the first entry is the starting station, then one entry per
        /// station equation in ascending raw back station. StationWithEquation depends on this
        /// order.
        /// </summary>
        private List<StationEquationWrapper> mStationEquations = new List<StationEquationWrapper>();
        /// <summary>
        /// Keyed by profile ObjectId, so a profile is registered at most once; profiles with no
        /// entities are never added.
        /// </summary>
        internal Dictionary<ObjectId, Profile> mActiveProfiles { get; private set; } = new Dictionary<ObjectId, Profile>();

        /// <summary>
        /// When allProfilesActive is true, every profile of the alignment is opened through the
        /// given transaction and registered straight away.
        /// </summary>
        internal AlignmentWrapper(Alignment alignment, bool allProfilesActive, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            mAlignment = alignment;
            if (allProfilesActive)
                ActivateAllProfiles(transaction);
        }

        /// <summary>
        /// Profiles already in mActiveProfiles are skipped before opening, so calling this again
        /// does not reopen them. A non-profile object gives null from the cast, which
        /// ActivateProfile ignores.
        /// </summary>
        internal void ActivateAllProfiles(Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            foreach (ObjectId profileId in mAlignment.GetProfileIds())
            {
                if (!mActiveProfiles.ContainsKey(profileId))
                {
                    Profile p = (transaction.GetObject(profileId, OpenMode.ForWrite) as Profile);
                    ActivateProfile(p);
                }
            }
        }

        /// <summary>
        /// Null or entity-less profiles are ignored; for a duplicate id the first registered
        /// profile instance stays in place.
        /// </summary>
        internal void ActivateProfile(Profile profile)
        {
            if (profile == null || profile.Entities.Count == 0)
                return;
            if (!mActiveProfiles.ContainsKey(profile.Id))
                mActiveProfiles[profile.Id] = profile;
        }

        /// <summary>
        /// The product is kept for placement even when it is not an IfcAlignment; only an
        /// IfcAlignment also sets mAlignmentIfc and the "Reference Markers" group that reference
        /// markers need.
        /// </summary>
        internal void SetAlignment(IfcProduct alignmentIfc, Vector3d translation)
        {
            mAlignmentProductIfc = alignmentIfc;
            IfcAlignment alignment = alignmentIfc as IfcAlignment;
            if (alignment != null)
            {
                mAlignmentIfc = alignment;
                mGroupReferenceReferents = new GroupedReferents("Reference Markers", alignment);
            }
            mContextTranslation = translation;
        }

        /// <summary>
        /// Builds the starting-station referent, then one referent per station equation, and
        /// finally label referents. Outside IfcAlignment hosts the same data is written as
        /// IfcAnnotation objects with an "ePset_Stationing" property set.
        /// </summary>
        internal void ExportStationing(IfcProduct host, ExportFactory exportFactory, ObjectLog alignmentLog)
        {
            // Label referents are only built when horizontal representation is generated, because
            // their placements and CreateReferenceReferent depend on the horizontal curve.
            bool exportGeometricPoints = !mGenerateHorizontalRepresentation; 

            Alignment alignment = mAlignment;
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction = exportFactory.Transaction;
            DatabaseIfc database = host.Database;
            // Station comparisons below use the IFC database tolerance, so an equation counts as
            // being at the start when its back station is within this distance of StartingStation.
            double ifcTol = database.Tolerance;

            double startingStation = alignment.StartingStation;
            IfcAlignment alignmentIfc = host as IfcAlignment;
            Pset_Stationing stationing = null;
            IfcPropertySet stationPset = null;
            List<ReferentWrapper> points = new List<ReferentWrapper>();

            // Create initial station at start of alignment
            StationEquationWrapper equationWrapper = new StationEquationWrapper(startingStation, startingStation, true);
            // The start entry is added before the equations so it stays first in
            // mStationEquations, which StationWithEquation expects.
            mStationEquations.Add(equationWrapper);
            // May be null when no alignment product or placement has been set, or when placement
            // creation throws.
            IfcObjectPlacement startPlacement = CreateObjectPlacement(startingStation);
            IfcProduct product = null;
            {
                // An IfcAlignment host gets a real STATION referent with Pset_Stationing; any
                // other host gets an annotation tagged "IfcReferent.STATION" that carries the
                // station in a property set.
                if (alignmentIfc != null)
                {
                    IfcReferent alignmentStation = new IfcReferent(alignmentIfc);
                    alignmentStation.PredefinedType = IfcReferentTypeEnum.STATION;
                    alignmentStation.ObjectPlacement = startPlacement;
                    product = alignmentStation;

                    stationing = new Pset_Stationing(alignmentStation);
                    stationing.Station = alignment.StartingStation;
                }
                else
                {
                    // This start annotation is aggregated under the host, while the
                    // station-equation annotations further down are nested.
                    IfcAnnotation referentAnnotation = new IfcAnnotation(database);
                    referentAnnotation.ObjectType = "IfcReferent.STATION";
                    product = referentAnnotation;
                    host.AddAggregated(referentAnnotation);

                    IfcPropertySingleValue ifcStation = new
                        IfcPropertySingleValue(database, "Station", new IfcLengthMeasure(alignment.StartingStation));
                    stationPset = new IfcPropertySet(referentAnnotation, "ePset_Stationing", ifcStation);
                }
            }
            // The GlobalId is hashed from the host GlobalId plus a fixed suffix, so exporting the
            // same alignment again gives the same id for its start referent.
            ObjectLogExport startingStationLog = alignmentLog.AddEntity("StartingStation", product.StepClassName);
            exportFactory.UpdateObjectIfcGlobalIdDeterministic(product,
                ParserIfc.HashGlobalID(host.GlobalId + "StartingStation"),
                startingStationLog);

            // The name is Civil 3D's station text including equations, not the raw number.
            product.Name = alignment.GetStationStringWithEquations(startingStation);
            startingStationLog.LogObject(product);
            // Z is dropped so the plan location can be compared with label positions in
            // IdentifyReferent.
            Point3d planLocation = new Point3d(alignment.StartPoint.X, alignment.StartPoint.Y, 0);
            points.Add(new ReferentWrapper(alignment.StartingStation, planLocation, product));

            // Order station equations
            foreach (StationEquation equation in alignment.StationEquations.OrderBy(x => x.RawStationBack))
            {
                // Every equation is appended, including one at the very start; StationWithEquation
                // returns the first entry within tolerance, so the start entry, which comes first,
                // is the one matched there.
                mStationEquations.Add(new StationEquationWrapper(equation.RawStationBack, equation.StationAhead, equation.EquationType == StationEquationType.Increasing));

                if (stationing != null || stationPset != null)  // Incrementally update alternate station equations
                {
                    // Update start of alignment when station equation is encountered at the beginning of the alignment
                    if (Math.Abs(equation.RawStationBack - alignment.StartingStation) < ifcTol)
                    {
                        // An equation at the start changes the direction and, when it differs, the
                        // displayed value of the start referent instead of adding a second
                        // referent at the same place. Example: start 0, equation back 0 ahead 1000
                        // turns the start Station property into 1000.
                        StationEquationWrapper startEquation = mStationEquations.FirstOrDefault();
                        if (startEquation == null)
                        {
                            startEquation = new StationEquationWrapper(startingStation, equation.StationAhead, equation.EquationType == StationEquationType.Increasing);
                            mStationEquations.Add(startEquation);
                        }
                        else
                            startEquation.IncreasingStation = equation.EquationType == StationEquationType.Increasing;

                        // Pset_Stationing exposes the station directly; the annotation branch
                        // below instead adds and edits plain single-value properties by name.
                        if (stationing != null)
                        {
                            stationing.HasIncreasingStation = (equation.EquationType == StationEquationType.Increasing);
                            // The station value is only rewritten when the equation really changes
                            // it, beyond the database tolerance.
                            if (Math.Abs(equation.StationAhead - startingStation) > ifcTol)
                            {
                                startEquation.StationAhead = equation.StationAhead;
                                IfcPropertySingleValue stationValue = (stationing.FindProperty("Station") as IfcPropertySingleValue);
                                if (stationValue == null)
                                    stationing.Station = equation.StationAhead;
                                else
                                    stationValue.NominalValue = new IfcLengthMeasure(equation.StationAhead);
                            }
                        }
                        else if (stationPset != null)
                        {
                            // The annotation property set starts with only "Station", so
                            // HasIncreasingStation is added here.
                            stationPset.AddProperty(new IfcPropertySingleValue(database, "HasIncreasingStation", equation.EquationType == StationEquationType.Increasing));
                            if (Math.Abs(equation.StationAhead - startingStation) > ifcTol)
                            {
                                startEquation.StationAhead = equation.StationAhead;
                                (stationPset.FindProperty("Station") as IfcPropertySingleValue).NominalValue = new IfcLengthMeasure(equation.StationAhead);
                            }
                        }
                        // Skips the separate equation referent, because the start referent now
                        // carries this equation.
                        continue;
                    }
                }

                // Create station at start of station equation
                IfcObjectPlacement objectPlacement = CreateObjectPlacement(equation.RawStationBack);
                // No referent is made for an equation whose placement could not be built, so such
                // equations also get no entry in the station-point list used for label geometry.
                if (objectPlacement != null)
                {
                    IfcProduct referentStation = null;
                    if (alignmentIfc != null)
                    {
                        IfcReferent alignmentStation = new IfcReferent(alignmentIfc);
                        alignmentStation.PredefinedType = IfcReferentTypeEnum.STATION;
                        alignmentStation.ObjectPlacement = objectPlacement;
                        referentStation = alignmentStation;

                        // The pset records both sides of the equation: Station is the value ahead
                        // and IncomingStation the value back.
                        Pset_Stationing stationEquation = new Pset_Stationing(alignmentStation);
                        stationEquation.Station = equation.StationAhead;
                        stationEquation.IncomingStation = equation.StationBack;
                        stationEquation.HasIncreasingStation = equation.EquationType == StationEquationType.Increasing;
                    }
                    else
                    {
                        IfcAnnotation referentAnnotation = new IfcAnnotation(database);
                        referentAnnotation.ObjectType = "IfcReferent.STATION";
                        referentStation = referentAnnotation;
                        // Annotations for equations are nested under the host, unlike the
                        // aggregated start annotation.
                        host.AddNested(referentAnnotation);

                        IfcPropertySingleValue ifcAheadStation = new
                            IfcPropertySingleValue(database, "Station", new IfcLengthMeasure(equation.StationAhead));
                        IfcPropertySingleValue ifcBackStation = new
                            IfcPropertySingleValue(database, "IncomingStation", new IfcLengthMeasure(equation.StationBack));
                        IfcPropertySingleValue ifcHasIncreasing = new IfcPropertySingleValue(database, "HasIncreasingStation", equation.EquationType == StationEquationType.Increasing);

                        IfcPropertySet equationPset = new IfcPropertySet(referentAnnotation, "ePset_Stationing", ifcAheadStation, ifcBackStation, ifcHasIncreasing);
                    }
                    // The GlobalId includes the station text, so it stays stable across exports as
                    // long as that text does not change.
                    ObjectLogExport referentStationLog = alignmentLog.AddEntity("StationEquation", "IfcReferent");
                    referentStation.Name = alignment.GetStationStringWithEquations(equation.RawStationBack);
                    exportFactory.UpdateObjectIfcGlobalIdDeterministic(referentStation,
                        ParserIfc.HashGlobalID(host.GlobalId + "StationEquation" + referentStation.Name),
                        referentStationLog);

                    double x = 0;
                    double y = 0;
                    // Offset 0 gives the point on the alignment centerline at this raw station,
                    // used later to match label geometry to this referent.
                    alignment.PointLocation(equation.RawStationBack, 0, ref x, ref y);
                    Point3d stationEquationPlanLocation = new Point3d(x, y, 0);
                    points.Add(new ReferentWrapper(equation.RawStationBack, stationEquationPlanLocation, referentStation));
                }
            }

            // Wait until all station points are detected before going through labels
            if (!exportGeometricPoints)
            {
                // Only label types enabled in the export configuration are processed;
                // IsLabelToExport decides this per type.
                IfcInfraExportConfiguration exportConfig = exportFactory.Configuration.Export;

                // Export all alignment station labels as Referents
                foreach (ObjectId subEntityId in alignment.GetAlignmentLabelGroupIds())
                {
                    // Opened for write, since Explode is called on the group later in SetReferent.
                    AlignmentLabelGroup labelGroup = transaction.GetObject(subEntityId, OpenMode.ForWrite) as AlignmentLabelGroup;
                    LabelType labelType = labelGroup.LabelType;

                    if (IsLabelToExport(labelType, exportConfig))
                    {
                        LabelStyle labelStyle = transaction.GetObject(labelGroup.StyleId, OpenMode.ForRead) as LabelStyle;
                        List<ReferentWrapper> referents = new List<ReferentWrapper>();
                        // Station linear labels reuse the start and equation referents built
                        // above, so their exploded geometry is attached to those referents instead
                        // of new ones.
                        if (labelType == LabelType.StationLinearStyleLabel)
                        {
                            referents = points;
                        }
                        else
                        {
                            // Each visible sub-entity becomes one referent or annotation; hidden
                            // ones are skipped entirely.
                            foreach (LabelGroupSubEntity subEntity in labelGroup.SubEntities)
                            {
                                if (subEntity.Visibility)
                                {
                                    ObjectLogExport subEntityLog = alignmentLog.AddEntity("StationLabel", "IfcReferent");

                                    // This is never reassigned here, so labels take the
                                    // referent branch whenever an IfcAlignment host can give one.
                                    string referentEntity = "IfcReferent.REFERENCEMARKER";  // default
                                    // A label style whose mapping is marked as excluded drops the
                                    // label before any IFC object is created for it.
                                    if (labelStyle != null)
                                    {
                                        NominatedMappings mapping = exportFactory.MappingExport.GetAlignmentLabelMapping(labelStyle, subEntityLog);
                                        if (mapping != null)
                                        {
                                            if (mapping.ExcludedForExport())
                                                continue;
                                        }
                                    }

                                    // Detect label station and offset
                                    Point3d labelLocation = subEntity.LabelLocation;
                                    // The station is recovered from where the label is drawn, not
                                    // from label data, by projecting the label location onto the
                                    // alignment.
                                    double labelRawStation = 0;
                                    double labelOffset = 0;
                                    try
                                    {
                                        alignment.StationOffset(labelLocation.X, labelLocation.Y, ref labelRawStation, ref labelOffset);
                                    }
                                    catch
                                    {
                                        subEntityLog.ExceptionMessage = "Failed to detect alignment label station at " + labelLocation.X + ", " + labelLocation.Y;
                                        continue;
                                    }

                                    IfcProduct objectForAnnotation = null;
                                    // CreateReferenceReferent returns null when detectAlignment
                                    // fails, for example when no horizontal curve is set. The
                                    // label is then exported as an annotation.
                                    IfcReferent referent = (referentEntity.ToLower().StartsWith("ifcreferent") && alignmentIfc != null) ? CreateReferenceReferent(labelRawStation) : null;
                                    if (referent != null)
                                    {
                                        // The referent is taken out of the nesting made at
                                        // creation so it can be nested again in station order
                                        // together with the other labels of this group.
                                        if (referent.Nests != null)
                                            referent.Nests.RelatedObjects.Remove(referent);
                                        objectForAnnotation = referent;

                                        // Example: "IfcReferent.REFERENCEMARKER" has '.' at index
                                        // 11, so the substring from index 12 is "REFERENCEMARKER",
                                        // which parses to the enum value; text that does not parse
                                        // is kept as ObjectType.
                                        int objectNameStart = referentEntity.IndexOf('.');
                                        if (objectNameStart > 0)
                                        {
                                            string referentType = referentEntity.Substring(objectNameStart + 1, referentEntity.Length - objectNameStart - 1);
                                            if (Enum.TryParse<IfcReferentTypeEnum>(referentType, out IfcReferentTypeEnum result))
                                            {
                                                referent.PredefinedType = result;
                                            }
                                            else
                                            {
                                                referent.ObjectType = referentType;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        IfcAnnotation referentAnnotation = new IfcAnnotation(database);
                                        referentAnnotation.ObjectType = referentEntity;
                                        objectForAnnotation = referentAnnotation;
                                    }
                                        
                                    try
                                    {
                                        // Name and GlobalId failures are ignored, so the object is
                                        // still exported, only possibly without a name or
                                        // deterministic id.
                                        objectForAnnotation.Name = alignment.GetStationStringWithEquations(labelRawStation);
                                        exportFactory.UpdateObjectIfcGlobalIdDeterministic(objectForAnnotation,
                                            ParserIfc.HashGlobalID(host.GlobalId + labelType.ToString() + objectForAnnotation.Name),
                                            subEntityLog);
                                    }
                                    catch { }

                                    // Referents from CreateReferenceReferent already carry a
                                    // placement; annotations get theirs here.
                                    if (objectForAnnotation.ObjectPlacement == null)
                                        objectForAnnotation.ObjectPlacement = CreateObjectPlacement(labelRawStation);

                                    double x = 0;
                                    double y = 0;
                                    // The centerline point at the label station, not the label
                                    // location, is stored for matching exploded label geometry.
                                    alignment.PointLocation(labelRawStation, 0, ref x, ref y);
                                    Point3d alignmentPoint = new Point3d(x, y, 0);

                                    referents.Add(new ReferentWrapper(labelRawStation, alignmentPoint, objectForAnnotation));
                                }
                            }
                        }
                        if (referents.Count > 0)
                        {
                            // An IfcAlignment host gets one IfcRelNests per label type, named
                            // after the type and ordered by raw station; other hosts aggregate the
                            // objects unordered.
                            if (host is IfcAlignment)
                            {
                                // Nest referents in station order
                                IEnumerable<ReferentWrapper> refs = referents.OrderBy(x => x.mRawStation);
                                new IfcRelNests(host,
                                                refs.Select(x => x.mReferent)) { Name = labelType.ToString() };
                            }
                            else
                            {
                                foreach (IfcProduct obj in referents.Select(x => x.mReferent))
                                    host.AddAggregated(obj);
                            }

                            // Runs after the referents are attached so the exploded label text and
                            // lines can be distributed to the nearest referent.
                            SetReferent(labelGroup, alignment, referents);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only for IFC4X3 and later; the product joins the referent's first IfcRelPositions, which
        /// is created the first time this station is used.
        /// </summary>
        internal void PositionByReferent(IfcProduct product, double rawStation, ExportFactory exportFactory)
        {
            if (mAlignment == null || mGroupReferenceReferents == null)
                return;
            if (product.Database.Release < ReleaseVersion.IFC4X3)  // IfcAlignmentLinearPlacement
                return;
            // Reuses a referent within mTolerance of the station, so products at the same station
            // share one referent and one positions relation.
            IfcReferent referent = CreateOrFindReferenceReferent(rawStation, mGroupReferenceReferents, exportFactory);
            if (referent == null)
                return;

            if (referent.Positions.Count == 0)
            {
                new IfcRelPositions(referent, new IfcProduct[] { product });
                return;
            }
            // Later products are added to the existing relation instead of creating another
            // IfcRelPositions per product.
            referent.Positions.First().RelatedProducts.Add(product);
        }

        /// <summary>
        /// Converts plan coordinates to a raw station and then positions the product as in the
        /// station overload; the offset is computed but not used.
        /// </summary>
        internal void PositionByReferent(IfcProduct product, double easting, double northing, ObjectLogExport log, ExportFactory exportFactory) 
        {
            if (mAlignment == null)
                return;
            if (product.Database.Release < ReleaseVersion.IFC4X3)  // IfcAlignmentLinearPlacement
                return;

            try
            {
                double rawStation = 0;
                double offset = 0;
                bool outOfRange = false;
                // The out-of-range flag lets points beyond the alignment ends be reported rather
                // than thrown.
                mAlignment.StationOffsetAcceptOutOfRange(easting, northing, ref rawStation, ref offset, ref outOfRange);
                // A point outside the alignment is logged on the product and raised as an error
                // event; it is not positioned.
                if(outOfRange)
                {
                    string errorMessage = "Error (Out of Range) computing alignment position " + mAlignment.Name +
                                          " Easting " + easting + " Northing " + northing;
                    log.ErrorMessages.Add(errorMessage);

                    Civil3DEvent.AddErrorEvent(log.IfcGlobalId, errorMessage);
                }
                else
                {
                    // Any exception from the conversion or positioning is swallowed, leaving the
                    // product unpositioned without a log entry.
                    PositionByReferent(product, rawStation, exportFactory);
                }
            }
            catch { }
        }

        // Detect parent alignment for identifying alignment nesting structure
        private IfcAlignment detectAlignment()
        {
            // Returns null until both the IfcAlignment and its horizontal curve exist, which makes
            // every referent creation below a no-op before then.
            IfcAlignment ifcAlcmt = mAlignmentIfc;
            if (ifcAlcmt == null || mAlignmentHorizontalCurve == null)
                return null;

            // When this alignment is decomposed from a parent IfcAlignment, referents are created
            // against the parent.
            if (ifcAlcmt.Decomposes != null)
            {
                if (ifcAlcmt.Decomposes.RelatingObject is IfcAlignment parent)
                    return parent;
            }
            return ifcAlcmt;
        }

        /// <summary>
        /// Uses the "Reference Markers" group from SetAlignment; returns null when it was never
        /// created.
        /// </summary>
        internal IfcReferent CreateOrFindReferenceReferent(double rawStation, ExportFactory exportFactory)
        {
            if (mGroupReferenceReferents == null)
                return null;
            return CreateOrFindReferenceReferent(rawStation, mGroupReferenceReferents, exportFactory);
        }

        /// <summary>
        /// Looks up the group first, so repeated requests for a station within 0.0001 return the
        /// same referent; only a miss creates a new one.
        /// </summary>
        internal IfcReferent CreateOrFindReferenceReferent(double rawStation, GroupedReferents groupedReferents, ExportFactory exportFactory)
        {
            if (detectAlignment() == null)
                return null;
            // The alignment check comes first so that no lookup or creation happens without a
            // horizontal curve.
            IfcReferent referent = groupedReferents.FindReferent(rawStation, mTolerance);
            if (referent != null)
                return referent;
            return CreateReferenceReferent(rawStation, groupedReferents, exportFactory);
        }

        /// <summary>
        /// Builds the referent, moves it into the given group and gives it a deterministic GlobalId
        /// derived from the group.
        /// </summary>
        internal IfcReferent CreateReferenceReferent(double rawStation, GroupedReferents groupedReferents, ExportFactory exportFactory)
        {
            IfcReferent referent = CreateReferenceReferent(rawStation);
            if (referent == null)
                return null;

            // Remove refernt from nest
            IfcRelNests nests = referent.Nests;
            // Only a referent that was nested on creation is inserted into the group, so
            // FindReferent can later return it for the same station.
            if(nests != null)
            {
                nests.RelatedObjects.Remove(referent);
                groupedReferents.InsertReferent(rawStation, referent, mTolerance);
            }

            // Update Name and GlobalId
            if (!String.IsNullOrEmpty(referent.Name))
            {
                // The hash uses mAlignmentIfc, not the parent from detectAlignment, together with
                // the group name and station text; a referent with an empty name keeps its default
                // GlobalId.
                exportFactory.UpdateObjectIfcGlobalIdDeterministic(referent,
                    ParserIfc.HashGlobalID(mAlignmentIfc.GlobalId + groupedReferents.mGroupName + referent.Name),
                    null);
            }
            return referent;
        }

        /// <summary>
        /// Creates a REFERENCEMARKER referent on the detected alignment, named with the station
        /// text and carrying a Pset_Stationing when the station lies on the alignment.
        /// </summary>
        internal IfcReferent CreateReferenceReferent(double rawStation)
        {
            IfcAlignment ifcAlcmt = detectAlignment();
            if (ifcAlcmt == null)
                return null;

            double ifcTol = ifcAlcmt.Database.Tolerance;
            // Stays empty when the station text cannot be produced, for example for a station
            // Civil 3D rejects.
            string rawStationString = "";
            
            try
            {
                rawStationString = mAlignment.GetStationStringWithEquations(rawStation);
            }
            catch { }
            // NaN when the raw station lies outside the alignment range, in which case no
            // Pset_Stationing is added.
            double station = StationWithEquation(rawStation, ifcTol);

            // May be null if placement creation fails; the referent is still created.
            IfcObjectPlacement objectPlacement = CreateObjectPlacement(rawStation);
            // objectPlacement may be an IfcLinearPlacement with IfcAxis2PlacementLinear, which is 
            // used to locate the referent along the alignment

            IfcReferent result = new IfcReferent(ifcAlcmt, objectPlacement, null);

            // Station text such as the one produced above becomes the referent name;
            // CreateReferenceReferent's caller uses this name for the GlobalId.
            result.Name = rawStationString;
            result.PredefinedType = IfcReferentTypeEnum.REFERENCEMARKER;

            // A station outside the alignment range still gets a named referent but no station
            // property.
            if (!double.IsNaN(station))
            {
                Pset_Stationing stationing = new Pset_Stationing(result);
                stationing.Station = station;
            }
            return result;
        }

        /// <summary>
        /// Creates the placement of a point on the alignment at the given raw station
        /// </summary>
        /// <param name="rawStation"></param>
        /// <returns></returns>
        internal IfcObjectPlacement CreateObjectPlacement(double rawStation)
        {
            // Needs the alignment product's placement as the relative placement; returns null
            // without it or when any step throws.
            try
            {
                if (mAlignmentProductIfc == null || mAlignmentProductIfc.ObjectPlacement == null)
                    return null;

                Alignment alignment = this.mAlignment;
                double xx = 0;
                double yy = 0;
                alignment.PointLocation(rawStation, 0, ref xx, ref yy);

                IfcCurve curve = this.mAlignmentHorizontalCurve;
                IfcObjectPlacement relativePlacement = mAlignmentProductIfc.ObjectPlacement;
                DatabaseIfc db = relativePlacement.Database;

                // The Cartesian position is the centerline point at the station shifted by
                // mContextTranslation, with Z fixed at 0.
                IfcAxis2Placement3D refCartestianPlacement = new IfcAxis2Placement3D(
                    new IfcCartesianPoint(db, xx + mContextTranslation.X, yy + mContextTranslation.Y, 0));
                // Releases after IFC4X3_RC2 with a horizontal curve get an IfcLinearPlacement
                // measured along the curve; otherwise a plain local placement at the Cartesian
                // point is used.
                if (db.Release > ReleaseVersion.IFC4X3_RC2 && curve != null)
                {
                    // Distance along the curve is measured from the starting station. Example:
                    // starting station 1000 and raw station 1250 give 250; values within tolerance
                    // of 0 are set to exactly 0.
                    double distAlongCurve = rawStation - alignment.StartingStation;
                    if (Math.Abs(distAlongCurve) < db.Tolerance)
                        distAlongCurve = 0;
                    IfcCurveMeasureSelect measure = new IfcLengthMeasure(distAlongCurve);
                    // Earlier 4x3 releases need a non-negative length measure; later releases
                    // accept a signed length.
                    if (db.Release < ReleaseVersion.IFC4X3_ADD1)
                        measure = new IfcNonNegativeLengthMeasure(distAlongCurve);

                    // Location relative to horizontal curve
                    IfcAxis2PlacementLinear axis2Placement = new IfcAxis2PlacementLinear(
                        new IfcPointByDistanceExpression(measure, curve));
                    // Fixed X and Z axes are used, so the placement is not rotated to follow the
                    // curve direction.
                    axis2Placement.RefDirection = (db.Factory.XAxis);
                    axis2Placement.Axis = (db.Factory.ZAxis);

                    return new IfcLinearPlacement(relativePlacement, axis2Placement)
                    {
                        CartesianPosition = refCartestianPlacement
                    };
                }
                else
                {
                    // Fallback for older releases or when no horizontal curve has been set.
                    return new IfcLocalPlacement(relativePlacement, refCartestianPlacement);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps each label type to its export configuration switch; label types not listed are
        /// never exported.
        /// </summary>
        private bool IsLabelToExport(LabelType labelType, IfcInfraExportConfiguration exportConfig)
        {
            if (labelType == LabelType.StationLinearStyleLabel)
                // Return true as this is the main alignment startStation Referent which is always exported
                return true;
            if (labelType == LabelType.MajorStationLabel)
                return exportConfig.ExportAlignmentMajorStationsAsReferents;
            if (labelType == LabelType.MinorStationLabel)
                return exportConfig.ExportAlignmentMinorStationsAsReferents;
            if (labelType == LabelType.GeometryPointLabel)
                return exportConfig.ExportAlignmentGeometryPointsAsReferents;
            if (labelType == LabelType.ProfilePointLabel)
                return exportConfig.ExportAlignmentProfilePointsAsReferents;
            if (labelType == LabelType.CantCriticalSuperelevationLabel)
                return exportConfig.ExportAlignmentCantCriticalPointsAsReferents;

            return false;
        }

        /// <summary>
        /// Generates the geometry for the referents, which consists of the visible geometry of the Civil3D label groups
        /// </summary>
        private void SetReferent(AlignmentLabelGroup labelGroup, Alignment alignment, List<ReferentWrapper> referents)
        {
            // The database is taken from the first referent, so an empty list returns before
            // anything is exploded.
            if (referents.Count == 0)
                return;

            DatabaseIfc db = referents.First().mReferent.Database;
            DBObjectCollection dbos = new DBObjectCollection();
            // A label group explodes into a single block reference holding the label graphics;
            // only that case is processed, anything else is disposed.
            labelGroup.Explode(dbos);
            if (dbos.Count == 1 && dbos[0] is BlockReference blk)
            {
                // Explode it again
                dbos.Clear();
                blk.Explode(dbos);

                // To represent curves
                List<Curve> curves = new List<Curve>();

                // To represent text
                foreach (DBObject dbo in dbos)
                {
                    try
                    {
                        if (dbo is MText mText)
                        {
                            string text = mText.Text;
                            Point3d location = mText.Location;
                            Point3d alignmentPoint = new Point3d(0, 0, 0);
                            // Each text is assigned to the referent whose stored plan point is
                            // nearest to the text location.
                            ReferentWrapper host = IdentifyReferent(mText.Location, alignment, referents, ref alignmentPoint);
                            if (host == null)
                                continue;
                            // The label text replaces the station-string name; the GlobalId was
                            // already derived from the earlier name.
                            host.mReferent.Name = text;

                            // Text position is stored relative to the centerline point of the
                            // matched referent, not in world coordinates.
                            IfcCartesianPoint pt = new IfcCartesianPoint(db, location.X - alignmentPoint.X, location.Y - alignmentPoint.Y, 0);
                            Vector3d xAxis = Vector3d.XAxis;
                            // The text direction is the X axis turned by the MText rotation around
                            // Z.
                            xAxis = xAxis.RotateBy(mText.Rotation, Vector3d.ZAxis);
                            IfcDirection f = new IfcDirection(db, xAxis.X, xAxis.Y, xAxis.Z);
                            IfcAxis2Placement3D placement = new IfcAxis2Placement3D(pt, db.Factory.ZAxis, f);
                            // Extent uses the actual drawn width and height of the text.
                            IfcPlanarExtent extent = new IfcPlanarExtent(db, mText.ActualWidth, mText.ActualHeight);
                            // Maps the MText attachment point to the IFC box alignment for the
                            // text literal.
                            IfcBoxAlignment align = convertAlignment(mText.Attachment);
                            IfcTextLiteralWithExtent t = new IfcTextLiteralWithExtent(text, placement, IfcTextPath.LEFT, extent, align);
                            host.mTextLiterals.Add(t);
                        }
                        else if (dbo is Curve c)
                        {
                            // Curves are collected for a second pass and skip the dispose at the
                            // end of this loop because they are used and disposed later.
                            curves.Add(c);
                            continue;
                        }
                        else if (dbo is BlockReference bkr)
                        {
                            // Nested blocks are exploded one level; their curves are collected and
                            // all other nested objects disposed.
                            DBObjectCollection nestedObjects = new DBObjectCollection();
                            bkr.Explode(nestedObjects);
                            foreach (DBObject nestedObject in nestedObjects)
                            {
                                if (nestedObject is Curve nestedCurve)
                                    curves.Add(nestedCurve);
                                else
                                    nestedObject.Dispose();
                            }
                        }
                    }
                    catch { }

                    dbo.Dispose();
                }

                // Process crosses
                foreach (Curve c in curves)
                {
                    // A curve is matched to a referent by its start point only.
                    Point3d location = c.StartPoint;
                    Point3d alignmentPoint = new Point3d(0, 0, 0);
                    // Example: with referents at plan points (0,0) and (100,0), a line starting at
                    // (98,3) goes to the second referent and is stored relative to that referent's
                    // centerline point.
                    ReferentWrapper host = IdentifyReferent(location, alignment, referents, ref alignmentPoint);
                    if (host != null)
                    {
                        switch (c)
                        {
                            // A line becomes a two-point indexed polycurve with both ends relative
                            // to the referent point and Z set to 0.
                            case Line ln:
                                {
                                    List<Tuple<double, double, double>> l
                                        = new List<Tuple<double, double, double>>();
                                    l.Add(new Tuple<double, double, double>(ln.StartPoint.X - alignmentPoint.X,
                                                                            ln.StartPoint.Y - alignmentPoint.Y, 0));
                                    l.Add(new Tuple<double, double, double>(ln.EndPoint.X - alignmentPoint.X,
                                                                            ln.EndPoint.Y - alignmentPoint.Y, 0));
                                    IfcCartesianPointList3D lst = new IfcCartesianPointList3D(db, l);
                                    host.mCurves.Add(new IfcIndexedPolyCurve(lst));
                                }
                                break;
                            // A circle keeps its radius with its center moved into
                            // referent-relative coordinates.
                            case Circle ci:
                                {
                                    IfcCircle cIfc = new IfcCircle(new IfcAxis2Placement3D(
                                        new IfcCartesianPoint(db,
                                            ci.Center.X - alignmentPoint.X, ci.Center.Y - alignmentPoint.Y, 0)), ci.Radius);
                                    host.mCurves.Add(cIfc);
                                }
                                break;
                            // Arcs, polylines and other curve types are not converted.
                            default:
                                break;
                        }
                        // Dispose
                        c.Dispose();
                    }
                }

                // Dispose again
                blk.Dispose();
            }
            else
            {
                // Exploded objects that are not a single block reference are disposed without
                // producing geometry.
                foreach (DBObject dbo in dbos)
                    dbo.Dispose();
            }


            // Create IfcRepresentation and set for all referents
            foreach (ReferentWrapper referent in referents)
            {
                // Text literals and curves of one referent are combined into one 2D annotation
                // shape.
                List<IfcRepresentationItem> items = new List<IfcRepresentationItem>();
                items.AddRange(referent.mTextLiterals);
                items.AddRange(referent.mCurves);
                // Referents that received no text or curves keep whatever representation they had.
                if (items.Count != 0)
                {
                    // All label shapes use the Annotation subcontext.
                    var context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Annotation);
                    var product = referent.mReferent;
                    IfcShapeRepresentation repn = new IfcShapeRepresentation(context, items, ShapeRepresentationType.Annotation2D);
                    product.Representation = new IfcProductDefinitionShape(repn);
                }
            }
        }

        private ReferentWrapper IdentifyReferent(Point3d location, Alignment alignment, List<ReferentWrapper> referents,
            ref Point3d alignmentPoint)
        {
            // Linear nearest search over the plan points; on the first equal distance the earlier
            // referent wins because only strictly smaller distances replace it. An empty list
            // throws inside and returns null.
            try
            {
                // Identify alignment to be added to
                ReferentWrapper closest = referents.First();
                double distance = closest.mReferentPoint.DistanceTo(location);
                // The first referent is already the starting candidate, so it is skipped here.
                foreach (ReferentWrapper referent in referents.Skip(1))
                {
                    double d = referent.mReferentPoint.DistanceTo(location);
                    if (d < distance)
                    {
                        closest = referent;
                        distance = d;
                    }
                }
                double x = 0;
                double y = 0;
                // The point returned is recomputed from the referent's station on the centerline,
                // which matches the stored point for referents built in this file.
                alignment.PointLocation(closest.mRawStation, 0, ref x, ref y);
                alignmentPoint = new Point3d(x, y, 0);
                return closest;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Baseline attachment points map to the Bottom alignments; any other value, such as bottom
        /// attachment points, falls back to MiddleCenter.
        /// </summary>
        private IfcBoxAlignment convertAlignment(AttachmentPoint point)
        {
            switch (point)
            {
                case AttachmentPoint.MiddleCenter:
                    return IfcBoxAlignment.MiddleCenter;
                case AttachmentPoint.TopLeft:
                    return IfcBoxAlignment.TopLeft;
                case AttachmentPoint.TopCenter:
                    return IfcBoxAlignment.TopCenter;
                case AttachmentPoint.TopRight:
                    return IfcBoxAlignment.TopRight;
                case AttachmentPoint.MiddleLeft:
                    return IfcBoxAlignment.MiddleLeft;
                case AttachmentPoint.MiddleRight:
                    return IfcBoxAlignment.MiddleRight;
                case AttachmentPoint.BaseLeft:
                    return IfcBoxAlignment.BottomLeft;
                case AttachmentPoint.BaseCenter:
                    return IfcBoxAlignment.BottomCenter;
                case AttachmentPoint.BaseRight:
                    return IfcBoxAlignment.BottomRight;
                default:
                    return IfcBoxAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Converts a raw station into the displayed station using the station equations recorded
        /// by ExportStationing, or returns NaN outside the alignment.
        /// </summary>
        private double StationWithEquation(double rawStation, double tol)
        {
            // Check Station is within alignment
            if (rawStation + tol < mAlignment.StartingStation || rawStation > mAlignment.EndingStation + tol)
                return double.NaN;

            // No station equations so return rawStation
            if (mStationEquations.Count == 0)
                return rawStation;

            // Search for appropriate station
            StationEquationWrapper station = mStationEquations.First();
            // Walks the ordered entries and keeps the last one at or before the station; an entry
            // within tolerance returns its StationAhead directly.
            foreach (StationEquationWrapper item in mStationEquations)
            {
                // The first entry past the station ends the search, which relies on ascending raw
                // station order.
                if (item.RawStation > rawStation + tol)
                    break;
                if (Math.Abs(item.RawStation - rawStation) < tol)
                    return item.StationAhead;
                else
                    station = item;
            }
            // Example: entries (raw 0, ahead 0) and (raw 100, ahead 200), both increasing; raw 150
            // gives 200 + (150 - 100) = 250. With the second decreasing and ahead 500, raw 150
            // gives 500 - 50 = 450.
            double result = station.StationAhead + (station.IncreasingStation ? 1 : -1) *
                (rawStation - station.RawStation);
            // Rounding follows the tolerance. Example: 0.0001 gives Log10 = -4, so 1 - (-4) = 5
            // decimal places; 0.001 gives 4. A tolerance of 10 or more gives 0 or less and is set
            // to 5.
            int decimalPlacesDegree = 1 - (int)Math.Floor(Math.Log10(tol));
            if (decimalPlacesDegree <= 0)
                decimalPlacesDegree = 5;
            // Rounding removes floating-point noise from the subtraction, so the Pset_Stationing
            // value matches the expected decimals.
            return Math.Round(result, decimalPlacesDegree);
        }
    }
}
