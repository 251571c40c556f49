/*
 * Turns corridor links into a single ordered chain of 2D section points, then into the forms the
 * exporter needs. The constructor starts from the first link, then keeps joining whichever
 * remaining link touches the current tip within tolerance, reversing links in place as needed. It
 * drops points closer than the tolerance unless their codes differ. An open chain is made to run
 * left to right; a closed one drops its repeated end, starts at its leftmost, lowest point, and is
 * made anticlockwise. The result can be tested for length or area, written as an IFC indexed
 * polycurve with code tags, or turned into tessellation points with 3D coordinates and merged
 * codes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GeometryGym.Ifc;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class CrossSectionProfile
    {
        /// <summary>
        /// A single link is wrapped in a one-item list, so it goes through the same merging and
        /// orientation steps.
        /// </summary>
        internal CrossSectionProfile(LinkWrapper calculatedLink, double tol) : this(new List<LinkWrapper>() { calculatedLink }, tol)
        {
        }

        /// <summary>
        /// Ordered section points once construction ends; a closed ring is stored without repeating
        /// its first point.
        /// </summary>
        internal List<PointWrapper> mPoints = new List<PointWrapper>();

        internal CrossSectionProfile(IEnumerable<LinkWrapper> calculatedLinks, double tol)
        {
            // Copying into a local list lets joined links be removed without touching the caller's
            // sequence, though links can still be reversed in place.
            List<LinkWrapper> links = calculatedLinks.ToList();
            LinkWrapper linkWr = links[0];
            PointWrapper ptWr = linkWr.mPoints.First();
            List<PointWrapper> pts = new List<PointWrapper>();
            pts.Add(ptWr);
            // codes collects the codes already added at the current location and is cleared
            // whenever the chain moves more than tol.
            List<string> codes = new List<string>();
            // The link's first point is also the starting tip, so with zero distance and an equal
            // code it is not added twice. A point within tol of the tip is kept only when it has a
            // different non-empty code, so one location can hold several entries, one per code.
            foreach (PointWrapper pw in linkWr.mPoints)
            {
                double d = pw.mPoint.GetDistanceTo(ptWr.mPoint);
                if (d > tol)
                {
                    pts.Add(pw); ptWr = pw;
                    codes.Clear();
                    if (!string.IsNullOrEmpty(pw.mCode))
                        codes.Add(pw.mCode);
                }
                else if (pw.mCode != ptWr.mCode && !string.IsNullOrEmpty(pw.mCode))
                {
                    pts.Add(pw); ptWr = pw;
                    codes.Add(pw.mCode);
                }
            }
            links.Remove(linkWr);
            while (links.Count > 0)
            {
                LinkWrapper curLink = null;
                // Two-point links with both ends at the tip are tried first and turned so their
                // start code matches the tip's code. If neither end's code matches, the search
                // goes on and the last such link found is used unchanged.
                foreach (LinkWrapper lw in links.Where(x => x.mPoints.Count == 2))
                {
                    PointWrapper pw1 = lw.mPoints[0];
                    PointWrapper pw2 = lw.mPoints[1];
                    if (pw1.mPoint.GetDistanceTo(ptWr.mPoint) < tol && pw2.mPoint.GetDistanceTo(ptWr.mPoint) < tol)
                    {
                        curLink = lw;
                        if (pw1.mCode == ptWr.mCode) //If match on start point, we are good to go.
                        {
                            break;
                        }
                        else if (pw2.mCode == ptWr.mCode)  //if we match end point, we need to reverse
                        {
                            curLink.mPoints.Reverse();
                            break;
                        }
                    }
                }
                // Otherwise the first link starting at the tip is taken, or failing that the first
                // one ending there, which is reversed so that it also starts at the tip.
                if (curLink == null)
                {
                    foreach (LinkWrapper lw in links) // We match on first point, so we are good to go.
                    {
                        if (lw.mPoints.First().mPoint.GetDistanceTo(ptWr.mPoint) < tol)
                        {
                            curLink = lw;
                            break;
                        }
                    }
                    if (curLink == null)
                    {
                        foreach (LinkWrapper lw in links) // We match on Last point, so reverse and then we are good to go.
                        {
                            if (lw.mPoints.Last().mPoint.GetDistanceTo(ptWr.mPoint) < tol)
                            {
                                curLink = lw;
                                curLink.mPoints.Reverse();
                                break;
                            }
                        }
                        // No remaining link touches the tip, so the loop stops and the chain built
                        // so far becomes the profile.
                        if (curLink == null)
                            break;
                    }
                }

                // Appends the joined link's points as for the first link, except that a point at
                // the same location is not added again if its code was already recorded there.
                foreach (PointWrapper pw in curLink.mPoints)
                {
                    double d = pw.mPoint.GetDistanceTo(ptWr.mPoint);
                    if (d > tol) 
                    {
                        pts.Add(pw); ptWr = pw;
                        codes.Clear();
                        if (!string.IsNullOrEmpty(pw.mCode))
                            codes.Add(pw.mCode);
                    }
                    else if (pw.mCode != ptWr.mCode && !string.IsNullOrEmpty(pw.mCode) && !codes.Contains(pw.mCode))
                    {
                        pts.Add(pw); ptWr = pw;
                        codes.Add(pw.mCode);
                    }
                }
                links.Remove(curLink);
            }
            // Ends farther apart than tol mean an open chain. Example: ends (5,0) and (-3,1) give
            // f.X greater than l.X, so the list is reversed to run from x = -3 to x = 5.
            Point2d f = pts.First().mPoint;
            Point2d l = pts.Last().mPoint;
            if (f.GetDistanceTo(l) > tol)
            {
                if(f.X > l.X)
                    pts.Reverse(); //Open Polyline Should always run left to right.
            }
            else
            {
                // Closed chain: the last point repeats the first and is dropped, then the lowest
                // of the leftmost points becomes the start. Example: (2,0),(0,1),(0,0),(2,0) loses
                // its last point, picks index 2, and rotates to (0,0),(2,0),(0,1).
                pts.RemoveAt(pts.Count - 1);
                Point2d lpt = f;
                int li = 0;
                for (int i = 1; i<pts.Count;i++)
                {
                    Point2d pt = pts[i].mPoint;
                    // && binds before ||, so a point wins if it lies further left, or if it is
                    // level in X within tol and lower in Y.
                    if (pt.X < lpt.X || Math.Abs(pt.X-lpt.X) < tol && pt.Y < lpt.Y ) 
                    { lpt = pt; li = i; }
                }
                List<PointWrapper> newPts = new List<PointWrapper>();
                newPts.AddRange(pts.Skip(li));
                if (li > 0)
                    newPts.AddRange(pts.Take(li));
                pts = newPts;
            }
            mPoints.AddRange(pts);
            // The closed check uses the ends found before the closing point was removed.
            if (pts.Count > 1 && f.GetDistanceTo(l) <= tol)
                forceAnticlockwise();
        }

        /// <summary>
        /// Shoelace-style sum over consecutive vertices, the closing edge included. Because it uses
        /// (x2-x1)(y2+y1), the sum is positive for clockwise rings, so those get reversed behind
        /// their first vertex. For the square (0,0),(1,0),(1,1),(0,1) the sum over its edges is -1,
        /// so it is left as is.
        /// </summary>
        private void forceAnticlockwise()
        {
            double area = 0;
            Point2d lastPoint = mPoints.Last().mPoint;
            foreach (Point2d pt in mPoints.Select(x => x.mPoint))
            {
                area += (pt.X - lastPoint.X) * (pt.Y + lastPoint.Y);
                lastPoint = pt;
            }

            // Example: (0,0),(0,1),(1,1),(1,0) sums to 2, which is positive, so it becomes
            // (0,0),(1,0),(1,1),(0,1).
            if (area / 2 > 0)
            {
                mPoints.Reverse(1, mPoints.Count - 1);
            }
        }

        /// <summary>
        /// Every later point is compared with the first point only, so the result is true as soon
        /// as any point lies more than tol from the start.
        /// </summary>
        internal bool HasLength(double tol)
        {
            Point2d lastPoint = mPoints.First().mPoint;
            foreach (Point2d pt in mPoints.Skip(1).Select(x => x.mPoint))
            {
                if (pt.GetDistanceTo(lastPoint) > tol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a temporary closed polyline at z = 0 from the points, skipping any point within
        /// tol of the last one kept, and compares its Area with tol; the polyline is disposed once
        /// its area has been read.
        /// </summary>
        internal bool HasArea(double tol)
        {
            Point2d lastPoint = mPoints.First().mPoint;
            Point3dCollection vertices = new Point3dCollection();
            vertices.Add(new Point3d(lastPoint.X, lastPoint.Y, 0));
            foreach (Point2d pt in mPoints.Skip(1).Select(x => x.mPoint))
            {
                if (pt.GetDistanceTo(lastPoint) > tol)
                {
                    vertices.Add(new Point3d(pt.X, pt.Y, 0));
                    lastPoint = pt;
                }
            }
            Polyline3d p = new Polyline3d(Poly3dType.SimplePoly, vertices, true);
            bool ret = p.Area > tol;
            p.Dispose();
            return ret;
        }

        internal IfcIndexedPolyCurve convertPointList2D(DatabaseIfc db, bool closed, ExportFactory exportFactory, double tol)
        {
            // Points keep their order, and each tag sits at the same position as its point; empty
            // codes are stored as null.
            IfcCartesianPointList2D pl = new IfcCartesianPointList2D(db, mPoints.Select(x => new Tuple<double, double>(x.mPoint.X, x.mPoint.Y)));
            InfraIfcExportMapping mappingExport = exportFactory.MappingExport;
            List<string> tags = new List<string>();
            foreach (string tag in mPoints.Select(x => x.mCode))
            {
                if (string.IsNullOrEmpty(tag))
                    tags.Add(null);
                else
                    tags.Add(tag);
            }
            pl.TagList.AddRange(tags);
            IfcIndexedPolyCurve spc = new IfcIndexedPolyCurve(pl);

            // For a closed profile, the single segment lists indices 1 to n and then 1 again, e.g.
            // 1,2,3,1 for three points. An open profile gets no segments, and its curve runs
            // through the points in order.
            if (closed)
            {
                IfcLineIndex indices = new IfcLineIndex(Enumerable.Range(1, mPoints.Count));
                indices.Add(1);
                spc.Segments.Add(indices);
            }
            return spc;
        }

        /// <summary>
        /// Gives each kept point the next value of indexCounter, which the caller passes across
        /// calls so indices stay distinct. Trailing points within tol of the first point are left
        /// out, and null is returned when that would leave only the first point. Example: A,B,C,A'
        /// with A' on A keeps A,B,C, while A,A' gives null.
        /// </summary>
        internal List<TessellationPoint> getTesselationPoints(double tol, ref int indexCounter)
        {
            List<TessellationPoint> retVal = new List<TessellationPoint>();
            PointWrapper pw = this.mPoints.First();
            TessellationPoint tp = new TessellationPoint(indexCounter++, pw.mXYZ, pw.mCode);
            retVal.Add(tp);
            int ptsCount = mPoints.Count - 1;

            double dist = this.mPoints.Last().mXYZ.DistanceTo(pw.mXYZ);
            while (dist < tol)
            {
                if (ptsCount < 2)
                    return null;
                ptsCount--;
                dist = this.mPoints[ptsCount].mXYZ.DistanceTo(pw.mXYZ);
            }
            foreach (PointWrapper wr in this.mPoints.Skip(1).Take(ptsCount))
            {
                // Each point is compared with the previous source point, not with the last one
                // emitted. A point within tol adds its code to the last emitted point when the
                // code differs, case-sensitively, from that point's latest code.
                if (wr.mXYZ.DistanceTo(pw.mXYZ) > tol)
                {
                    tp = new TessellationPoint(indexCounter++, wr.mXYZ, wr.mCode);
                    retVal.Add(tp);
                }
                else if (string.Compare(tp.mCodes.Last(), wr.mCode, false) != 0)
                    tp.mCodes.Add(wr.mCode);

                pw = wr;
            }
            return retVal;
        }

    }
    /// <summary>
    /// A value type whose mCodes field refers to a list, so all copies share it and codes added
    /// through one copy, as in getTesselationPoints, are seen by the others.
    /// </summary>
    internal struct TessellationPoint
    {
        internal int mIndex;
        internal List<string> mCodes;
        internal Point3d mXYZ;
        internal TessellationPoint(int index, Point3d xyz, string code)
        {
            mIndex = index;
            mXYZ = xyz;
            mCodes = new List<string>();
            mCodes.Add(code);
        }
    }
}
