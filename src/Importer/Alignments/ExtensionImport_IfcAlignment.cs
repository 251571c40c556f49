/*
 * Brings an IFC alignment into a Civil 3D drawing as an Alignment. It reuses one imported earlier
 * under the same GlobalId or one shared from an already built horizontal, and otherwise creates a
 * new one with the drawing's default layer and styles. DocumentImportAlignment drives the
 * sequence: find or create, map the source curve in the factory, build horizontal geometry, then
 * stationing, profiles, cant and design speeds. Creation or horizontal failures return null, while
 * the later steps log their errors through Civil3DEvent and carry on. SetStationing turns STATION
 * referents into station equations with GetDistance's help, and upgrade rewrites a legacy 2D
 * horizontal in the segment-based form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.ExtensionMethods;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Autodesk.Civil.ApplicationServices;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Alignments
{
    /// <summary>
    /// Extension methods on IFC alignment entities, called with the shared ImportFactory that holds
    /// the document, tolerances, entity repository and configuration for the whole import.
    /// </summary>
    public static class ExtensionImport_IfcAlignment
    {

        /// <summary>
        /// Import an IFC alignment.
        /// </summary>
        /// <param name="alignmentIfc">Ifc alignment.</param>
        /// <param name="contextTransform">Context transform.</param>
        /// <param name="alignmentWrapper">Alignment wrapper.</param>
        /// <param name="importFactory">Import factory.</param>
        /// <returns>Alignment.</returns>
        internal static Alignment DocumentImportAlignment(this IfcAlignment alignmentIfc, Matrix3d contextTransform, IfcAlignmentWrapper alignmentWrapper, ImportFactory importFactory)
        {
            // The wrapper inputs give the fallback alignment type and the optional site used when
            // a new alignment is created.
            ProductInputs alignmentProductWrapperInput = alignmentWrapper.mImportInputs;

            ImportEntityRepository importEntity = importFactory.mImportEntityRepository;
            CivilDocument doc = importFactory.CivilDocument;
            double tol = importFactory.GeometryDeviationTolerance;
            // Only the first nested horizontal is used; it is null when the alignment nests none,
            // which leaves the name unchanged and skips horizontal geometry below.
            IfcAlignmentHorizontal horizontalIfc = alignmentIfc.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentHorizontal>().FirstOrDefault();
            String alignmentName = alignmentIfc.Name;
            // The horizontal's name is a fallback only when the alignment's own name is null or
            // empty.
            if (String.IsNullOrEmpty(alignmentName) && (horizontalIfc != null))
                alignmentName = horizontalIfc.Name;

            // The first nested cant, if any, both makes Transition the default type for a new
            // alignment and triggers the cant import near the end.
            IfcAlignmentCant cant = alignmentIfc.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentCant>().FirstOrDefault();

            // A non-null result means this GlobalId was imported before, so the existing object is
            // updated in place rather than a second alignment created.
            Alignment alignment = importFactory.mImportEntityRepository.IdentifyPreviousImport<Alignment>(alignmentIfc.GlobalId);

            if (alignment != null)
            {
                if (horizontalIfc != null)
                    importFactory.LogAlignment(horizontalIfc, alignment);

                if (!String.IsNullOrEmpty(alignmentName))
                {
                    // The compare is case-sensitive, so "Main" and "MAIN" count as different and
                    // trigger a rename; the new name is made unique against the names already in
                    // mAlignmentNames.
                    int compare = String.Compare(alignment.Name, alignmentName, false);
                    if (compare != 0)
                        alignment.Name = importEntity.GenerateUniqueName(alignmentName, alignmentIfc.GlobalId, importEntity.mAlignmentNames);
                }
            }
            else
            {
                // AlignmentFromShared can hand back an alignment already built from an equivalent
                // horizontal within tol, so identical geometry is not created twice.
                alignment = importFactory.AlignmentFromShared(horizontalIfc, tol);
                if (alignment != null)
                {
                    // Clearing the horizontal skips the geometry block further down, while
                    // stationing, profiles, cant and design speeds still run on the shared
                    // alignment.
                    horizontalIfc = null; // since it's already been imported we don't want to re-import alignment
                }
                else
                {
                    // The unique name is made here so that Alignment.Create below receives a name
                    // that does not collide with one already recorded in mAlignmentNames.
                    alignmentName = importEntity.GenerateUniqueName(alignmentName, alignmentIfc.GlobalId, importEntity.mAlignmentNames);

                    //Alignment settings for new alignment
                    ObjectId alignmentLayerId = doc.Settings.DrawingSettings.ObjectLayerSettings.GetObjectLayerSetting(SettingsObjectLayerType.Alignment).LayerId;
                    // The display style and label set are looked up by the names held in the
                    // drawing's alignment settings, so new alignments follow the drawing defaults.
                    SettingsAlignment settingsAlignment = doc.Settings.GetSettings<SettingsAlignment>();
                    ObjectId displayStyleId = doc.Styles.AlignmentStyles[settingsAlignment.StyleSettings.AlignmentStyle.Value];
                    ObjectId labelSetStyleId = doc.Styles.LabelSetStyles.AlignmentLabelSetStyles[settingsAlignment.StyleSettings.AlignmentLabelSet.Value];
                    // Type precedence is: ObjectType parsed as an AlignmentType name, else
                    // Transition when a cant exists, else the wrapper's type. For example, an
                    // empty ObjectType with a cant gives Transition, and without a cant gives the
                    // wrapper's type.
                    AlignmentType alignmentType = alignmentProductWrapperInput.TypeAlignment;

                    AlignmentType parsedAlignmentType = AlignmentType.Undefined;
                    // Enum.TryParse here is case-sensitive and returns false for a null
                    // ObjectType, which falls through to the cant rule.
                    if (Enum.TryParse<AlignmentType>(alignmentIfc.ObjectType, out parsedAlignmentType))
                    {
                        alignmentType = parsedAlignmentType;
                    }
                    else
                    {
                        if (cant != null)
                        {
                            //by default we set it to transition unless we are explicitly told it's not (using alignment.ObjectType)
                            alignmentType = AlignmentType.Transition;
                        }
                    }

                    // ObjectId.Null is passed when no site is given, so the alignment is then
                    // created without a site.
                    ObjectId siteId = ObjectId.Null;
                    if (alignmentProductWrapperInput.Site != null)
                        siteId = importFactory.mImportEntityRepository.GetSiteId(alignmentProductWrapperInput.Site);

                    ObjectId alignmentId = Alignment.Create(doc, alignmentName, siteId, alignmentLayerId, displayStyleId, labelSetStyleId, alignmentType);
                    if (alignmentId == ObjectId.Null) // creation of alignment didn't succeed
                    {
                        // processing event
                        Civil3DEvent.AddErrorEvent(alignmentIfc, "Alignment creation error");
                        return null; // skip to next alignment
                    }


                    // Opened for write because naming, geometry, stationing and design speeds are
                    // all changed on this object below.
                    alignment = alignmentId.GetObject(OpenMode.ForWrite) as Alignment; // upgrade open
                }
            }
            // Runs on all three paths (previous import, shared, newly created), so the factory
            // always gets a curve-to-alignment mapping for this IFC alignment.
            StoreAlignmentInFactory(alignmentIfc, alignment, importFactory);
            importFactory.FinishObjectImport(alignment, alignmentIfc, false);

            if (horizontalIfc != null)
            {
                try
                {
                    // setAlignment builds the horizontal entities. If it throws, null is returned
                    // and nothing here erases the alignment that was already created or reused.
                    horizontalIfc.setAlignment(alignment, contextTransform, alignmentProductWrapperInput, importFactory);

                    importFactory.LogAlignment(horizontalIfc, alignment);

                    importFactory.FinishObjectImport(alignment, horizontalIfc, false);
                }
                catch (System.Exception ex)
                {
                    // processing event
                    Civil3DEvent.AddErrorEvent(alignmentIfc, horizontalIfc, "Horizontal Alignment creation error : " + ex.Message);
                    return null; // skip to next alignment
                }
            }
            try
            {
                // Stationing comes after the horizontal geometry because it reads StartPoint,
                // EndPoint and PointLocation from the built alignment.
                alignmentIfc.SetStationing(alignment, contextTransform, importFactory);
            }
            catch(System.Exception ex) 
            {
                Civil3DEvent.AddErrorEvent(alignmentIfc, ex.Message);
            }

            // The context transform's scale is passed to each profile so vertical lengths match
            // the horizontal.
            double scale = contextTransform.GetScale();
            // Every nested vertical is tried; one failing profile is logged and the loop moves to
            // the next one.
            foreach (IfcAlignmentVertical item in alignmentIfc.Extract<IfcAlignmentVertical>())
            {
                try
                {
                    ImportExtension_IfcAlignmentVertical.CreateProfile(item, alignment, importFactory, scale);
                }
                catch (System.Exception ex)
                {
                    // processing event
                    Civil3DEvent.AddErrorEvent(alignmentIfc, item, "Profile Creation error : " + ex.Message);
                    continue; // skip to next profile
                }
            }
            if (cant != null)
            {
                try
                {
                    ImportExtension_IfcAlignmentCant.Import(cant, alignment, doc);
                }
                catch (System.Exception ex)
                {
                    // processing event
                    Civil3DEvent.AddErrorEvent(alignmentIfc, cant, "Cant Creation error : " + ex.Message);
                }
            }

            try
            {
                // Design speed failures are logged only, so the alignment is still returned.
                SetDesignSpeed(alignmentIfc, alignment, importFactory.CivilDocument);
            }
            catch (Exception ex)
            {
                Civil3DEvent.AddErrorEvent(alignmentIfc, ex.Message);
            }

            // Update runs once, after every step has changed the alignment.
            alignment.Update();
            return alignment;
        }

        /// <summary>
        /// Finds the IFC curve that represents this alignment and registers it against the Civil 3D
        /// alignment. The search order is a composite curve on the alignment, then one on its first
        /// horizontal, then the base of a gradient curve, and then the base of a gradient curve
        /// under a segmented reference curve. MapAlignment is called even when nothing matches,
        /// with a null curve.
        /// </summary>
        private static void StoreAlignmentInFactory(IfcAlignment alignmentIfc, Alignment alignment, ImportFactory factory)
        {
            List<IfcRepresentationItem> items = new List<IfcRepresentationItem>();
            if (alignmentIfc.Representation != null)
                items.AddRange(alignmentIfc.Representation.Representations.SelectMany(x => x.Items));

            IfcCompositeCurve compCurv = items.OfType<IfcCompositeCurve>().FirstOrDefault();
            if (compCurv == null) // maybe geometry is held by the horizontal alignment
            {
                IfcAlignmentHorizontal horiz = alignmentIfc.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentHorizontal>().FirstOrDefault();
                if (horiz != null && horiz.Representation != null)
                {
                    // Items are appended rather than replaced, so the later searches cover both
                    // the alignment's and the horizontal's representation items.
                    items.AddRange(horiz.Representation.Representations.SelectMany(x => x.Items));
                }
                compCurv = items.OfType<IfcCompositeCurve>().FirstOrDefault();
            }
            if (compCurv == null) // maybe horizontal describes all geometry (Tekla)
            {
                IfcGradientCurve gradCurv = items.OfType<IfcGradientCurve>().FirstOrDefault();
                if (gradCurv == null) // maybe segment of haul road (Bentley)
                {
                    IfcSegmentedReferenceCurve segRefCurv = items.OfType<IfcSegmentedReferenceCurve>().FirstOrDefault();
                    if (segRefCurv != null)
                        gradCurv = segRefCurv.BaseCurve as IfcGradientCurve;
                }
                if (gradCurv != null)
                    compCurv = gradCurv.BaseCurve as IfcCompositeCurve;
            }
            factory.MapAlignment(compCurv, alignment);
        }

        /// <summary>
        /// Set alignment station from Pset_Stationing properties.
        /// </summary>
        /// <param name="alignmentIfc">Ifc alignment.</param>
        /// <param name="alignment">Alignment.</param>
        /// <param name="contextTransform">Context transform.</param>
        internal static void SetStationing(this IfcAlignment alignmentIfc, Alignment alignment, Matrix3d contextTransform, ImportFactory importFactory)
        {
            // Tolerance comes from the IFC database and is used both for point coincidence and for
            // equation redundancy checks.
            double tol = alignmentIfc.Database.Tolerance;
            double scale = contextTransform.GetScale();

            // horizontal alignment
            Point2d location = alignment.ReferencePoint;
            // The reference point is moved to the start of the alignment unless it is already
            // within tolerance of it, and then gets station 0.
            Point2d start = new Point2d(alignment.StartPoint.X, alignment.StartPoint.Y);
            double dist = location.GetDistanceTo(start);
            double station = 0;
            if (dist > tol)
            {
                if(alignment.StartPoint.DistanceTo(alignment.EndPoint) < tol)
                {
                    // if start and end are coincident we move reference point along alignment to avoid error
                    station = 0.001;
                    double tx = 0;
                    double ty = 0;
                    alignment.PointLocation(alignment.StartingStation + station, 0, ref tx, ref ty);
                    alignment.ReferencePoint = new Point2d(tx, ty);
                }
                else
                    alignment.ReferencePoint = start;
            }
            // This is set even when the reference point did not move, so stationing always
            // restarts from 0 before any equations are applied.
            alignment.ReferencePointStation = station;

            // remove existing station equations
            int numEquations = alignment.StationEquations.Count;
            // Removal goes from the highest index down so that the remaining indices stay valid;
            // with 3 equations it removes 2, then 1, then 0.
            foreach(int i in Enumerable.Range(0, numEquations).Reverse().ToList())
                alignment.StationEquations.Remove(i);

            // create from station equations
            List<IfcReferent> referents = alignmentIfc.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcReferent>().Where(x => x.PredefinedType == IfcReferentTypeEnum.STATION).ToList();
            // With no STATION referents the alignment keeps plain stationing from the reference
            // point set above.
            if (referents.Count == 0)
                return;

            List<StationEquationDefinition> equations = new List<StationEquationDefinition>();

            foreach (IfcReferent referentIfc in referents)
            {
                // Referents without a Pset_Stationing are skipped, as are those whose Station is
                // missing or is not a measure value.
                IfcPropertySet pset = referentIfc.FindPropertySet("Pset_Stationing") as IfcPropertySet;
                if (pset == null)
                    continue;
                // Distance along the alignment is worked out from the referent's placement before
                // its properties are read.
                double distance = GetDistance(referentIfc, alignment, contextTransform, importFactory);
                {
                    IfcPropertySingleValue stationProperty = pset.FindProperty("Station") as IfcPropertySingleValue;
                    if (stationProperty == null)
                        continue;
                    IfcMeasureValue mv = stationProperty.NominalValue as IfcMeasureValue;
                    if (mv == null)
                        continue;
                    // Without a unit on the property, the value is treated as a length and scaled
                    // like the rest of the geometry.
                    double stationAhead = mv.Measure * scale; // Station unit always defaults to 1 m
                    if (stationProperty.Unit is IfcNamedUnit namedUnit)
                    {
                        double factor = namedUnit.SIFactor();
                        // With a named unit, the value is converted to metres by its SI factor and
                        // then into feet for feet drawings. For example, a value of 1 with factor
                        // 1000 becomes 1000 in a metre drawing.
                        stationAhead = mv.Measure * factor * (importFactory.mDrawingUnitType == DrawingUnitType.Feet ? 1 / IfcUnitAssignment.FeetToMetre : 1); 
                    }

                    // With no usable IncomingStation, the station back equals the station ahead.
                    double stationBack = stationAhead;
                    IfcPropertySingleValue incomingProperty = pset.FindProperty("IncomingStation") as IfcPropertySingleValue;
                    if (incomingProperty != null)
                    {
                        mv = incomingProperty.NominalValue as IfcMeasureValue;
                        if (mv != null)
                        {
                            stationBack = mv.Measure * scale;
                            if (incomingProperty.Unit is IfcNamedUnit incomingUnit)
                            {
                                double factor = incomingUnit.SIFactor();
                                stationBack = mv.Measure * factor * (importFactory.mDrawingUnitType == DrawingUnitType.Feet ? 1 / IfcUnitAssignment.FeetToMetre : 1);
                            }
                        }
                    }

                    StationEquationDefinition equation = new StationEquationDefinition(distance, stationAhead, stationBack);
                    IfcPropertySingleValue increasingProperty = pset.FindProperty("HasIncreasingStation") as IfcPropertySingleValue;
                    if (increasingProperty != null)
                    {
                        IfcBoolean boolValue = increasingProperty.NominalValue as IfcBoolean;
                        // Only an explicit false makes the equation Decreasing; a missing or
                        // non-boolean value leaves the default Increasing.
                        if (boolValue != null && boolValue.Boolean == false)
                        {
                            equation.StationEquationType = StationEquationType.Decreasing;
                        }
                    }
                    equations.Add(equation);
                }
            }

            // add station equations
            if (equations.Count > 0)
            {
                // Sorting by distance is required because the redundancy check compares each
                // equation with the one before it along the alignment.
                equations = equations.OrderBy(x => x.mDistance).ToList();
                double previousDist = 0;
                double previousStationAhead = 0;
                for (int i = 0; i < equations.Count; i++)
                {
                    StationEquationDefinition equation = equations[i];

                    // This case applies only to the first equation after sorting, at a distance
                    // within tolerance of zero from the start.
                    if (i == 0 && Math.Abs(equation.mDistance) < tol)
                    {
                        // if first station equation is coincident (distance ~= 0) with reference point
                        // we set the reference point station ahead and avoid losing station equation
                        alignment.ReferencePointStation = equation.mStationAhead;

                        if (equation.StationEquationType == StationEquationType.Decreasing) // we have to add Decreasing station equation at reference point
                            alignment.StationEquations.Add(alignment.StartingStation, equation.mStationAhead, StationEquationType.Decreasing);
                    }
                    else
                    {
                        // a station equation might be redundant compared to the previous
                        // a redundant station equation can be skipped
                        double previousStationBack = previousStationAhead + equation.mDistance - previousDist;
                        // The prediction assumes stationing continues from the last equation. For
                        // example, previous distance 100 with station ahead 1100 and this distance
                        // 250 predict 1250, so a station ahead of 1250 adds nothing. For the first
                        // equation the previous values are 0, so a station ahead equal to its
                        // distance is redundant.
                        double diff = Math.Abs(equation.mStationAhead - previousStationBack);
                        // Redundant equations are dropped only when the import configuration asks
                        // for it; otherwise every one is added.
                        if( importFactory.Configuration.Import.IgnoreRedundantStationEquations && diff < tol)
                        {
                            continue;
                        }

                        try
                        {
                            // Distances are measured from the alignment start, so StartingStation
                            // is added to get the raw station Civil 3D expects; a rejected
                            // equation is logged and the rest are still tried.
                            alignment.StationEquations.Add(equation.mDistance + alignment.StartingStation, equation.mStationAhead, equation.StationEquationType);
                        }
                        catch
                        {
                            Civil3DEvent.AddErrorEvent(alignmentIfc, "Problem setting Station Equation for station ahead " + equation.mStationAhead.ToString());
                        }
                    }
                    // A skipped equation never reaches this point, but because it matched the
                    // prediction, the previous values stay consistent for the next comparison.
                    previousStationAhead = equation.mStationAhead;
                    previousDist = equation.mDistance;
                }
            }
        }

        /// <summary>
        /// Returns where a referent lies along the alignment. A linear placement gives the distance
        /// from its DistanceAlong measure, scaled by the context transform; any other placement is
        /// turned into a drawing point and projected onto the alignment.
        /// </summary>
        private static double GetDistance(IfcReferent referent, Alignment alignment, Matrix3d contextTransform, ImportFactory importFactory)
        {
            IfcObjectPlacement placement = referent.ObjectPlacement;

            // linear placement (curve length based)
            IfcLinearPlacement linearPlacement = placement as IfcLinearPlacement;
            if (linearPlacement != null)
            {
                IfcAxis2PlacementLinear axis2Placement = linearPlacement.RelativePlacement;
                IfcPointByDistanceExpression byDistanceExpression = axis2Placement.Location;

                double x = 0;
                double scale = contextTransform.GetScale(); // Alignment is a global attribute in IFC
                IfcCurveMeasureSelect distanceAlong = byDistanceExpression.DistanceAlong;
                IfcNonNegativeLengthMeasure nonNegativeLengthMeasure = distanceAlong as IfcNonNegativeLengthMeasure;
                if (nonNegativeLengthMeasure != null)
                {
                    x = nonNegativeLengthMeasure.Measure;
                }
                else
                {
                    IfcLengthMeasure lengthMeasure = distanceAlong as IfcLengthMeasure;
                    if (lengthMeasure != null)
                    {
                        x = lengthMeasure.Measure;
                    }
                    else
                    {
                        // An unsupported measure is logged and x stays 0, so the referent is
                        // treated as lying at distance 0.
                        Civil3DEvent.AddErrorEvent(axis2Placement.ToString(), "Parametric placement not implemented yet " + byDistanceExpression.ToString());
                    }
                }
                return x * scale;
            }

            Matrix3d matrix = placement.Matrix(importFactory);

            // The context transform is applied over the placement matrix so the origin lands in
            // drawing coordinates before projection.
            Matrix3d transform = contextTransform.PostMultiplyBy(matrix);
            Point3d pos = transform.CoordinateSystem3d.Origin;
            double dist = 0;
            double offset = 0;
            // StationOffset fills dist with the alignment's station at the projected point; the
            // offset is not used.
            alignment.StationOffset(pos.X, pos.Y, ref dist, ref offset);
            return dist;
        }

        /// <summary>
        /// Reads DesignSpeed values from nested SPEEDEVENT annotations and adds them to the
        /// alignment as design speeds. Each value is converted from its own unit, or else the
        /// project's velocity unit (km/h when the project has none), into the drawing's speed unit.
        /// Each value is placed at the smallest linear distance among the annotation's referents.
        /// </summary>
        internal static void SetDesignSpeed(this IfcAlignment alignmentIfc, Alignment alignment, CivilDocument doc)
        {
            List<System.Tuple<double, double>> speedValues = new List<System.Tuple<double, double>>();
            double tol = alignmentIfc.Database.Tolerance;

            //create a derived unit here but check in the file given defines a 'DESIGNSPEED' derived unit
            SpeedUnitType drawingUnit = doc.Settings.DrawingSettings.AmbientSettings.Speed.Unit.Value;
            DatabaseIfc db = alignmentIfc.Database;
            IfcDerivedUnit unitFromDrawing = null;
            // Builds the drawing's speed unit as an IFC derived unit (length to the power 1, time
            // to the power -1) so its SI factor can be compared with the file's unit.
            switch (drawingUnit)
            {
                case SpeedUnitType.KilometerPerHour:
                    IfcDerivedUnitElement kmPl = new IfcDerivedUnitElement(new IfcSIUnit(db, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.KILO, IfcSIUnitName.METRE), 1);
                    IfcDerivedUnitElement hrPl = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.HOUR), -1);
                    unitFromDrawing = new IfcDerivedUnit(kmPl, hrPl, IfcDerivedUnitEnum.LINEARVELOCITYUNIT);
                    break;
                case SpeedUnitType.MilePerHour:
                    IfcDerivedUnitElement milePl = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.MILE), 1);
                    IfcDerivedUnitElement hrPl2 = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.HOUR), -1);
                    unitFromDrawing = new IfcDerivedUnit(milePl, hrPl2, IfcDerivedUnitEnum.LINEARVELOCITYUNIT);
                    break;
                case SpeedUnitType.MeterPerSecond:
                    IfcDerivedUnitElement mPl = new IfcDerivedUnitElement(new IfcSIUnit(db, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.NONE, IfcSIUnitName.METRE), 1);
                    IfcDerivedUnitElement secPl = new IfcDerivedUnitElement(new IfcSIUnit(db, IfcUnitEnum.TIMEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.SECOND), -1);
                    unitFromDrawing = new IfcDerivedUnit(mPl, secPl, IfcDerivedUnitEnum.LINEARVELOCITYUNIT);
                    break;
                case SpeedUnitType.Knot:
                    IfcDerivedUnitElement nauticalMilePl = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.NAUTICALMILE), 1);
                    IfcDerivedUnitElement hrPl3 = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.HOUR), -1);
                    unitFromDrawing = new IfcDerivedUnit(nauticalMilePl, hrPl3, IfcDerivedUnitEnum.LINEARVELOCITYUNIT);
                    break;
                default:
                    break;
            }
            IfcDerivedUnit designSpeedUnit = null;
            // The project's linear velocity unit, if one is assigned, is the default for
            // properties that carry no unit of their own.
            IfcUnitAssignment unitAssignment = db.Project.UnitsInContext;
            if (unitAssignment != null)
                designSpeedUnit = unitAssignment[IfcDerivedUnitEnum.LINEARVELOCITYUNIT];
            // Use default design speed if design speed not specified
            if (designSpeedUnit == null)
            {
                IfcDerivedUnitElement mPl = new IfcDerivedUnitElement(new IfcSIUnit(db, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.KILO, IfcSIUnitName.METRE), 1);
                IfcDerivedUnitElement hrPl = new IfcDerivedUnitElement(db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.HOUR), -1);
                designSpeedUnit = new IfcDerivedUnit(mPl, hrPl, IfcDerivedUnitEnum.LINEARVELOCITYUNIT);
            }

            List<IfcAnnotation> annotations = alignmentIfc.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAnnotation>().ToList<IfcAnnotation>();
            foreach (IfcAnnotation annotation in annotations)
            {
                IfcPropertySingleValue psValue = annotation.FindProperty("DesignSpeed", true) as IfcPropertySingleValue;
                if (psValue == null || psValue.NominalValue == null)
                    continue;
                var designSpeedMeasure = psValue.NominalValue as IfcLinearVelocityMeasure;
                if (designSpeedMeasure == null)
                    continue;
                // A unit on the property itself overrides the project or default unit.
                IfcDerivedUnit speedUnit = psValue.Unit as IfcDerivedUnit;
                {
                    if (speedUnit == null)
                        speedUnit = designSpeedUnit;
                }
                // The ratio converts through SI. For example, a property in m/s (factor 1) read
                // into a km/h drawing (factor 1000/3600) gives a ratio of 3.6, so 25 becomes 90.
                double ratio = speedUnit.SIFactor() / unitFromDrawing.SIFactor();
                double speed = designSpeedMeasure.Measure * ratio;

                // The match is case-insensitive, and only SPEEDEVENT annotations produce entries;
                // speeds on other annotations are computed but not used.
                if(String.Compare(annotation.ObjectType, "SPEEDEVENT", true) == 0)
                {
                    // double.MaxValue marks "no position found", and the loop keeps the smallest
                    // distance among all linear referents.
                    double station = double.MaxValue;
                    foreach (IfcReferent speedEventPosition in annotation.PositionedRelativeTo.Select(x => x.RelatingPositioningElement).OfType<IfcReferent>())
                    {
                        // currently it's not supported to have multiple alignment relative 
                        IfcLinearPlacement linearPlacement = speedEventPosition.ObjectPlacement as IfcLinearPlacement;
                        // Referents with non-linear placements are passed over, and unlike
                        // GetDistance no projection fallback is used.
                        if(linearPlacement != null)
                        {
                            IfcAxis2PlacementLinear axis2Placement = linearPlacement.RelativePlacement;

                            double x = 0;
                            IfcCurveMeasureSelect distanceAlong = axis2Placement.Location.DistanceAlong;
                            IfcNonNegativeLengthMeasure nonNegativeLengthMeasure = distanceAlong as IfcNonNegativeLengthMeasure;
                            if (nonNegativeLengthMeasure != null)
                            {
                                x = nonNegativeLengthMeasure.Measure;
                            }
                            else
                            {
                                IfcLengthMeasure lengthMeasure = distanceAlong as IfcLengthMeasure;
                                if (lengthMeasure != null)
                                {
                                    x = lengthMeasure.Measure;
                                }
                                else
                                {
                                    Civil3DEvent.AddErrorEvent(annotation, "Unsupported linear placement measure " + distanceAlong.ToString());
                                    // This continue moves on to the annotation's next referent,
                                    // not the next annotation.
                                    continue;
                                }
                            }

                            if (x < station)
                                station = x;
                        }    
                    }

                    // An event with no usable linear referent is dropped.
                    if(station < double.MaxValue)
                        speedValues.Add(new System.Tuple<double, double>(station, speed));

                }

            }

            if (speedValues.Count > 0)
            {
                double start = alignment.StartingStation;
                foreach (var item in speedValues)
                {
                    // Distances are measured from the alignment start, so StartingStation is
                    // added; no context scale is applied to them here.
                    alignment.DesignSpeeds.Add(item.Item1 + start, item.Item2);
                }
            }
        }

        /// <summary>
        /// Rebuilds a legacy 2D horizontal alignment as an IfcAlignmentHorizontal with one segment
        /// per legacy segment, carrying over start point, direction, length, tags and signed radii.
        /// A non-zero StartDistAlong is turned into a STATION referent so that SetStationing can
        /// pick it up later.
        /// </summary>
        internal static IfcAlignmentHorizontal upgrade(this IfcAlignment2DHorizontal horizontalLegacy, IfcAlignment alignmentIfc)
        {
            DatabaseIfc db = horizontalLegacy.Database;
            IfcAlignmentHorizontal horizontal = new IfcAlignmentHorizontal(db) { StartDistAlong = horizontalLegacy.StartDistAlong };
            List<IfcAlignmentHorizontalSegment> segments = new List<IfcAlignmentHorizontalSegment>();
            foreach (IfcAlignment2DHorizontalSegment segment in horizontalLegacy.Segments)
            {
                double startRadius = 0;
                double endRadius = 0;
                IfcAlignmentHorizontalSegmentTypeEnum segmentType = IfcAlignmentHorizontalSegmentTypeEnum.LINE;
                IfcCurveSegment2D curve = segment.CurveGeometry;
                // Line segments keep LINE with both radii 0; any curve type not recognised below
                // also stays LINE.
                if (!(curve is IfcLineSegment2D))
                {
                    IfcCircularArcSegment2D arc = curve as IfcCircularArcSegment2D;
                    if (arc != null)
                    {
                        segmentType = IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC;
                        // Radii are signed by turning direction, positive for counter-clockwise
                        // and negative for clockwise; an arc has the same radius at both ends.
                        startRadius = endRadius = arc.Radius * (arc.IsCCW ? 1 : -1);
                    }
                    else
                    {
                        IfcTransitionCurveSegment2D transition = curve as IfcTransitionCurveSegment2D;
                        if (transition != null)
                        {
                            IfcTransitionCurveType type = transition.TransitionCurveType;
                            // Legacy transition types map one to one onto segment types; a
                            // transition type not listed here keeps LINE but still gets its radii.
                            if (type == IfcTransitionCurveType.BIQUADRATICPARABOLA)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.HELMERTCURVE;
                            else if (type == IfcTransitionCurveType.BLOSSCURVE)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.BLOSSCURVE;
                            else if (type == IfcTransitionCurveType.CLOTHOIDCURVE)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.CLOTHOID;
                            else if (type == IfcTransitionCurveType.COSINECURVE)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.COSINECURVE;
                            else if (type == IfcTransitionCurveType.CUBICPARABOLA)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.CUBIC;
                            else if (type == IfcTransitionCurveType.SINECURVE)
                                segmentType = IfcAlignmentHorizontalSegmentTypeEnum.SINECURVE;

                            // An infinite radius means a straight end and is left as 0.
                            if (!Double.IsInfinity(transition.StartRadius))
                                startRadius = transition.StartRadius * (transition.IsStartRadiusCCW ? 1 : -1);
                            if (!Double.IsInfinity(transition.EndRadius))
                                endRadius = transition.EndRadius * (transition.IsEndRadiusCCW ? 1 : -1);
                        }
                    }
                }

                IfcAlignmentHorizontalSegment horizontalSegment = new IfcAlignmentHorizontalSegment(curve.StartPoint, curve.StartDirection, startRadius, endRadius, curve.SegmentLength, segmentType);
                segments.Add(horizontalSegment);
                horizontalSegment.StartTag = segment.StartTag;
                horizontalSegment.EndTag = segment.EndTag;

                // The constructor links the segment into the horizontal, which is why the returned
                // object is not kept.
                new IfcAlignmentSegment(horizontal, horizontalSegment);
            }
            // A NaN or near-zero StartDistAlong needs no referent, because stationing then starts
            // at 0 anyway.
            if (!Double.IsNaN(horizontal.StartDistAlong) && Math.Abs(horizontal.StartDistAlong) > db.Tolerance)
            {
                IfcReferent referent = new IfcReferent(alignmentIfc) { PredefinedType = IfcReferentTypeEnum.STATION };
                IfcAxis2Placement3D axis = new IfcAxis2Placement3D(segments.First().StartPoint);
                // The referent is placed at the first segment's start point relative to the
                // alignment's placement, so GetDistance projects it to the alignment start.
                referent.ObjectPlacement = new IfcLocalPlacement(alignmentIfc.ObjectPlacement, axis);
                new Pset_Stationing(referent).Station = horizontal.StartDistAlong;
            }
            return horizontal;
        }
    }

    /// <summary>
    /// One station equation read from a referent's Pset_Stationing: the distance along the
    /// alignment where it applies, the stations ahead and back, and its direction.
    /// </summary>
    internal class StationEquationDefinition
    {
        /// <summary>
        /// Distance from the start of the alignment, without StartingStation; SetStationing adds
        /// that offset when it writes the equation.
        /// </summary>
        internal double mDistance;
        internal double mStationAhead;
        /// <summary>
        /// Increasing unless the Pset_Stationing HasIncreasingStation property is explicitly false.
        /// </summary>
        internal StationEquationType StationEquationType { get; set; } = StationEquationType.Increasing;

        internal StationEquationDefinition(double distance, double stationAhead, double stationBack)
        {
            mDistance = distance;
            mStationAhead = stationAhead;
        }
    }
}
