/*
 * Imports an IFC horizontal alignment into a Civil 3D alignment by rebuilding the alignment's
 * entity collection from the IFC segments. The public method gathers the nested alignment segments
 * and requires them to share one placement. It combines that placement with the context transform
 * and drops segments whose length is within database tolerance. It then tries up to three layout
 * builders in turn on the same collection, and each builder clears the collection before it
 * starts. The first builder chains fixed lines and arcs with floating spirals, the second (only
 * when every segment has a zero radius at one end) adds each segment as a fixed entity, and the
 * last fixes lines and arcs and fits free curves and spirals between them.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Importer.Alignments
{
    public static class ExtensionImport_IfcAlignmentHorizontal
    {
        /// <summary>
        /// Returns false when there are no segments or their placements disagree; otherwise returns
        /// the result of the layout builders. Exceptions from the first two builders are swallowed,
        /// while the last builder runs outside the try block, so its exceptions reach the caller.
        /// </summary>
        internal static bool setAlignment(this IfcAlignmentHorizontal horizontal, Alignment alignment, Matrix3d contextTransform, ProductInputs inputs, ImportFactory importFactory)
        {
            double deviationTolerance = importFactory.GeometryDeviationTolerance;
            double tol = horizontal.Database.Tolerance;
            // Segments come from every nesting relationship, in the order of IsNestedBy and then
            // RelatedObjects, and any related object that is not an alignment segment is ignored.
            var segments = horizontal.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentSegment>().ToList();
            if (segments.Count == 0)
                return false;
            Matrix3d rootTransform = Matrix3d.Identity;
            // The first segment's placement becomes the shared root transform; without it the root
            // stays identity and the other segments' placements are not checked.
            var placementFirst = segments.First().ObjectPlacement;
            if (placementFirst != null)
            {
                rootTransform = placementFirst.Matrix(importFactory);
                foreach (var item in segments.Skip(1))
                {
                    var placementItem = item.ObjectPlacement;
                    if (placementItem == null)
                    {
                        // A segment without placement is tolerated only when the shared placement
                        // is identity; when it is not, a missing placement is treated as an error
                        // and stops the import.
                        if (rootTransform.IsEqualTo(Matrix3d.Identity))
                            continue;
                        Civil3DEvent.AddErrorEvent(horizontal, "Alignment Import aborted, Unexpected absense of segment placement " + item.ToString());
                        return false;
                    }
                    // Matching step ids mean the same placement instance, so the matrix is only
                    // evaluated for a distinct placement, which is still accepted when its matrix
                    // equals the root one.
                    if (placementItem.StepId != placementFirst.StepId && !rootTransform.IsEqualTo(placementItem.Matrix(importFactory)))
                    {
                        Civil3DEvent.AddErrorEvent(horizontal, "Alignment Import aborted, Unexpected difference for segment placement " + item.ToString());
                        return false;
                    }
                }
            }

            // PostMultiplyBy gives contextTransform × rootTransform, so segment coordinates are
            // first placed by the shared placement and then by the context transform.
            Matrix3d transform = contextTransform.PostMultiplyBy(rootTransform);
            // A segment no longer than the database tolerance is dropped, so a zero-length segment
            // never reaches the builders.
            var horizontalSegments = segments.Select(x => x.DesignParameters as IfcAlignmentHorizontalSegment).Where(x => x.SegmentLength > tol).ToList();
            bool consistentRadiusOfCurvature = true;
            foreach (var x in horizontalSegments)
            {
                // The flag stays true only if every segment has a radius within tolerance at one
                // end or both; a line (0, 0) or an arc (500, 500) keeps it, but a spiral from 500
                // to 1000 clears it and skips the fixed-only builder.
                if (Math.Abs(x.StartRadiusOfCurvature) > deviationTolerance && Math.Abs(x.EndRadiusOfCurvature) > deviationTolerance)
                    consistentRadiusOfCurvature = false;
            }

            AlignmentEntityCollection entities = alignment.Entities;
            entities.Clear();
            try
            {
                if (setAlignment(horizontalSegments, transform, entities, inputs, importFactory))
                    return true;
                if (consistentRadiusOfCurvature && setAlignmentFixed(horizontalSegments, transform, entities))
                    return true;
            }
            catch (Exception ) { }
            return setAlignmentFree(horizontalSegments, transform, entities);
        }

        /// <summary>
        /// Adds each segment with AddFixed, passing the previous entity's id (-1 for the first) so
        /// the entities are chained in order; a null result throws, and the caller catches that and
        /// moves on to the free builder.
        /// </summary>
        private static bool setAlignmentFixed(List<IfcAlignmentHorizontalSegment> horizontalSegments, Matrix3d transform, AlignmentEntityCollection entities)
        {
            entities.Clear();
            int prev = -1;
            int horizCount = horizontalSegments.Count;
            for (int j = 0; j < horizCount; j++)
            {
                var segment = horizontalSegments[j];
                var curve = segment.AddFixed(transform, prev, entities);
                if (curve == null)
                    throw new Exception("Error creating horizontal segment " + segment);
                prev = curve.EntityId;
            }
            return true;
        }
        /// <summary>
        /// Walks the segments in order, adding lines and arcs as fixed entities and attaching
        /// spirals as floating spirals to the last fixed or floating entity in lastRef. Spirals
        /// that come before any fixed entity are held back and attached backwards at the end.
        /// Returns false for an unsupported segment type after the first entity, or when nothing
        /// but leading spirals exists.
        /// </summary>
        private static bool setAlignment(List<IfcAlignmentHorizontalSegment> horizontalSegments, Matrix3d transform, AlignmentEntityCollection entities, ProductInputs inputs, ImportFactory importFactory)
        {
            entities.Clear();
            if (horizontalSegments.Count == 0)
                return false;
            var db = horizontalSegments.First().Database;
            // The transform scale is applied to IFC lengths and radii below, since only
            // coordinates pass through the transform itself.
            double scaleFactor = transform.GetScale();
            double deviationTolerance = importFactory.GeometryDeviationTolerance;
            double linearTolerance = db.Tolerance;

            List<IfcAlignmentHorizontalSegment> initialSpirals = new List<IfcAlignmentHorizontalSegment>();
            int horizCount = horizontalSegments.Count;
            AlignmentCurve lastRef = null;
            for (int j = 0; j < horizCount; j++)
            {
                var segment = horizontalSegments[j];
                SpiralType sType = SpiralType.Undefined;
                //This extracts empty start spirals
                if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE && j + 2 < horizCount)
                {
                    var spiralSegment = horizontalSegments[j + 1];
                    var arcSegment = horizontalSegments[j + 2];
                    if (spiralSegment.TryGetSpiralType(out sType) && arcSegment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && Math.Abs(arcSegment.StartRadiusOfCurvature - spiralSegment.EndRadiusOfCurvature) < deviationTolerance)
                    {
                        // The entity count is kept so the catch below can tell whether part of the
                        // group was already added.
                        int count = entities.Count;
                        try
                        {
                            // The arc runs from its own start to the start of the segment after
                            // it, or to its own end when the arc is the last segment.
                            var arcStart = arcSegment.StartCoordinateSystem(transform);
                            Point3d pt = Point3d.Origin;
                            if (j + 3 < horizCount)
                                pt = horizontalSegments[j + 3].CoordinateSystem3dAtDistance(transform, 0, linearTolerance).Origin;
                            else
                                pt = arcSegment.CoordinateSystem3dAtDistance(transform, arcSegment.SegmentLength, linearTolerance).Origin;

                            bool Anticlockwise = arcSegment.EndRadiusOfCurvature < 0; //Inverted cause IFC as oppossite cant point calcaulation to Autocad clockwise flag
                            // The arc is added first because the floating spiral must be attached
                            // to an existing entity id.
                            var curve = entities.AddFixedCurve(arcStart.Origin, pt, Math.Abs(arcSegment.StartRadiusOfCurvature) * scaleFactor, Anticlockwise);
                            double length = spiralSegment.SegmentLength * scaleFactor;
                            // The spiral starts from an infinite radius (the straight) and takes
                            // the IFC spiral length times the scale.
                            var spiral = entities.AddFloatSpiral(double.PositiveInfinity, length, curve.EntityId, Anticlockwise, sType);
                            // The line is made to end at the spiral's computed start, flattened to
                            // z = 0, instead of at the IFC spiral start.
                            Point3d pt2 = new Point3d(spiral.StartPoint.X, spiral.StartPoint.Y, 0);
                            // With no earlier entity the line is fixed from the line segment's own
                            // start point; otherwise a free line joins the previous entity and the
                            // spiral.
                            if (lastRef == null)
                            {
                                Point3d pt1 = segment.StartCoordinateSystem(transform).Origin;
                                entities.AddFixedLine(pt1, pt2);
                            }
                            else
                            {
                                try
                                {
                                    entities.AddFreeLine(lastRef.EntityId, spiral.EntityId);
                                }
                                catch (Exception)
                                {
                                    //Some type of Anticlockwise error added stub
                                    Point3d pt1 = new Point3d(lastRef.EndPoint.X, lastRef.EndPoint.Y, 0);
                                    entities.AddFixedLine(pt1, pt2);
                                }
                            }
                            // lastRef becomes the arc because the arc ends the group and the next
                            // segment continues from it.
                            lastRef = curve;
                            j += 2; //So j++ skips the spiral and curve
                            continue;
                        }
                        catch (Exception)
                        {
                            //Fell back to normal processing below, unless part of the pattern was
                            //already added: then this layout fails and the next one runs
                            if (entities.Count != count)
                                return false;
                        }
                    }
                }
                // Each segment starts at its transformed IFC start point unless an earlier entity
                // exists.
                CoordinateSystem3d segmentPlacement = segment.StartCoordinateSystem(transform);
                Point3d startPoint = segmentPlacement.Origin;
                // After the first entity, the start point is snapped to the previous entity's end;
                // for example, a previous end of (100, 0), an IFC start of (100.02, 0) and a
                // tolerance of 0.01 give a warning with 0.02 and a start of (100, 0).
                if (lastRef != null)
                {
                    Point2d lastEnd = lastRef.EndPoint;
                    Point3d startPosition = new Point3d(lastEnd.X, lastEnd.Y, 0);
                    double distance = startPosition.DistanceTo(startPoint);
                    if (distance > deviationTolerance)
                        Civil3DEvent.AddWarningEvent(segment.ToString(), "Start point has been moved, nominated deviates " + distance.ToString() + " from previous entity end");
                    startPoint = startPosition;
                }
                if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE || segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                {
                    Point3d endPoint = Point3d.Origin;
                    // Taking the end from the next segment's start makes consecutive fixed
                    // entities meet; the last segment uses the point at its own length.
                    if (j + 1 < horizCount)
                        endPoint = horizontalSegments[j + 1].StartCoordinateSystem(transform).Origin;
                    else
                        endPoint = segment.CoordinateSystem3dAtDistance(transform, segment.SegmentLength, linearTolerance).Origin;

                    if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE)
                        lastRef = entities.AddFixedLine(startPoint, endPoint);
                    else if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                    {
                        // An arc is treated as anticlockwise when its start radius is negative.
                        bool anticlockwise = segment.StartRadiusOfCurvature < 0;
                        // Length over radius is the swept angle, so a value above π is more than
                        // half a circle; for example, radius 100 and length 400 give 4 and use the
                        // overload that also takes the previous entity id and a final true flag.
                        if (segment.SegmentLength / Math.Abs(segment.StartRadiusOfCurvature) > Math.PI)
                            lastRef = entities.AddFixedCurve(lastRef == null ? -1 : lastRef.EntityId, startPoint, endPoint, Math.Abs(segment.StartRadiusOfCurvature) * scaleFactor, anticlockwise, true);
                        else
                            lastRef = entities.AddFixedCurve(startPoint, endPoint, Math.Abs(segment.StartRadiusOfCurvature) * scaleFactor, anticlockwise);
                    }
                }
                else if (lastRef == null)
                {
                    // A spiral before any fixed entity has nothing to attach to yet, so it is
                    // collected and added after the loop.
                    initialSpirals.Add(segment);
                }
                else if (segment.TryGetSpiralType(out sType))
                {
                    double length = segment.SegmentLength * scaleFactor;
                    // A spiral that ends within the deviation tolerance of zero curvature gets an
                    // infinite end radius, meaning it runs out onto a straight.
                    double radius = Math.Abs(segment.EndRadiusOfCurvature) < deviationTolerance ? double.PositiveInfinity : Math.Abs(segment.EndRadiusOfCurvature) * scaleFactor;

                    if (lastRef is AlignmentArc ac)
                    {
                        // After an arc, the direction passed to the spiral is the arc's Clockwise
                        // value.
                        bool Anticlockwise = ac.Clockwise;
                        lastRef = entities.AddFloatSpiral(ac.EntityId, radius, length, Anticlockwise, sType);
                    }
                    else
                    {
                        // Otherwise the direction comes from the start radius sign, or from the
                        // end radius sign when the spiral starts on a straight; start 0 and end
                        // -300 give true.
                        bool anticlockwise = Math.Abs(segment.StartRadiusOfCurvature) < deviationTolerance ? segment.EndRadiusOfCurvature < 0 : segment.StartRadiusOfCurvature < 0;
                        lastRef = entities.AddFloatSpiral(lastRef.EntityId, radius, length, anticlockwise, sType);
                    }
                }
                else
                    return false;
            }
            // If every segment was a leading spiral, no fixed entity exists to anchor them, so the
            // collection is emptied and the next builder runs.
            if (initialSpirals.Count == horizontalSegments.Count)
            {
                entities.Clear();
                return false;
            }
            AddInitialFloatingSpirals(initialSpirals, entities, inputs, scaleFactor, deviationTolerance);
            return true;
        }

        /// <summary>
        /// Attaches the leading spirals backwards, each one to the entity after it. The first one
        /// processed is the last spiral before the first fixed entity, and it is attached to the first
        /// entity of the alignment.
        /// </summary>
        private static void AddInitialFloatingSpirals(List<IfcAlignmentHorizontalSegment> initialSpirals, AlignmentEntityCollection entities, ProductInputs inputs, double scaleFactor, double deviationTolerance)
        {
            // parentId is not read on the first pass, which anchors to the entity at order 0; each
            // later pass uses the id of the spiral just added.
            int parentId = 0;
            bool first = true;
            foreach (var horiz in initialSpirals.Reverse<IfcAlignmentHorizontalSegment>())
            {
                SpiralType sType = SpiralType.Undefined;
                // An unsupported spiral type logs an error and stops, so spirals already added
                // stay in place and the remaining earlier ones are not inserted.
                if(!horiz.TryGetSpiralType(out sType))
                {
                    Civil3DEvent.AddErrorEvent(horiz.ToString(),"Unsupported spiral type " + horiz.PredefinedType.ToString() + ".  Spirals not inserted at start of alignment");
                    return;
                }

                // The direction is clockwise unless either radius is positive; start 0 and end
                // -400 give clockwise, while end 400 gives anticlockwise.
                bool ClockWise = true;
                if (horiz.StartRadiusOfCurvature > 0 || horiz.EndRadiusOfCurvature > 0)
                    ClockWise = false;

                AlignmentSpiral spiral;
                // The lengths and radii are multiplied by the transform scale, as in the other
                // strategies; a start radius inside tolerance means the spiral starts on a straight.
                double radius = Math.Abs(horiz.StartRadiusOfCurvature) < deviationTolerance ? double.PositiveInfinity : Math.Abs(horiz.StartRadiusOfCurvature) * scaleFactor;
                if (first)
                    spiral = entities.AddFloatSpiral(radius, horiz.SegmentLength * scaleFactor, entities.GetEntityByOrder(0).EntityId, ClockWise, sType);
                else
                    spiral = entities.AddFloatSpiral(radius, horiz.SegmentLength * scaleFactor, parentId, ClockWise, sType);
                // The new spiral becomes the parent, so the spiral before it in the list attaches
                // to it next.
                parentId = spiral.EntityId;

                first = false;
            }
        }

        /// <summary>
        /// Adds the first segment as fixed, then walks the rest with the previous and next segments
        /// in view, recognising tangent arcs, spiral-arc-spiral groups, spirals between arcs and
        /// spiral pairs. Each recognised group fixes the entity after it and fits free entities in
        /// between, then jumps j past the consumed segments; anything else is added as a fixed
        /// entity chained to prevcurveOn.
        /// </summary>
        private static bool setAlignmentFree(List<IfcAlignmentHorizontalSegment> horizontalSegments, Matrix3d transform,AlignmentEntityCollection entities)
        {
            entities.Clear();
            var firstSegmentOn = horizontalSegments.First();
            if (firstSegmentOn == null)
                return false;
            double linearTolerance = firstSegmentOn.Database.Tolerance;
            double scaleFactor = transform.GetScale();
            // The first segment has no predecessor, so it is chained with -1.
            var prevcurveOn = firstSegmentOn.AddFixed(transform, -1, entities);

            for (int j = 1; j < horizontalSegments.Count; j++)
            {
                var segment = horizontalSegments[j];
                var previous = horizontalSegments[j - 1];
                var next = j < horizontalSegments.Count - 1 ? horizontalSegments[j + 1] : null;
                Vector3d tang = new Vector3d();
                var predType = segment.PredefinedType;
                // tang keeps its zero default for the last segment; it is only read where next
                // exists.
                if (j + 1 < horizontalSegments.Count)
                {
                    next = horizontalSegments[j + 1];
                    tang = next.StartTangent3d();
                }
                if (next != null)
                {
                    if (predType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                    {
                        if (next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE && previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE)
                        {
                            CoordinateSystem3d arcEnd = segment.CoordinateSystem3dAtDistance(transform, segment.SegmentLength, linearTolerance);
                            // The arc is recognised as tangent when the previous line's start
                            // direction equals the arc's start direction within the linear
                            // tolerance and the arc's end axis is parallel to the next segment's
                            // start tangent.
                            if (Math.Abs(previous.StartDirection - segment.StartDirection) < linearTolerance && arcEnd.Xaxis.IsParallelTo(tang))
                            {
                                // The following line is fixed first and the arc is rebuilt as a
                                // free curve of the IFC radius between the two lines; j++ plus the
                                // loop step moves past that line.
                                var lineOn = next.AddFixed(transform, prevcurveOn.EntityId, entities);
                                entities.AddFreeCurve(prevcurveOn.EntityId, lineOn.EntityId, Math.Abs(segment.StartRadiusOfCurvature) * scaleFactor, CurveParamType.Radius, false, CurveType.Arc);
                                prevcurveOn = lineOn;
                                j++; continue;
                            }
                        }
                    }
                    else if (predType != IfcAlignmentHorizontalSegmentTypeEnum.LINE)
                    {
                        // The curve type is chosen by comparing absolute radii; start 0 and end
                        // 500 give TypeIIIDecreasing.
                        SpiralCurveType curveType = Math.Abs(segment.EndRadiusOfCurvature) > Math.Abs(segment.StartRadiusOfCurvature) ? SpiralCurveType.TypeIIIDecreasing : SpiralCurveType.TypeIIIIncreasing;
                        SpiralType st = SpiralType.Undefined;
                        if (segment.TryGetSpiralType(out st))
                        {
                            if (previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE || previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                            {
                                if (next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && j + 3 < horizontalSegments.Count)
                                {
                                    var spiralOut = horizontalSegments[j + 2];
                                    var afterSpiralOut = horizontalSegments[j + 3];
                                    // Requires spiral, arc and spiral of the same type, followed
                                    // by a line or arc, with radii matching at each of the four
                                    // joints within the linear tolerance.
                                    if (spiralOut.PredefinedType == predType && (afterSpiralOut.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE || afterSpiralOut.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                                        && Math.Abs(previous.EndRadiusOfCurvature - segment.StartRadiusOfCurvature) < linearTolerance && Math.Abs(segment.EndRadiusOfCurvature - next.StartRadiusOfCurvature) < linearTolerance
                                        && Math.Abs(spiralOut.StartRadiusOfCurvature - next.StartRadiusOfCurvature) < linearTolerance && Math.Abs(spiralOut.EndRadiusOfCurvature - afterSpiralOut.StartRadiusOfCurvature) < linearTolerance)
                                    {
                                        // The entity after the outgoing spiral is fixed, and a
                                        // free spiral-curve-spiral with both spiral lengths and
                                        // the arc radius fills the gap; j += 3 plus the loop step
                                        // moves past it.
                                        var lineOn = afterSpiralOut.AddFixed(transform, prevcurveOn.EntityId, entities);
                                        entities.AddFreeSCS(prevcurveOn.EntityId, lineOn.EntityId, segment.SegmentLength * scaleFactor, spiralOut.SegmentLength * scaleFactor, SpiralParamType.Length, Math.Abs(next.StartRadiusOfCurvature) * scaleFactor, false, st);
                                        prevcurveOn = lineOn;
                                        j += 3;
                                        continue;
                                    }
                                }
                            }
                            AlignmentCurve arcOn = null;
                            if (previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                            {
                                // arcOn keeps this fixed arc so the branch below can reuse it
                                // instead of adding a second copy.
                                var curveOn = arcOn = next.AddFixed(transform, prevcurveOn.EntityId, entities);
                                if (previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                                {
                                    try
                                    {
                                        // The first attempt is a floating spiral from the previous
                                        // entity, using the next arc's end radius and the spiral
                                        // length, anticlockwise when the next arc's start radius
                                        // is negative.
                                        entities.AddFloatSpiral(prevcurveOn.EntityId, Math.Abs(next.EndRadiusOfCurvature) * scaleFactor, segment.SegmentLength * scaleFactor, next.StartRadiusOfCurvature < 0, st);
                                        prevcurveOn = curveOn;
                                        j++; continue;
                                    }
                                    catch (Exception) { }
                                }
                                try
                                {
                                    // If the floating spiral fails, a free spiral between the two
                                    // arcs by length is tried, and if that also fails the code
                                    // continues below.
                                    entities.AddFreeSpiral(prevcurveOn.EntityId, curveOn.EntityId, segment.SegmentLength * scaleFactor, SpiralParamType.Length, curveType, st);
                                    prevcurveOn = curveOn;
                                    j++; continue;
                                }
                                catch (Exception) { }
                            }
                            if (next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE || next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                            {
                                // An arc already added by the attempts above is used again.
                                var curveOn = arcOn ?? next.AddFixed(transform, prevcurveOn.EntityId, entities);
                                if (st == SpiralType.AlbertaArchmedes)
                                {
                                    if (Math.Abs(segment.StartRadiusOfCurvature) < linearTolerance || Math.Abs(segment.EndRadiusOfCurvature) < linearTolerance)
                                    {
                                        // For this spiral type with one end on a straight, the A
                                        // value is √(L·R) times the scale, with R the non-zero
                                        // radius; L = 100 and R = 400 at scale 1 give A = 200.
                                        double aValue = Math.Sqrt(segment.SegmentLength * Math.Abs((Math.Abs(segment.StartRadiusOfCurvature) < linearTolerance ? segment.EndRadiusOfCurvature : segment.StartRadiusOfCurvature))) * scaleFactor;
                                        entities.AddFreeSpiral(prevcurveOn.EntityId, curveOn.EntityId, aValue, SpiralParamType.AValue, curveType, st);
                                        prevcurveOn = curveOn;
                                        j++; continue;
                                    }
                                }
                                // Otherwise the free spiral is sized by its scaled length.
                                entities.AddFreeSpiral(prevcurveOn.EntityId, curveOn.EntityId, segment.SegmentLength * scaleFactor, SpiralParamType.Length, curveType, st);
                                prevcurveOn = curveOn;
                                j++; continue;
                            }
                            else if (previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && next.PredefinedType == predType && j + 2 < horizontalSegments.Count)
                            {
                                var afterNext = horizontalSegments[j + 2];
                                if (afterNext.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && Math.Abs(segment.EndRadiusOfCurvature) < linearTolerance && Math.Abs(next.StartRadiusOfCurvature) < linearTolerance && Math.Abs(afterNext.StartRadiusOfCurvature - next.EndRadiusOfCurvature) < linearTolerance)
                                {
                                    var lineOn = afterNext.AddFixed(transform, prevcurveOn.EntityId, entities);
                                    // The pair is described by the ratio of the two spiral
                                    // lengths, for example 60 and 40 give 1.5; j += 2 plus the
                                    // loop step moves past the fixed arc.
                                    entities.AddFreeSSBetweenCurves(prevcurveOn.EntityId, lineOn.EntityId, segment.SegmentLength / next.SegmentLength, SpiralParamType.Length, st);
                                    prevcurveOn = lineOn;
                                    j += 2;
                                    continue;
                                }
                            }
                        }
                    }
                }

                // A line or arc not taken by a pattern above is added as fixed, chained to the
                // previous entity.
                if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE || segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                    prevcurveOn = segment.AddFixed(transform, prevcurveOn.EntityId, entities);
                else
                {
                    if (Math.Abs(segment.StartRadiusOfCurvature) > linearTolerance)
                    {
                        // A spiral from the previous arc's radius down to zero curvature, followed
                        // by a line, is replaced by a free arc of the spiral's length between the
                        // previous entity and that line.
                        if (Math.Abs(segment.EndRadiusOfCurvature) < linearTolerance && next != null && next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE && previous.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && Math.Abs(previous.EndRadiusOfCurvature - segment.StartRadiusOfCurvature) < linearTolerance)
                        {
                            var lineOn = next.AddFixed(transform, prevcurveOn.EntityId, entities);
                            entities.AddFreeCurve(prevcurveOn.EntityId, lineOn.EntityId, Math.Abs(segment.SegmentLength) * scaleFactor, CurveParamType.Length, false, CurveType.Arc);
                            prevcurveOn = lineOn;
                            j++; continue;
                        }
                    }
                    else if (next != null && next.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC && Math.Abs(next.StartRadiusOfCurvature - segment.EndRadiusOfCurvature) < linearTolerance)
                    {
                        var lineOn = next.AddFixed(transform, prevcurveOn.EntityId, entities);
                        entities.AddFreeCurve(prevcurveOn.EntityId, lineOn.EntityId, Math.Abs(segment.SegmentLength) * scaleFactor, CurveParamType.Length, false, CurveType.Arc);
                        prevcurveOn = lineOn;
                        j++; continue;
                    }
                    // Any remaining segment, including a spiral at the end, is added with
                    // AddFixed.
                    prevcurveOn = segment.AddFixed(transform, prevcurveOn.EntityId, entities);
                }
            }
            // Returns true once every segment is placed; exceptions raised here are not caught in
            // this method.
            return true;
        }
    }
}
