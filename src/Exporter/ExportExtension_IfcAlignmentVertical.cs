/*
 * Converts a Civil 3D profile into IFC vertical alignment segments and wraps the result in a
 * ProfileWrapper. AdoptProfile sorts the profile entities by start station and then takes one of
 * two paths. Fixed-level or grade profiles made only of tangents go through convertTangents, which
 * merges collinear runs into single lines. Everything else is mapped entity by entity, with
 * zero-length segments inserted at gaps and after the last entity. Both paths create segments
 * through createSegment, which attaches each one, sets station tags and hashes a GlobalId from the
 * parent GlobalId and a counter. After that, the gradient curve is computed against the horizontal
 * curve held by the alignment wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

using GeometryGym.Ifc;
using Civil3D_IFC;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.ExtensionMethods;



namespace Civil3D_IFC.Exporter
{
    public static class ExportExtension_IfcAlignmentVertical
    {

        /// <summary>
        /// verticalOffset is added to every elevation written. The returned wrapper holds a null
        /// gradient curve when the alignment wrapper has no horizontal curve, or when the
        /// computation yields anything other than exactly one curve.
        /// </summary>
        internal static ProfileWrapper AdoptProfile(this IfcAlignmentVertical alignmentVerticalIfc, AlignmentWrapper alignmentWrapper ,IfcAlignment alignmentIfc,
            Autodesk.Civil.DatabaseServices.Profile profile, ExportFactory exportFactory, double verticalOffset)
        {
            double tol = alignmentVerticalIfc.Database.Tolerance;
            // Entities shorter than this are skipped. Station tags within this distance of the
            // alignment's start or end are snapped to that station.
            const double shortLength = 0.001; // units of 1 millimeter

            // Sorting by StartStation lets both paths treat each entity as following the previous
            // one along the alignment.
            var entities = profile.Entities.OrderBy(x => x.StartStation).ToList();
            var csAlignment = alignmentWrapper.mAlignment; // csharp Alignment
            List<ProfileTangent> tangents = new();
            // tangents stays filled only if every entity is a ProfileTangent. A single entity of
            // another kind clears it, which sends the profile down the general path.
            if (profile.ProfileType == ProfileType.FixedLevel || profile.ProfileType == ProfileType.Grade)
            {
                foreach (var e in entities)
                    if (e is ProfileTangent p)
                        tangents.Add(p);
                    else
                    {
                        tangents.Clear();
                        break;
                    }
            }


            // convertTangents writes its own zero-length closing segment, so the gap and closing
            // logic below is not used for all-tangent profiles.
            if (tangents.Count > 0)
            {
                convertTangents(tangents, csAlignment, alignmentVerticalIfc, verticalOffset, shortLength, exportFactory);
            }
            else
            {
                    // ENTITIES
                    ProfileEntity previousEntity = null;
                    IfcAlignmentVerticalSegment segmentIfcPrevious = null;
                // counter starts at 0 and goes up for every segment created, including gap and
                // closing segments.
                int counter = 0;
                    foreach (var e in entities)
                    {
                        double length = e.EndStation - e.StartStation;
                        if (length < shortLength)
                            continue;

                        var height = e.StartElevation + verticalOffset;

                        // A gap larger than the database tolerance, in station or elevation,
                        // between the previous entity's end and this one's start gets a
                        // zero-length segment. That segment sits at the previous end and repeats
                        // the previous segment's end gradient, type and radius.
                        if (previousEntity != null && segmentIfcPrevious != null)
                        {
                            double delta_station = previousEntity.EndStation - e.StartStation;
                            double delta_height = previousEntity.EndElevation - e.StartElevation;
                            if (Math.Abs(delta_station) > tol || Math.Abs(delta_height) > tol)
                            {
                                // The connection part
                                double s = previousEntity.EndStation;
                                var segment = createSegment(
                                    csAlignment,
                                    alignmentVerticalIfc,
                                    s, s, previousEntity.EndElevation + verticalOffset,
                                    segmentIfcPrevious.EndGradient,
                                    segmentIfcPrevious.EndGradient,
                                    segmentIfcPrevious.PredefinedType,
                                    segmentIfcPrevious.RadiusOfCurvature,
                                    counter++,
                                    shortLength,
                                    exportFactory);

                                segment.StartTag = segment.EndTag = segmentIfcPrevious.EndTag;
                            }
                        }

                        // previousEntity is updated before the type check. An entity that is then
                        // skipped as unsupported still becomes the reference for the next gap test
                        // and for the closing segment.
                        previousEntity = e;

                        double gradeIn = 0, gradeOut = 0, arcLength = 0;
                        IfcAlignmentVerticalSegmentTypeEnum type = IfcAlignmentVerticalSegmentTypeEnum.LINE;

                        if (e is ProfileCircular circular) // Circular
                        {
                            gradeIn = circular.GradeIn;
                            gradeOut = circular.GradeOut;
                            // For a circular curve, the value passed on as radius is signed by the
                            // grade change: positive when the grade increases, negative otherwise.
                            // For example, GradeIn -0.02, GradeOut 0.03 and Radius 1500 give 1500,
                            // while the reverse grades give -1500.
                            int sign = (gradeOut > gradeIn ? 1 : -1);
                            arcLength = Math.Abs(circular.Radius) * sign;
                            type = IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC;
                        }
                        else if (e is ProfileTangent tangent) // Line
                        {
                            gradeIn = gradeOut = tangent.Grade;
                        }
                        else if (e is ProfileParabolaSymmetric parabolaSymmetric) // Parabola
                        {
                            gradeIn = parabolaSymmetric.GradeIn;
                            gradeOut = parabolaSymmetric.GradeOut;
                            // For parabolas the radius value is the length divided by the grade
                            // change. For example, a 120-long curve from -0.02 to 0.04 gives 120 /
                            // 0.06 = 2000, and a falling grade change gives a negative value.
                            arcLength = length / (gradeOut - gradeIn);
                            type = IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC;
                        }
                        else if (e is ProfileParabolaAsymmetric parabolaAsymmetric) // Parabola
                        {
                            gradeIn = parabolaAsymmetric.GradeIn;
                            gradeOut = parabolaAsymmetric.GradeOut;
                            // Asymmetric parabolas use the same whole-length formula as symmetric
                            // ones.
                            arcLength = length / (gradeOut - gradeIn);
                            type = IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC;
                        }
                        else // fail
                        {
                            // Unsupported entity types are logged as an error event under the
                            // profile's name and produce no segment.
                            Civil3D.Civil3DEvent.AddErrorEvent($"Profile {profile.Name}", $"Unsupported profile Entity {e.GetType().Name}");
                            continue;
                        }

                        double startStation = e.StartStation;
                        segmentIfcPrevious = createSegment(csAlignment, alignmentVerticalIfc,
                            startStation, e.EndStation, height, gradeIn, gradeOut, type, arcLength, counter++, shortLength, exportFactory);
                    }

                    // After the loop, a zero-length closing segment is written at the last
                    // entity's end with the last segment's end gradient. After a circular arc it
                    // keeps the arc type and radius.
                    if (segmentIfcPrevious != null && previousEntity != null)
                    {
                        double s = previousEntity.EndStation;

                        double radius = segmentIfcPrevious.RadiusOfCurvature;
                        IfcAlignmentVerticalSegmentTypeEnum type = segmentIfcPrevious.PredefinedType;
                        if (type == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC)
                        {
                            // a closing segment after a parabolic arc is written as a line without radius
                            radius = 0;
                            type = IfcAlignmentVerticalSegmentTypeEnum.LINE;
                        }

                        // The last ending segment, Ifc has EDGE type in its definition, we use a line type
                        var segment = createSegment(
                                csAlignment,
                                alignmentVerticalIfc,
                                s, s, previousEntity.EndElevation + verticalOffset,
                                segmentIfcPrevious.EndGradient,
                                segmentIfcPrevious.EndGradient,
                                type,
                                radius,
                                counter++,
                                shortLength,
                                exportFactory);

                        // Both tags repeat the previous segment's EndTag, because the closing
                        // segment starts and ends at that station.
                        segment.StartTag = segment.EndTag = segmentIfcPrevious.EndTag;
                    }
                // ENTITIES
            }

            // PARENT CURVE
            IfcGradientCurve parentCurve = null;
            // The gradient curve is computed only when the horizontal curve has already been
            // stored on the wrapper.
            if (alignmentWrapper.mAlignmentHorizontalCurve != null)
            {
                var gradientCurves = alignmentVerticalIfc.ComputeVerticalGeometry(alignmentIfc, alignmentWrapper.mAlignmentHorizontalCurve);
                if (gradientCurves != null && gradientCurves.Count > 0)
                {
                    // When the configuration asks for polynomial geometry with length measures,
                    // trims are rewritten on every returned curve. This happens even if more than
                    // one curve comes back and none is kept.
                    if (exportFactory.Configuration.Export.ExportAlignmentPolynomialGeometryWithLengthMeasures)
                        foreach (var x in gradientCurves)
                            foreach (var segment in x.Segments.OfType<IfcCurveSegment>())
                                segment.MakeCompliantTrims();

                    if (gradientCurves.Count == 1) // the multiple segment is None for now
                        parentCurve = gradientCurves[0];
                }
            }
            // PARENT CURVE

            return new ProfileWrapper(profile, alignmentWrapper, alignmentVerticalIfc, parentCurve) ;
        }

        /// <summary>
        /// Shorthand for a LINE segment with no radius.
        /// </summary>
        static IfcAlignmentVerticalSegment createSegment(
                Alignment alignment,
                IfcAlignmentVertical alignmentVerticalIfc,
                double startStation, double endStation, double startHeight,
                double startGrade, double endGrade, int counter, double shortLength,
                ExportFactory exportFactory)
        {
            return createSegment(
                alignment,
                alignmentVerticalIfc,
                startStation, endStation, startHeight,
                startGrade, endGrade,
                IfcAlignmentVerticalSegmentTypeEnum.LINE, 0d, counter, shortLength,
                exportFactory);
        }

        /// <summary>
        /// Creates and attaches one vertical segment, whose geometry uses distance along the
        /// alignment. For example, StartingStation 1000 and startStation 1250 give StartDistAlong
        /// 250. The length is endStation minus startStation, which is zero for the closing and gap
        /// segments.
        /// </summary>
        static IfcAlignmentVerticalSegment createSegment(
            Alignment alignment,
            IfcAlignmentVertical alignmentVerticalIfc,
            double startStation, double endStation, double startHeight,
            double startGrade, double endGrade,
            IfcAlignmentVerticalSegmentTypeEnum nature, double radius, int counter, double shortLength,
            ExportFactory exportFactory)
        {
            DatabaseIfc database = alignmentVerticalIfc.Database;

            double startDistAlong = startStation - alignment.StartingStation;
            double horizontalLength = endStation - startStation;
            IfcAlignmentVerticalSegment segmentIfc = new(
                database,
                startDistAlong,
                horizontalLength,
                startHeight,
                startGrade,
                endGrade,
                nature);

            try
            {
                // Snapping only changes the station used for the tag text, after the segment has
                // been built, so the geometry keeps the raw station. For example, with
                // EndingStation 2000, a start of 1999.9995 is tagged as 2000.
                if (Math.Abs(startStation - alignment.StartingStation) < shortLength)
                    startStation = alignment.StartingStation;
                else if (Math.Abs(startStation - alignment.EndingStation) < shortLength)
                    startStation = alignment.EndingStation;

                segmentIfc.StartTag = alignment.GetStationStringWithEquations(startStation);
            }
            catch { }

            try
            {
                // End stations are snapped only toward the alignment's end. If formatting throws,
                // the tag is left unset.
                if (Math.Abs(endStation - alignment.EndingStation) < shortLength)
                    endStation = alignment.EndingStation;

                segmentIfc.EndTag = alignment.GetStationStringWithEquations(endStation);
            }
            catch { }

            // A radius whose magnitude is at most shortLength leaves RadiusOfCurvature unset; this
            // includes the 0 used for lines.
            if (Math.Abs(radius) > shortLength)
                segmentIfc.RadiusOfCurvature = radius;

            IfcAlignmentSegment segmentParentIfc = new IfcAlignmentSegment(alignmentVerticalIfc, segmentIfc);
            // Uses the same GlobalId scheme as the horizontal segments, hashed from the vertical
            // alignment's GlobalId and the counter.
            exportFactory.UpdateObjectIfcGlobalIdDeterministic(segmentParentIfc, ParserIfc.HashGlobalID(alignmentVerticalIfc.GlobalId + counter), null);

            return segmentIfc;
        }

        // Connect line entities
        static void convertTangents(List<ProfileTangent> tangents, Alignment alignment,
                                    IfcAlignmentVertical alignmentVerticalIfc, double verticalOffset,
                                    double shortLength, ExportFactory exportFactory)
        {
            // Keeps a running line from start to end and grows it over each following tangent that
            // joins it and stays collinear within shortLength. collections holds the joint points
            // absorbed so far, and the grown line must still pass near each of them.
            if (tangents.Count == 0)
                return;

            List<Point2d> collections = new();
            ProfileTangent entity = tangents[0];
            Point2d start = new(entity.StartStation, entity.StartElevation);
            Point2d end = new(entity.EndStation, entity.EndElevation);

            int counter = 0;
            foreach (ProfileTangent t in tangents.Skip(1))
            {
                // it generally sorted
                if (Math.Abs(t.StartStation - end.X) > shortLength || Math.Abs(t.StartElevation - end.Y) > shortLength)
                {
                    // A tangent that starts more than shortLength away from the running end, in
                    // station or elevation, closes the run. The run's line and a zero-length
                    // segment at its end are written, and a new run starts at this tangent.
                    collections.Clear();

                    // merge it and create entity
                    double canonical = (end.Y - start.Y) / (end.X - start.X);
                    // The grade is the run's rise over its horizontal length and is used as both
                    // start and end grade. For example, a run from (100, 10) to (300, 14) gives 4
                    // / 200 = 0.02.
                    createSegment(alignment, alignmentVerticalIfc, start.X, end.X, start.Y + verticalOffset, canonical, canonical, counter++, shortLength, exportFactory);
                    createSegment(alignment, alignmentVerticalIfc, end.X, end.X, end.Y + verticalOffset, canonical, canonical, counter++, shortLength, exportFactory);
                    start = new(t.StartStation, t.StartElevation);
                    end = new(t.EndStation, t.EndElevation);
                }
                else
                {
                    //checking again, if it is extendable to new segment
                    bool extendable = true;
                    Point2d te = new(t.EndStation, t.EndElevation);
                    // Line2d is unbounded, so the test measures each point's distance from the
                    // infinite line through the run's start and this tangent's end.
                    Line2d t_c = new(start, te);

                    foreach (var c in collections)
                    {
                        var closest = t_c.GetClosestPointTo(c);
                        if (closest == null)
                        {
                            extendable = false;
                            break;
                        }
                        if (closest.Point.GetDistanceTo(c) > shortLength)
                        {
                            extendable = false;
                            break;
                        }
                    }
                    // The current end, which is this tangent's start, must also lie within
                    // shortLength of that line.
                    if (extendable)
                    {
                        var closest = t_c.GetClosestPointTo(end);
                        if (closest == null)
                        {
                            extendable = false;
                        }
                        if (closest.Point.GetDistanceTo(end) > shortLength)
                        {
                            extendable = false;
                        }
                    }
                    if (extendable)
                    {
                        // Absorbing the tangent moves the old end into collections and extends the
                        // run to this tangent's end.
                        collections.Add(end);
                        end = new(t.EndStation, t.EndElevation);
                    }
                    else
                    {
                        // A bend closes the run without a zero-length segment. The next run begins
                        // at the old end, which already matches this tangent's start within
                        // shortLength.
                        double canonical = (end.Y - start.Y) / (end.X - start.X);
                        createSegment(alignment, alignmentVerticalIfc, start.X, end.X, start.Y + verticalOffset, canonical, canonical, counter++, shortLength, exportFactory);
                        collections.Clear();

                        start = end;
                        end = te;
                    }
                }
            }

            // ends, of cause you can do this in the loop too, but for simplicity ...
            double overCanonical = (end.Y - start.Y) / (end.X - start.X);
            // The last run is always written, followed by a zero-length closing segment at its
            // end. A single tangent produces just these two segments.
            createSegment(alignment, alignmentVerticalIfc, start.X, end.X, start.Y + verticalOffset, overCanonical, overCanonical, counter++, shortLength, exportFactory);
            createSegment(alignment, alignmentVerticalIfc, end.X, end.X, end.Y + verticalOffset, overCanonical, overCanonical, counter++, shortLength, exportFactory);
        }
    }
}
