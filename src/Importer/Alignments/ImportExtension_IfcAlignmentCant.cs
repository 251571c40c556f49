/*
 * Imports an IFC alignment cant into the rail data of an existing Civil 3D alignment, and holds
 * two helpers that build a vertical profile from IFC vertical segments. Import works in three
 * passes over the cant segments: it picks one pivot method, turns each cant-bearing constant
 * segment and its neighbouring linear transitions into a CantSetout, and then writes those setouts
 * onto the alignment's existing CANT curves as critical stations and applied cant values. Any
 * failure is reported through Civil3DEvent and ends the import, so values written before the
 * failure stay in place. The profile helpers either add fixed entities per segment or build PVIs
 * first and attach curves to them afterwards.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Civil3D;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Civil3D_IFC.Importer.Alignments
{
    /// <summary>
    /// Extension methods that map IFC alignment cant and vertical segments onto Civil 3D alignment
    /// and profile objects.
    /// </summary>
    public static class ImportExtension_IfcAlignmentCant
    {
        /// <summary>
        /// Expects the alignment to already carry CANT curves whose start and end stations match
        /// the full-cant runs in the IFC data; this method only adds critical stations and sets
        /// cant values on them, and never creates curves.
        /// </summary>
        public static void Import(this IfcAlignmentCant alignmentCant, Alignment alignment, CivilDocument doc)
        {
            RailAlignmentInfo railAlignmentInfo = alignment.RailAlignmentInfo;
            // An alignment without rail data cannot hold cant, so the method returns without
            // logging an event.
            if (railAlignmentInfo is null) { return; }

            // Track width is written before any check, so it is kept even when cant creation is
            // aborted later.
            railAlignmentInfo.TrackWidth = alignmentCant.RailHeadDistance;

            // Cant values are compared with the IFC model's tolerance, while stations use the
            // fixed stationTol of one thousandth of a unit.
            double tol = alignmentCant.Database.Tolerance;
            double stationTol = 0.001;
            // CenterLine stays in force when no segment decides a pivot, for example when every
            // segment is flat.
            CantPivotMethodType pivotPoint = CantPivotMethodType.CenterLine;
            // Copied into a list so that the second pass can look at the segments before and after
            // each one by index.
            List<IfcAlignmentCantSegment> cantSegments = alignmentCant.CantSegments.ToList();
            // The first segment that decides a pivot sets it for the whole alignment; detectPivot
            // throws for a cant shape it cannot classify, which aborts the import.
            foreach (var cantSegment in cantSegments)
            {
                try
                {
                    if (detectPivot(cantSegment, tol, out CantPivotMethodType newPivot)) 
                    {
                        pivotPoint = newPivot; 
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Civil3DEvent.AddErrorEvent(alignmentCant, ex.Message);
                    return; // Fail cant creation
                }
            }

            List<CantSetout> cants = new List<CantSetout>();
            for (int i = 0; i < cantSegments.Count; i++)
            {
                IfcAlignmentCantSegment cantSegment = cantSegments[i];
                // Each later segment that decides a pivot must agree with the one chosen in the
                // first pass, since only one pivot method is set on the curves.
                if (detectPivot(cantSegment, tol, out CantPivotMethodType newPivot))
                {
                    if(pivotPoint != newPivot)
                    {
                        Civil3DEvent.AddErrorEvent(alignmentCant, $"Inconsistent Pivot points in segments, Cant creation aborted");
                        return;
                    }
                }

                try
                {
                    // Only constant segments create setouts; linear transitions are read only as
                    // neighbours of a constant segment.
                    if (cantSegment.PredefinedType == IfcAlignmentCantSegmentTypeEnum.CONSTANTCANT)
                    {
                        // A constant segment with both rails level gives no setout, so flat
                        // stretches between cant runs are skipped.
                        bool bCant = Math.Abs(cantSegment.StartCantLeft) > tol || Math.Abs(cantSegment.StartCantRight) > tol;
                        if (bCant)
                        {
                            // Applied cant is the height difference between the rails, so left 0
                            // with right 0.15 and left -0.075 with right 0.075 both give 0.15.
                            double cantApplied = Math.Abs(cantSegment.StartCantRight - cantSegment.StartCantLeft);
                            double start = cantSegment.StartDistAlong;
                            // The full-cant run spans the segment, for example a start of 100 and
                            // a length of 250 give 100 to 350.
                            double end = cantSegment.StartDistAlong + cantSegment.HorizontalLength;
                            CantSetout cant = new CantSetout(start, end, cantApplied);
                            cants.Add(cant);

                            // A segment before the constant one must be a linear transition; its
                            // start becomes the start of attainment and its start cant the cant
                            // there.
                            if(i > 0)
                            {
                                // Lead in clothoid
                                IfcAlignmentCantSegment leadin = cantSegments[i - 1];
                                if (leadin.PredefinedType != IfcAlignmentCantSegmentTypeEnum.LINEARTRANSITION)
                                {
                                    Civil3DEvent.AddErrorEvent(alignmentCant, "Sequence of Cant not supported, Creation aborted " + cantSegment.ToString());
                                    return;
                                }
                                cant.mDistanceStartTransition = leadin.StartDistAlong;
                                cant.mAppliedCantStartTransition = Math.Abs(leadin.StartCantRight - leadin.StartCantLeft);
                            }
                            // The segment after the constant one must be a linear transition too;
                            // its end marks where the run-out finishes, using its end cants. A
                            // setout at either end of the list keeps NaN for the missing
                            // transition.
                            if(i+1 < cantSegments.Count)
                            {
                                // Lead out clothoid
                                IfcAlignmentCantSegment leadout = cantSegments[i + 1];
                                if (leadout.PredefinedType != IfcAlignmentCantSegmentTypeEnum.LINEARTRANSITION)
                                {
                                    Civil3DEvent.AddErrorEvent(alignmentCant, "Sequence of Cant not supported, Creation aborted " + cantSegment.ToString());
                                    return;
                                }
                                cant.mDistanceEndTransition = leadout.StartDistAlong + leadout.HorizontalLength;
                                cant.mAppliedCantEndTransition = Math.Abs(leadout.EndCantRight -leadout.EndCantLeft);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Civil3DEvent.AddErrorEvent(alignmentCant, ex.Message);
                    return;
                }
            }

            try
            {
                // Curves are sorted by start station and matched forward only, so setouts must
                // come in ascending station order for each one to find its curve.
                List<CANTCurve> cantCurves = alignment.CANTCurves.OrderBy(x => x.StartStation).ToList();
                int idxCantCurve = 0;
                foreach (var cant in cants)
                {
                    // There are more setouts than unused curves left.
                    if(idxCantCurve == cantCurves.Count) 
                    {
                        Civil3DEvent.AddErrorEvent(alignmentCant, $"Error resolving cant curves, Cant Creation aborted");
                        return;
                    }
                    CANTCurve cantCurve = cantCurves[idxCantCurve];
                    // Curves whose start is not within stationTol of the setout's full-cant start
                    // are skipped; with a setout at 100 and curves at 50 and 100, the index moves
                    // from 0 to 1.
                    while (Math.Abs(cantCurve.StartStation - cant.mDistanceStartFullCant) > stationTol)
                    {
                        idxCantCurve++;
                        if (idxCantCurve == cantCurves.Count)
                        {
                            Civil3DEvent.AddErrorEvent(alignmentCant, $"Error resolving cant curves, Cant Creation aborted");
                            return;
                        }
                        cantCurve = cantCurves[idxCantCurve];
                        // Once a curve starts beyond the setout, no later curve can match, so the
                        // import stops instead of searching further.
                        if (cantCurve.StartStation > cant.mDistanceStartFullCant + stationTol)
                        {
                            Civil3DEvent.AddErrorEvent(alignmentCant, $"Error resolving cant curves, Cant Creation aborted");
                            return;
                        }
                    }
                    // A matched curve is used up, so the next setout searches only the curves
                    // after it.
                    idxCantCurve++;

                    // Both ends must agree within stationTol; the cant model is never stretched to fit a
                    // mismatched curve.
                    if (Math.Abs(cantCurve.StartStation - cant.mDistanceStartFullCant) > stationTol
                        || Math.Abs(cantCurve.EndStation - cant.mDistanceEndFullCant) > stationTol)
                    {
                        Civil3DEvent.AddErrorEvent(alignmentCant, "Cant segment stationing inconsistent, Cant Creation aborted at distance " + cant.mDistanceStartFullCant);
                        return;
                    }
                    // First add attainment critical stations
                    if (!double.IsNaN(cant.mDistanceStartTransition) && !cantCurve.CANTCriticalStations.IsCriticalStation(cant.mDistanceStartTransition, stationTol))
                    {
                        cantCurve.CANTCriticalStations.Add(cant.mDistanceStartTransition, SuperelevationCriticalStationType.CanalBeginsOrEndsAttainment, SuperelevationAttainmentRegionType.OnTangent);
                    }
                    if (!cantCurve.CANTCriticalStations.IsCriticalStation(cant.mDistanceStartFullCant, stationTol))
                    {
                        cantCurve.CANTCriticalStations.Add(cant.mDistanceStartFullCant, SuperelevationCriticalStationType.CanalBeginsOrEndsAttainment, SuperelevationAttainmentRegionType.OnTangent);
                    }
                    if (!cantCurve.CANTCriticalStations.IsCriticalStation(cant.mDistanceEndFullCant, stationTol))
                    {
                        cantCurve.CANTCriticalStations.Add(cant.mDistanceEndFullCant, SuperelevationCriticalStationType.CanalBeginsOrEndsAttainment, SuperelevationAttainmentRegionType.OnTangent);
                    }
                    if (!double.IsNaN(cant.mDistanceEndTransition) && !cantCurve.CANTCriticalStations.IsCriticalStation(cant.mDistanceEndTransition, stationTol))
                    {
                        cantCurve.CANTCriticalStations.Add(cant.mDistanceEndTransition, SuperelevationCriticalStationType.CanalBeginsOrEndsAttainment, SuperelevationAttainmentRegionType.OnTangent);
                    }
                    // Then set applied cant at critical stations
                    if (!double.IsNaN(cant.mDistanceStartTransition))
                    {
                        // Each applied cant is written only when it differs by more than tol from
                        // the stored value.
                        CANTCriticalStation critical = cantCurve.CANTCriticalStations.GetCriticalStationAt(cant.mDistanceStartTransition, stationTol);
                        if (Math.Abs(cant.mAppliedCantStartTransition - critical.AppliedCANT) > tol)
                        {
                            critical.AppliedCANT = cant.mAppliedCantStartTransition;
                        }
                    }
                    // Both ends of the full-cant run get the same applied cant, which keeps the
                    // cant constant between them.
                    CANTCriticalStation startCant = cantCurve.CANTCriticalStations.GetCriticalStationAt(cant.mDistanceStartFullCant, stationTol);
                    if (Math.Abs(cant.mAppliedCant - startCant.AppliedCANT) > tol)
                    {
                        startCant.AppliedCANT = cant.mAppliedCant;
                    }
                    CANTCriticalStation endCant = cantCurve.CANTCriticalStations.GetCriticalStationAt(cant.mDistanceEndFullCant, stationTol);
                    if (Math.Abs(cant.mAppliedCant - endCant.AppliedCANT) > tol)
                    {
                        endCant.AppliedCANT = cant.mAppliedCant;
                    }
                    if (!double.IsNaN(cant.mDistanceEndTransition))
                    {
                        CANTCriticalStation critical = cantCurve.CANTCriticalStations.GetCriticalStationAt(cant.mDistanceEndTransition, stationTol);
                        if (Math.Abs(cant.mAppliedCantEndTransition - critical.AppliedCANT) > tol)
                        {
                            critical.AppliedCANT = cant.mAppliedCantEndTransition;
                        }
                    }
                    // The pivot from the first pass is set on every matched curve.
                    cantCurve.CantPivotMethod = pivotPoint;
                }
            }
            catch (Exception ex)
            {
                // Errors thrown by the Civil 3D calls are reported; since this is the last step,
                // nothing further needs to be skipped.
                Civil3DEvent.AddErrorEvent(alignmentCant, ex.Message);
            }
                
        }

        /// <summary>
        /// One constant-cant run with optional transitions on each side. A NaN transition distance
        /// means there is no transition on that side, and the transition cants then keep their
        /// default of 0.
        /// </summary>
        internal class CantSetout
        {
            internal double mDistanceStartTransition = double.NaN;
            internal double mDistanceStartFullCant = double.NaN;
            internal double mDistanceEndFullCant = double.NaN;
            internal double mDistanceEndTransition = double.NaN;
            internal double mAppliedCant;
            internal double mAppliedCantStartTransition;
            internal double mAppliedCantEndTransition;

            /// <summary>
            /// Transition data is filled in by Import after construction, from the segments next to
            /// this one.
            /// </summary>
            internal CantSetout(double stationStartFullCant, double stationEndFullCant, double appliedCant)
            {
                mDistanceStartFullCant = stationStartFullCant;
                mDistanceEndFullCant = stationEndFullCant;
                mAppliedCant = appliedCant;
            }
        }

        /// <summary>
        /// Classifies a cant segment by which rail moves from its start to its end cant. It returns
        /// false when the segment says nothing about the pivot (a level constant segment or a
        /// level-to-level transition), returns true with a pivot when the shape matches a known
        /// case, and throws for any other shape.
        /// </summary>
        private static bool detectPivot(IfcAlignmentCantSegment segment, double tol, out CantPivotMethodType pivot)
        {
            pivot = CantPivotMethodType.CenterLine;

            double cantStartLeft = segment.StartCantLeft;
            double cantStartRight = segment.StartCantRight;
            // A missing end cant counts as 0, so a segment without end values is read as ending
            // level.
            double cantEndLeft = double.IsNaN(segment.EndCantLeft) ? 0 : segment.EndCantLeft;
            double cantEndRight = double.IsNaN(segment.EndCantRight) ? 0 : segment.EndCantRight;

            // The first branch covers a segment whose left rail starts level; the else branch
            // covers a left rail that starts raised or lowered.
            if (Math.Abs(cantStartLeft) < tol) // Start Cant left == 0
            {
                if (Math.Abs(cantStartRight) < tol) // Start Cant right == 0
                {
                    // Is a constant cant segment
                    if (segment.PredefinedType == IfcAlignmentCantSegmentTypeEnum.CONSTANTCANT)
                    {
                        //Decline to assign pivot point until we learn more
                        return false;
                    }

                    if (Math.Abs(cantEndLeft) < tol) // End Cant left == 0
                    {
                        if (Math.Abs(cantEndRight) < tol) // End cant right == 0
                        {
                            // Is a flat to flat clothoid
                            return false;
                        }
                        else
                        {
                            // Only the right rail moves away from level: a negative end gives
                            // HighRail and a positive end gives LowRail, for example an end of
                            // 0.15 gives LowRail.
                            pivot = cantEndRight < 0 ? CantPivotMethodType.HighRail : CantPivotMethodType.LowRail;
                            return true;
                        }
                    }
                    else
                    {
                        if (Math.Abs(cantEndRight) < tol) // End cant right == 0
                        {
                            pivot = cantEndLeft < 0 ? CantPivotMethodType.HighRail : CantPivotMethodType.LowRail;
                            return true;
                        }
                        else
                        {
                            // Both rails end raised or lowered by equal and opposite amounts, such
                            // as -0.075 and 0.075, which means rotation about the centre line.
                            // Other end values fall through to the exception.
                            if (Math.Abs(cantEndLeft + cantEndRight) < tol)
                            {
                                pivot = CantPivotMethodType.CenterLine;
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // The right rail starts off level and the left stays level at the end, so the
                    // sign of the right cant picks the pivot; a change of sign between start and
                    // end falls through to the exception.
                    if(Math.Abs(cantEndLeft) < tol) // End Cant left == 0
                    {
                        if (cantStartRight > 0 && cantEndRight >= 0) // Moving from center to low
                        {
                            pivot = CantPivotMethodType.LowRail;
                            return true;
                        }
                        else if (cantStartRight < 0 && cantEndRight <= 0) // Moving from center to high rail
                        {
                            pivot = CantPivotMethodType.HighRail;
                            return true;
                        }
                    }
                }
               
            }
            else
            {
                if (Math.Abs(cantStartRight) < tol) // Start Cant right == 0
                {
                    if (Math.Abs(cantEndRight) < tol) // End cant right == 0
                    {
                        // Because the absolute left cant is at least tol in this branch, this test
                        // holds only for a left start cant of -tol or less, so a negative left
                        // cant that does not turn positive gives HighRail.
                        if (cantStartLeft < tol) // Moving from center to high rail
                        {
                            if(cantEndLeft < tol)
                            {
                                pivot = CantPivotMethodType.HighRail;
                                return true;
                            }
                        }
                        else
                        {
                            if(cantEndLeft > -tol)
                            {
                                pivot = CantPivotMethodType.LowRail;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // The left rail starts off level and the right moves away from level, so
                        // the sign of the right end cant picks the pivot.
                        if (cantEndRight > tol) // Moving from center to low rail
                        {
                            pivot = CantPivotMethodType.LowRail;
                            return true;
                        }
                        else // Moving from center to high rail
                        {
                            pivot = CantPivotMethodType.HighRail;
                            return true;
                        }
                        
                    }
                }
                else
                {
                    // Hopefully a bridged transition
                    if(Math.Abs(cantStartLeft + cantStartRight) < tol && Math.Abs(cantEndLeft + cantEndRight) < tol)
                    {
                        pivot = CantPivotMethodType.CenterLine;
                        return true;
                    }
                }
            }

            // Reached by every shape that none of the branches above returns for.
            throw new Exception($"Pivot not detected as centre, low or high rail for " + segment.ToString());
        }

        /// <summary>
        /// Adds one fixed entity per vertical segment and returns true, or clears the profile and
        /// returns false at the first segment that is neither a constant gradient nor a parabolic
        /// arc.
        /// </summary>
        private static bool SetProfileFixed(Alignment alignment, Profile profile, List<IfcAlignmentVerticalSegment> verticalSegments)
        {
            foreach (var segment in verticalSegments)
            {
                Point2d st = new Point2d(segment.StartDistAlong, segment.StartHeight);
                // The end point uses the height evaluated at the segment's length, so curved
                // segments end on their own curve and not on the start gradient.
                double endHeight = segment.HeightAt(segment.HorizontalLength);
                Point2d ed = new Point2d(segment.StartDistAlong + segment.HorizontalLength,
                    endHeight);
                if (segment.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT)
                {
                    profile.Entities.AddFixedTangent(st, ed);
                }
                else if (segment.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC)
                {
                    // Falling gradient is treated as crest, rising as sag.
                    VerticalCurveType curveType = segment.EndGradient < segment.StartGradient ? VerticalCurveType.Crest : VerticalCurveType.Sag;
                    // The IFC radius of curvature is passed as given, with the crest or sag choice
                    // made above.
                    profile.Entities.AddFixedSymmetricParabolaByTwoPointsAndRadius(st, ed, curveType, segment.RadiusOfCurvature);
                }
                else
                {
                    // Clearing removes the entities already added, so the caller never gets a
                    // partial fixed profile.
                    profile.Entities.Clear();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the profile as one fixed tangent over the full extent, breaks it with a PVI for
        /// each tangent start and for each curve's tangent intersection, and then adds the curves
        /// at those PVIs. Throws for shapes it cannot place.
        /// </summary>
        private static void SetProfilePVI(Alignment alignment, Profile profile, List<IfcAlignmentVerticalSegment> verticalSegments, double tol)
        {
            IfcAlignmentVerticalSegment first = verticalSegments.First();
            IfcAlignmentVerticalSegment last = verticalSegments.Last();
            IfcAlignmentVerticalSegment current = first;
            double stationStart = first.StartDistAlong;
            // A profile starting before station 0 is rejected; a small negative start within tol
            // is accepted.
            if(stationStart < -tol)
            {
                throw new Exception($"Profile extent not supported!");
            }
            Point2d start = new Point2d(stationStart, current.StartHeight);
            // The first segment's line is drawn from its start gradient and is the incoming
            // tangent for the first curve.
            Point2d end = new Point2d(stationStart + current.HorizontalLength, current.StartHeight + current.StartGradient * current.HorizontalLength);
            Line2d currentLine = new Line2d(start, end);
            double stationEnd = last.StartDistAlong + last.HorizontalLength;
            // An end station within tol of the alignment length is snapped to it, so 999.9995 with
            // a length of 1000 and a tol of 0.001 becomes 1000.
            if (Math.Abs(stationEnd - alignment.Length) < tol)
            {
                stationEnd = alignment.Length;
            }
            double endHeight = last.HeightAt(last.HorizontalLength);
            Point2d endPoint = new Point2d(stationEnd, endHeight);
            // This single tangent from start to end is the base that the added PVIs split into
            // grades.
            profile.Entities.AddFixedTangent(start, endPoint);
            List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>> circularArcs = new List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>>();
            List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>> parabolicArcs = new List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>>();
            // Starts at 1 because the first segment already gave the starting line.
            for (int i = 1; i < verticalSegments.Count; i++)
            {
                IfcAlignmentVerticalSegment segment = verticalSegments[i];
                if(segment.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT)
                {
                    // A constant-gradient segment adds a PVI at its start and becomes the incoming
                    // line for the next curve.
                    profile.PVIs.AddPVI(segment.StartDistAlong, segment.StartHeight);
                    currentLine = new Line2d(
                        new Point2d(segment.StartDistAlong, segment.StartHeight),
                        new Point2d(segment.StartDistAlong + segment.HorizontalLength, segment.StartHeight + segment.StartGradient * segment.HorizontalLength));
                }
                else
                {
                    Point2d nextStart, nextEnd;
                    // A curve's PVI is where the incoming line meets the outgoing tangent, which
                    // is the next segment's line or, for the last segment, a line through the end
                    // point at the curve's end gradient: an end of (1000, 50) with an end gradient
                    // of 0.02 gives (1001, 50.02).
                    if(i+1 < verticalSegments.Count)
                    {
                        IfcAlignmentVerticalSegment next = verticalSegments[i + 1];
                        nextStart = new Point2d(next.StartDistAlong, next.StartHeight);
                        nextEnd = new Point2d(next.StartDistAlong + next.HorizontalLength, next.StartHeight + next.StartGradient * next.HorizontalLength);
                    }
                    else
                    {
                        nextStart = endPoint;
                        nextEnd = new Point2d(endPoint.X + 1, endPoint.Y + segment.EndGradient);

                    }
                    Line2d nextLine = new Line2d(nextStart, nextEnd);
                    Point2d[] intersections = currentLine.IntersectWith(nextLine);
                    // Parallel or missing tangents give no single PVI, so the sequence is
                    // rejected.
                    if(intersections == null || intersections.Length != 1)
                    {
                        throw new Exception("Unsupported Profile sequence!");
                    }
                    Point2d intersection = intersections[0];
                    if(segment.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC)
                    {
                        // A circular arc needs a usable radius to be placed.
                        if(double.IsNaN(segment.RadiusOfCurvature) || Math.Abs(segment.RadiusOfCurvature) < tol)
                        {
                            throw new Exception($"Radius of Curvature not provided for vertical segment " + segment.ToString());
                        }
                        ProfilePVI pvi = profile.PVIs.AddPVI(intersection.X, intersection.Y);
                        circularArcs.Add(new Tuple<ProfilePVI, IfcAlignmentVerticalSegment>(pvi, segment));
                    }
                    else if(segment.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC)
                    {
                        ProfilePVI pvi = profile.PVIs.AddPVI(intersection.X, intersection.Y);
                        parabolicArcs.Add(new Tuple<ProfilePVI, IfcAlignmentVerticalSegment>(pvi, segment));
                    }
                    else
                    {
                        throw new NotImplementedException($"Vertical Profile " + segment.PredefinedType.ToString());
                    }
                    // The next segment's line becomes the incoming line, and the extra increment
                    // skips that segment, so no PVI is added at its start.
                    currentLine = nextLine;
                    i++;
                }
            }
            // Curves are attached only after every PVI exists, looking each PVI up again by its
            // station and elevation.
            foreach (var tuple in circularArcs)
            {
                ProfilePVI pvi = tuple.Item1;
                IfcAlignmentVerticalSegment segment = tuple.Item2;
                try
                {
                    ProfilePVI pviAt = profile.PVIs.GetPVIAt(pvi.Station, pvi.Elevation);
                    // The radius is tried first; if Civil 3D rejects it, the curve is placed by
                    // the segment's horizontal length instead.
                    profile.Entities.AddFreeCircularCurveByPVIAndRadius(pviAt, Math.Abs(segment.RadiusOfCurvature));
                }
                catch (Exception)
                {
                    try
                    {
                        ProfilePVI pviAt = profile.PVIs.GetPVIAt(pvi.Station, pvi.Elevation);
                        profile.Entities.AddFreeCircularCurveByPVIAndLength(pviAt, Math.Abs(segment.HorizontalLength));
                    }
                    catch (Exception ex2)
                    {
                        // If the length fallback also fails, its exception is passed on to the
                        // caller.
                        throw ex2;
                    }
                }
            }
            foreach (var tuple in parabolicArcs)
            {
                ProfilePVI pvi = tuple.Item1;
                IfcAlignmentVerticalSegment segment = tuple.Item2;
                try
                {
                    // Each parabola is centred on its PVI, with a curve length equal to the
                    // segment's horizontal length.
                    profile.Entities.AddFreeSymmetricParabolaByPVIAndCurveLength(pvi, segment.HorizontalLength);
                }
                catch (Exception ex2)
                {
                    throw ex2;
                }
            }

        }




    }
}
