/*
 * Builds Civil 3D profiles from IFC vertical alignments, and converts legacy IFC 2D vertical
 * alignments into the segment-based form. CreateProfile reuses a profile the repository already
 * maps to the GlobalId, or samples a surface when a "Source" product assignment maps to one, or
 * else lays out a new profile. It then passes any remaining vertical segments to SetProfilePVI,
 * records the import and maps a gradient curve taken from the representation. SetProfilePVI trims
 * the segments to the alignment's extent and spans them with one fixed tangent. It adds PVIs at
 * interior tangents and at the tangent intersections around each arc, then attaches the circular
 * and parabolic curves. upgrade shifts legacy segments by the horizontal start distance and fills
 * in end gradients and curve types, using computeGradient for circular arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using Autodesk.Civil.ApplicationServices;
using GeometryGym.Ifc;
using Civil3D_IFC.Civil3D;



namespace Civil3D_IFC.Importer.Alignments
{
    /// <summary>
    /// Extension methods that turn GeometryGym IFC vertical alignment objects into Civil 3D profile
    /// geometry.
    /// </summary>
    public static class ImportExtension_IfcAlignmentVertical
    {
        /// <summary>
        /// Returns the profile for alignmentVertical on alignment, or null when a layout profile
        /// cannot be created. New profiles take their layer, style and label set from the drawing's
        /// default profile settings. scale converts IFC lengths and heights into drawing units
        /// before PVIs are placed.
        /// </summary>
        public static Autodesk.Civil.DatabaseServices.Profile CreateProfile(this IfcAlignmentVertical alignmentVertical, Alignment alignment, ImportFactory importFactory, double scale)
        {
            ImportEntityRepository eR = importFactory.mImportEntityRepository;
            CivilDocument civilDoc = importFactory.CivilDocument;
            ObjectId layerId = civilDoc.Settings.DrawingSettings.ObjectLayerSettings.GetObjectLayerSetting(SettingsObjectLayerType.Profile).LayerId;
            SettingsProfile dfltSettings = civilDoc.Settings.GetSettings<SettingsProfile>();
            ObjectId profileStyleId = civilDoc.Styles.ProfileStyles[dfltSettings.StyleSettings.ProfileStyle.Value];
            ObjectId profileLabelSetStyleId = civilDoc.Styles.LabelSetStyles.ProfileLabelSetStyles[dfltSettings.StyleSettings.ProfileLabelSet.Value];

            string name = alignmentVertical.Name;
            // A non-null result means this GlobalId was imported before, and that profile is
            // updated rather than a new one being created.
            Profile profile = importFactory.mImportEntityRepository.IdentifyPreviousImport<Profile>(alignmentVertical.GlobalId);
            bool createByLayout = profile is null;

            Autodesk.AutoCAD.DatabaseServices.ObjectId profileId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;

            // Only the first product assignment named "Source", compared case-insensitively, is
            // considered as a surface source.
            var assignsToProduct = alignmentVertical.HasAssignments.OfType<IfcRelAssignsToProduct>()
    .Where(x => String.Compare(x.Name, "Source", true) == 0).FirstOrDefault();

            var verticalSegments = alignmentVertical.VerticalSegments.ToList();

            List<IfcRepresentationItem> representations;
            IfcGradientCurve gc;
            if (assignsToProduct != null)
            {
                IfcProduct product = assignsToProduct.RelatingProduct as IfcProduct;
                ObjectId surfaceId = importFactory.mImportEntityRepository.GetSurfaceId(product);
                if (surfaceId != ObjectId.Null)
                {
                    // A surface profile takes its geometry from the surface, so the IFC segments
                    // are dropped and SetProfilePVI is not run below.
                    verticalSegments.Clear();
                    // An earlier profile is reused only if it was sampled from this same surface;
                    // otherwise a new surface profile is created.
                    createByLayout = profile is null || surfaceId != profile.DataSourceId;
                    if (!createByLayout && !string.IsNullOrEmpty(name) && String.Compare(profile.Name, name, false) != 0)
                    {
                        profile.Name = eR.GenerateUniqueName(name, alignmentVertical.GlobalId, eR.mProfileNames);
                    }
                    else if (createByLayout)
                    {
                        name = eR.GenerateUniqueName(name, alignmentVertical.GlobalId, eR.mProfileNames);
                        profileId = Profile.CreateFromSurface(name, alignment.Id, surfaceId, layerId, profileStyleId, profileLabelSetStyleId);
                        if (profileId != ObjectId.Null)
                        {
                            profile = profileId.GetObject(OpenMode.ForWrite) as Profile;
                            // If CreateFromSurface returns a null id or the object is not a
                            // Profile, createByLayout stays true and a layout profile is created
                            // below instead.
                            createByLayout = profile is null;
                        }
                    }
                }
            }
            // Reached on a first import without a usable surface, or when the surface profile
            // could not be made; the new profile starts empty and gets its geometry from
            // SetProfilePVI.
            if (createByLayout)
            {
                name = eR.GenerateUniqueName(name, alignmentVertical.GlobalId, eR.mProfileNames);
                profileId = Profile.CreateByLayout(name, alignment.Id, layerId, profileStyleId, profileLabelSetStyleId);
                if (profileId == ObjectId.Null)
                {
                    return null;
                }
                profile = profileId.GetObject(OpenMode.ForWrite) as Profile;
            }
            // For a reused layout profile, SetProfilePVI clears its entities and rebuilds them
            // from the current segments.
            if (verticalSegments.Count > 0)
            {
                SetProfilePVI(alignment, profile, verticalSegments, scale, importFactory.GeometryDeviationTolerance);
            }
            importFactory.FinishObjectImport(profile, alignmentVertical, false);


            representations = new List<IfcRepresentationItem>();
            // The vertical's own representation is preferred; the nesting parent product's
            // representation is used only when the vertical has none.
            if (alignmentVertical.Representation != null)
            {
                representations.AddRange(alignmentVertical.Representation.Representations.SelectMany(x => x.Items));
            }
            else if (alignmentVertical.Nests != null && alignmentVertical.Nests.RelatingObject is IfcProduct product && product.Representation != null)
            {
                representations.AddRange(product.Representation.Representations.SelectMany(x => x.Items));
            }
            // A segmented reference curve is accepted only through its base curve, and only if
            // that base is itself a gradient curve.
            gc = representations.OfType<IfcGradientCurve>().FirstOrDefault();
            if (gc == null)
            {
                var src = representations.OfType<IfcSegmentedReferenceCurve>().FirstOrDefault();
                if (src != null)
                {
                    gc = src.BaseCurve as IfcGradientCurve;
                }
            }
            if (gc != null)
            {
                importFactory.MapProfile(gc, profile);
            }


            return profile;
        }


        /// <summary>
        /// Adds fixed entities directly at the segments' own distances and heights, without scale
        /// or the alignment's starting station. A constant gradient becomes a fixed tangent and a
        /// parabolic arc a fixed symmetric parabola through its end points. Any other type clears
        /// every entity added so far and returns false, leaving the profile empty.
        /// </summary>
        static bool SetProfileFixed(Alignment alignment, Profile profile, List<IfcAlignmentVerticalSegment> verticalSegments)
        {
            foreach (IfcAlignmentVerticalSegment seg in verticalSegments)
            {
                Point2d start = new Point2d(seg.StartDistAlong, seg.StartHeight);
                double height = seg.HeightAt(seg.HorizontalLength);
                Point2d end = new Point2d(seg.StartDistAlong + seg.HorizontalLength, height);
                if (seg.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT)
                {
                    profile.Entities.AddFixedTangent(start, end);
                }
                else if (seg.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC)
                {
                    // A falling gradient is treated as Crest and a rising one as Sag.
                    VerticalCurveType vct = seg.EndGradient < seg.StartGradient ? VerticalCurveType.Crest : VerticalCurveType.Sag;
                    profile.Entities.AddFixedSymmetricParabolaByTwoPointsAndRadius(start, end, vct, seg.RadiusOfCurvature);

                }
                else
                {
                    profile.Entities.Clear();
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Rebuilds profile as PVI geometry from verticalSegments, whose distances are relative to
        /// the alignment start. Each station is distance * scale + alignment.StartingStation and
        /// each elevation is height * scale. The list must hold at least one segment. Throws when
        /// the profile starts beyond the alignment, when no segment reaches distance zero, when an
        /// arc's tangents do not meet in one point, or when a circular arc has no radius.
        /// </summary>
        static void SetProfilePVI(Alignment alignment, Profile profile, List<IfcAlignmentVerticalSegment> verticalSegments, double scale, double importTolerance)
        {
            profile.Entities.Clear();
            double startStation = alignment.StartingStation;
            var begin = verticalSegments[0];
                         
            var finish = verticalSegments.Last();
            var startSegment = begin;
            double newStart = begin.StartDistAlong;
            double newHeight = begin.StartHeight;
            double remainingExtent = begin.HorizontalLength;

            double al = alignment.Length;
            int startIx = 0;
            int stopIx = verticalSegments.Count - 1;
            if (newStart * scale > al)
            {
                throw new Exception("Start vertical profile beyond horizontal length");
            }
            // A start within tolerance of zero snaps to zero; a positive start is kept, so the
            // profile may begin after the alignment start.
            if (Math.Abs(newStart) < importTolerance)
            {
                newStart = 0;
            }
            else
            {
                // Segments lying wholly before distance zero are skipped. A constant gradient that
                // crosses zero is cut there: with StartDistAlong -5, HorizontalLength 20,
                // StartHeight 100 and StartGradient 0.02, the profile starts at 0 with height
                // 100.1 and 15 units left on that tangent.
                while (newStart < -importTolerance)
                {
                    if (begin.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT && begin.StartDistAlong + begin.HorizontalLength > -importTolerance)
                    {
                        newStart = 0;
                        remainingExtent = begin.HorizontalLength + begin.StartDistAlong;
                        newHeight = begin.StartHeight - begin.StartDistAlong * begin.StartGradient;
                        break;
                    }
                    startIx++;
                    if (startIx >= verticalSegments.Count)
                    {
                        throw new Exception("Negative vertical profile stationing");
                    }

                    begin = startSegment = verticalSegments[startIx];
                    newStart = begin.StartDistAlong;
                    newHeight = begin.StartHeight;
                    remainingExtent = begin.HorizontalLength;
                }
            }
            double finishStationAlignmentRef = (finish.StartDistAlong + finish.HorizontalLength) * scale;

            // Trailing segments that start past the alignment end are dropped. The first one that
            // starts before the end is cut at the alignment length: with length 500 and a last
            // segment from 480 to 520 at scale 1, the profile ends at 500 on that segment. If
            // every segment is dropped, stopIx reaches -1 and the PVI loop below does not run.
            while (finishStationAlignmentRef > (al + importTolerance))
            {
                if (finish.StartDistAlong * scale < al) //chop horizontal and vertical
                {
                    finishStationAlignmentRef = al;
                    break;
                }
                stopIx--;
                if (stopIx < 0)
                {
                    break;
                }
                finish = verticalSegments[stopIx];
                finishStationAlignmentRef = (finish.StartDistAlong + finish.HorizontalLength) * scale;
            }
            //this connects to first segment & gets stationing right
            Point2d start = new Point2d(newStart * scale + startStation, newHeight * scale);
            // lastLine is the first tangent, running from the profile start along the start
            // segment's StartGradient for its remaining length; the first arc's PVI is found by
            // intersecting it.
            Point2d end = new Point2d(newStart * scale + remainingExtent * scale + startStation, newHeight * scale + startSegment.StartGradient * remainingExtent * scale);
            Line2d lastLine = new Line2d(start, end);
            if (Math.Abs(finishStationAlignmentRef - alignment.Length) < importTolerance)
            {
                finishStationAlignmentRef = alignment.Length;// added just for the rounding to tolerance in case of cutting
            }
            // The end height comes from the finish segment's own HeightAt at the local distance,
            // so a cut segment ends on its curve rather than on a tangent.
            double finishHeightAlignmentRef = finish.HeightAt(finishStationAlignmentRef / scale - finish.StartDistAlong) *scale;
            Point2d endLink = new Point2d(finishStationAlignmentRef + startStation, finishHeightAlignmentRef);

            // One fixed tangent spans the whole profile from start to endLink, and every PVI below
            // is added onto it.
            profile.Entities.AddFixedTangent(start, endLink);

            // Arc PVIs are collected together with their segments so that curves are attached only
            // once all PVIs are in place.
            List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>> circularArcs = new List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>>();
            List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>> parabolicArcs = new List<Tuple<ProfilePVI, IfcAlignmentVerticalSegment>>();


            for (int i = startIx; i <= stopIx; ++i)
            {
                IfcAlignmentVerticalSegment seg = verticalSegments[i];
                // Segments shorter than the tolerance add no PVI.
                if (seg.HorizontalLength < importTolerance)
                {
                    continue;
                }
                if (seg.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT)
                {
                    // Only interior tangents, neither at startIx nor at stopIx, add a PVI at their
                    // start point; lastLine then follows this tangent for the next arc.
                    if (i > startIx && i < stopIx)
                    {
                        profile.PVIs.AddPVI(seg.StartDistAlong * scale + startStation, seg.StartHeight * scale);
                        lastLine = new Line2d(new Point2d(seg.StartDistAlong * scale + startStation, seg.StartHeight * scale), new Point2d(seg.StartDistAlong * scale + seg.HorizontalLength * scale + startStation, seg.StartHeight * scale + seg.StartGradient * seg.HorizontalLength * scale));
                    }
                }
                else//Circular arc or Parabola
                {
                    Point2d nextStart;
                    Point2d nextEnd;
                    // The outgoing tangent uses the next segment's start point and StartGradient.
                    // After the final segment, it runs from endLink with the arc's EndGradient
                    // over a run of one unit.
                    if ((i + 1) < verticalSegments.Count)
                    {
                        var nextSeg = verticalSegments[i + 1];
                        nextStart = new Point2d(nextSeg.StartDistAlong * scale + startStation, nextSeg.StartHeight * scale);
                        nextEnd = new Point2d(nextSeg.StartDistAlong * scale + nextSeg.HorizontalLength * scale + startStation, nextSeg.StartHeight * scale + nextSeg.StartGradient * nextSeg.HorizontalLength * scale);
                    }
                    else
                    {
                        nextStart = endLink;
                        nextEnd = new Point2d(endLink.X + 1, endLink.Y + seg.EndGradient);

                    }
                    Line2d nextLine = new Line2d(nextStart, nextEnd);

                    // The PVI is where the incoming and outgoing tangents meet. Example with scale
                    // 1 and starting station 0: incoming y = 100 + 0.02x, an arc from 100 to 200,
                    // and an outgoing tangent from (200, 102.5) with gradient -0.01. The lines
                    // meet at (150, 103), the midpoint of a symmetric curve. Parallel tangents
                    // give no single point and throw.
                    Point2d[] intersections = lastLine.IntersectWith(nextLine);
                    if (intersections == null || intersections.Length != 1)
                    {
                        throw new Exception("Unsupported Profile sequence!");
                    }
                    Point2d PVI = intersections[0];
                    // A PVI outside the arc's own station range is only logged; the PVI is still
                    // added.
                    if (PVI.X < seg.StartDistAlong * scale + startStation || PVI.X > seg.StartDistAlong * scale + seg.HorizontalLength * scale + startStation)
                    {
                        Civil3DEvent.AddErrorEvent(seg.ToString(), "Problem with extent of vertical segment");
                    }
                    if (seg.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC)
                    {
                        if (double.IsNaN(seg.RadiusOfCurvature) || Math.Abs(seg.RadiusOfCurvature) < importTolerance)
                        {
                            throw new Exception("Radius of Curvature not provided for vertical segment " + seg.ToString());
                        }
                        ProfilePVI pvi = profile.PVIs.AddPVI(PVI.X, PVI.Y);
                        circularArcs.Add(new Tuple<ProfilePVI, IfcAlignmentVerticalSegment>(pvi, seg));
                    }
                    else if (seg.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC)
                    {
                        ProfilePVI pvi = profile.PVIs.AddPVI(PVI.X, PVI.Y);
                        parabolicArcs.Add(new Tuple<ProfilePVI, IfcAlignmentVerticalSegment>(pvi, seg));
                    }
                    else
                    {
                        throw new NotImplementedException("Vertical Profile " + seg.PredefinedType);
                    }

                    lastLine = nextLine;
                    // The next segment served as the outgoing tangent, and its start is the arc's
                    // end, so it gets no PVI of its own and is skipped.
                    ++i; //skip as already took account of it in next step
                }
            }
            foreach (Tuple<ProfilePVI, IfcAlignmentVerticalSegment> t in circularArcs)
            {
                ProfilePVI pvi = t.Item1;
                IfcAlignmentVerticalSegment seg = t.Item2;
                try
                {
                    // Each PVI is looked up again by station and elevation before its curve is
                    // attached. If fitting by radius throws, the curve is retried with the
                    // segment's horizontal length as its length, and a second failure is rethrown.
                    ProfilePVI created = profile.PVIs.GetPVIAt(pvi.Station, pvi.Elevation);
                    profile.Entities.AddFreeCircularCurveByPVIAndRadius(created, Math.Abs(seg.RadiusOfCurvature * scale));
                }
                catch (Exception)
                {
                    try
                    {
                        ProfilePVI created = profile.PVIs.GetPVIAt(pvi.Station, pvi.Elevation);
                        profile.Entities.AddFreeCircularCurveByPVIAndLength(created, Math.Abs(seg.HorizontalLength * scale));
                    }
                    catch (Exception ex)
                    {
                        throw ex; //something is wrong
                    }
                }
            }
            foreach (Tuple<ProfilePVI, IfcAlignmentVerticalSegment> t in parabolicArcs)
            {
                ProfilePVI pvi = t.Item1;
                IfcAlignmentVerticalSegment seg = t.Item2;
                try
                {
                    // A symmetric parabola's curve length is the segment's horizontal length,
                    // converted to drawing units.
                    profile.Entities.AddFreeSymmetricParabolaByPVIAndCurveLength(pvi, seg.HorizontalLength * scale);
                }
                catch (Exception ex)
                {
                    throw ex; //something is wrong
                }
            }
            return;
        }

        /// <summary>
        /// Converts a legacy IfcAlignment2DVertical into an IfcAlignmentVertical in the same
        /// database. Each distance is shifted by horizontalStartDistance, so a legacy segment at
        /// 1050 with a horizontal start of 1000 starts at 50.
        /// </summary>
        internal static IfcAlignmentVertical upgrade(this IfcAlignment2DVertical legacyVertical, double horizontalStartDistance)
        {
            DatabaseIfc db = legacyVertical.Database;
            IfcAlignmentVertical result = new IfcAlignmentVertical(db);
            IfcAlignmentVerticalSegment previous = null;
            foreach (IfcAlignment2DVerticalSegment seg in legacyVertical.Segments)
            {
                IfcAlignmentVerticalSegment vertical = new IfcAlignmentVerticalSegment(db, seg.StartDistAlong - horizontalStartDistance, seg.HorizontalLength, seg.StartHeight, seg.StartGradient);
                // A difference below 0.01 sets the previous end gradient exactly to this start
                // gradient, so consecutive segments join without a step; larger differences are
                // left unchanged.
                if (previous != null && Math.Abs(previous.EndGradient - seg.StartGradient) < 0.01) //Some places export or clip vertical within the horizontal seems to cause a slight error in consistency
                {
                    previous.EndGradient = seg.StartGradient;
                }
                {
                    if (seg is IfcAlignment2DVerSegCircularArc)
                    {
                        IfcAlignment2DVerSegCircularArc circular = seg as IfcAlignment2DVerSegCircularArc;
                        vertical.RadiusOfCurvature = circular.Radius;
                        // computeGradient subtracts the arc's own legacy StartDistAlong, so the
                        // end is passed as a legacy distance rather than a shifted one.
                        vertical.EndGradient = circular.computeGradient(seg.StartDistAlong + seg.HorizontalLength);
                        vertical.PredefinedType = IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC;
                    }
                    else if (seg is IfcAlignment2DVerSegParabolicArc)
                    {
                        IfcAlignment2DVerSegParabolicArc parabolic = seg as IfcAlignment2DVerSegParabolicArc;
                        // The parabola constant is stored as RadiusOfCurvature.
                        vertical.RadiusOfCurvature = parabolic.ParabolaConstant;
                        // The parabola's end gradient changes linearly over its length, falling on a
                        // convex (crest) arc; with start gradient 0.01, length 100 and
                        // ParabolaConstant 5000 it is 0.01 + 100 / 5000 = 0.03 on a sag.
                        vertical.EndGradient = seg.StartGradient + (parabolic.IsConvex ? -1 : 1) * seg.HorizontalLength / parabolic.ParabolaConstant;
                        vertical.PredefinedType = IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC;
                    }
                }
                // The segment is wrapped for result by constructing an IfcAlignmentSegment with
                // it; the new object is not kept here.
                new IfcAlignmentSegment(result, vertical);
                previous = vertical;
            }
            return result;
       }

        /// <summary>
        /// Returns the gradient at distAlong, which uses the same distance basis as
        /// circular.StartDistAlong, on a circular vertical arc defined by its start gradient and
        /// radius.
        /// </summary>
        internal static double computeGradient(this IfcAlignment2DVerSegCircularArc circular, double distAlong)
        {
            double len = distAlong - circular.StartDistAlong;
            double radius = circular.Radius;
            double slope = circular.StartGradient;
            double cosine = 1 / (Math.Sqrt(1 + slope * slope));
            // sine is the radius times the sine of the start tangent angle. For a positive start
            // gradient, it is the horizontal offset from the start to the circle's level point,
            // which lies ahead of the start on a crest and behind it on a sag.
            double sine = slope * radius * cosine;
            if (circular.IsConvex)
            {
                // y is the vertical distance from the circle's centre to the arc. Example: radius
                // 1000, start gradient 0 and len 100 on a crest give y ≈ 994.99 and a gradient of
                // -100 / 994.99 ≈ -0.1005. The offset must stay within the radius, or Math.Sqrt
                // returns NaN.
                double y = Math.Sqrt((radius * radius) - Math.Pow((len - sine), 2));
                return (sine - len) / y;
            }
            else
            {
                // On a sag, the offset from the low point is len + sine, so the gradient is
                // positive beyond that point.
                double y = Math.Sqrt((radius * radius) - Math.Pow((len + sine), 2));
                return (len + sine) / y;
            }
        }
    }
}
