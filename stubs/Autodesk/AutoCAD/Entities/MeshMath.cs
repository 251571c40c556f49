// Stand-in for the CAD host's API: triangle-mesh helpers behind regions, solids and surfaces (triangulation, extrusion, lofting).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    static class MeshMath
    {
        /// <summary>Newell normal of a polygon (not normalized; its length is twice the area).</summary>
        internal static Vector3d Newell(IList<Point3d> loop)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        /// <summary>Ear-clipping triangulation of a planar polygon; triangles follow the loop's orientation.</summary>
        internal static List<int> Triangulate(IList<Point3d> loop)
        {
            var result = new List<int>();
            int n = loop.Count;
            if (n < 3) return result;
            var normal = Newell(loop);
            if (normal.Length == 0) return result;
            var toPlane = Matrix3d.WorldToPlane(normal.GetNormal());
            var p = loop.Select(q => q.TransformBy(toPlane)).Select(q => new Point2d(q.X, q.Y)).ToList();
            var idx = Enumerable.Range(0, n).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < n * n)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    if (Cross(p[ia], p[ib], p[ic]) <= 1e-14) continue; // reflex or degenerate
                    bool inside = false;
                    foreach (int j in idx)
                        if (j != ia && j != ib && j != ic && InTriangle(p[j], p[ia], p[ib], p[ic])) { inside = true; break; }
                    if (inside) continue;
                    result.Add(ia); result.Add(ib); result.Add(ic);
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // degenerate remainder: fan it
                    for (int i = 1; i + 1 < idx.Count; i++) { result.Add(idx[0]); result.Add(idx[i]); result.Add(idx[i + 1]); }
                    return result;
                }
            }
            if (idx.Count == 3) { result.Add(idx[0]); result.Add(idx[1]); result.Add(idx[2]); }
            return result;
        }

        static double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        static bool InTriangle(Point2d p, Point2d a, Point2d b, Point2d c) => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        /// <summary>The closed loop of a curve as points (curved parts sampled), without the repeated end point.</summary>
        internal static List<Point3d> Loop(Entity e)
        {
            List<Point3d> pts;
            if (e is Region r) pts = new List<Point3d>(r.Boundary);
            else if (e is Curve c) pts = CurvePoints(c);
            else pts = new List<Point3d>();
            return Dedupe(pts, true);
        }

        internal static List<Point3d> CurvePoints(Curve c)
        {
            if (c is Line || c is Polyline3d || c is Polyline) return c.SamplePoints().ToList();
            // sample curved ones: 64 points for a full turn or a free-form curve
            var ps = new List<Point3d>();
            double a = c.StartParam, b = c.EndParam;
            int n = c is Arc arc ? Math.Max(2, (int)Math.Ceiling(arc.TotalAngle / (2 * Math.PI) * 64)) : 64;
            // A full circle or a free-form curve becomes 64 chords here, so meshes built from
            // these loops only approximate the curved shapes that AutoCAD models exactly.
            for (int i = 0; i <= n; i++) ps.Add(c.GetPointAtParameter(a + (b - a) * i / n));
            return ps;
        }

        internal static List<Point3d> Dedupe(List<Point3d> pts, bool closed)
        {
            var r = new List<Point3d>();
            foreach (var p in pts) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-9) r.Add(p);
            if (closed && r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-9) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Closed prism of a planar loop moved along a direction: two caps and the side quads, outward normals.</summary>
        internal static void Extrude(List<Point3d> loop, Vector3d dir, List<Point3d> verts, List<int> tris)
        {
            verts.Clear(); tris.Clear();
            int n = loop.Count;
            if (n < 3) return;
            if (Newell(loop).DotProduct(dir) < 0) { loop = new List<Point3d>(loop); loop.Reverse(); }
            verts.AddRange(loop);
            verts.AddRange(loop.Select(p => p + dir));
            var cap = Triangulate(loop);
            for (int i = 0; i < cap.Count; i += 3) { tris.Add(cap[i]); tris.Add(cap[i + 2]); tris.Add(cap[i + 1]); }
            for (int i = 0; i < cap.Count; i += 3) { tris.Add(cap[i] + n); tris.Add(cap[i + 1] + n); tris.Add(cap[i + 2] + n); }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                tris.Add(i); tris.Add(j); tris.Add(j + n);
                tris.Add(i); tris.Add(j + n); tris.Add(i + n);
            }
        }

        /// <summary>Resamples a polyline (closed or open) to count points spaced evenly by length.</summary>
        internal static List<Point3d> Resample(List<Point3d> pts, bool closed, int count)
        {
            var ring = new List<Point3d>(pts);
            if (closed) ring.Add(pts[0]);
            var cum = new List<double> { 0 };
            for (int i = 1; i < ring.Count; i++) cum.Add(cum[i - 1] + ring[i - 1].DistanceTo(ring[i]));
            double total = cum[cum.Count - 1];
            var r = new List<Point3d>();
            int segs = closed ? count : count - 1;
            for (int k = 0; k < count; k++)
            {
                double d = total * k / segs;
                int i = 1;
                while (i < cum.Count - 1 && cum[i] < d) i++;
                double l = cum[i] - cum[i - 1];
                r.Add(l == 0 ? ring[i] : ring[i - 1] + (ring[i] - ring[i - 1]) * ((d - cum[i - 1]) / l));
            }
            return r;
        }

        /// <summary>Ruled loft through sections (closed: a tube, capped when solid; open: a sheet).</summary>
        internal static void Loft(IList<Entity> sections, bool solid, List<Point3d> verts, List<int> tris)
        {
            verts.Clear(); tris.Clear();
            var rings = new List<List<Point3d>>();
            bool closed = true;
            foreach (var s in sections)
            {
                var c = s as Curve;
                var pts = c != null ? Dedupe(CurvePoints(c), false) : Loop(s);
                bool isClosed = c == null || c.Closed;
                if (isClosed) pts = Dedupe(pts, true);
                closed &= isClosed;
                if (pts.Count >= 2) rings.Add(pts);
            }
            if (rings.Count < 2) return;
            int m = rings.Max(r => r.Count);
            if (rings.Any(r => r.Count != m)) rings = rings.Select(r => Resample(r, closed, m)).ToList();
            foreach (var r in rings) verts.AddRange(r);
            int segs = closed ? m : m - 1;
            for (int k = 0; k + 1 < rings.Count; k++)
                for (int i = 0; i < segs; i++)
                {
                    int a = k * m + i, b = k * m + (i + 1) % m, c = (k + 1) * m + (i + 1) % m, d = (k + 1) * m + i;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(d);
                }
            if (solid && closed)
            {
                var first = rings[0]; var last = rings[rings.Count - 1];
                int off = (rings.Count - 1) * m;
                var capA = Triangulate(first); var capB = Triangulate(last);
                // the start cap faces away from the next section, the end cap away from the previous one
                bool flipA = Newell(first).DotProduct(Centroid(rings[1]) - Centroid(first)) > 0;
                bool flipB = Newell(last).DotProduct(Centroid(last) - Centroid(rings[rings.Count - 2])) < 0;
                for (int i = 0; i < capA.Count; i += 3) { tris.Add(capA[i]); tris.Add(flipA ? capA[i + 2] : capA[i + 1]); tris.Add(flipA ? capA[i + 1] : capA[i + 2]); }
                for (int i = 0; i < capB.Count; i += 3) { tris.Add(off + capB[i]); tris.Add(off + (flipB ? capB[i + 2] : capB[i + 1])); tris.Add(off + (flipB ? capB[i + 1] : capB[i + 2])); }
            }
        }

        internal static Point3d Centroid(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; }
            return new Point3d(x / pts.Count, y / pts.Count, z / pts.Count);
        }

        internal static IEnumerable<Point3d[]> Triangles(List<Point3d> verts, List<int> tris)
        {
            for (int i = 0; i + 2 < tris.Count; i += 3) yield return new[] { verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]] };
        }

        internal static double Area(IEnumerable<Point3d[]> triangles) => triangles.Sum(t => (t[1] - t[0]).CrossProduct(t[2] - t[0]).Length / 2);

        internal static double Volume(IEnumerable<Point3d[]> triangles) =>
            Math.Abs(triangles.Sum(t => t[0].GetAsVector().DotProduct(t[1].GetAsVector().CrossProduct(t[2].GetAsVector())) / 6));

        /// <summary>Appends triangles to a mesh, merging coincident vertices.</summary>
        internal static void Append(IEnumerable<Point3d[]> triangles, List<Point3d> verts, List<int> tris)
        {
            var map = new Dictionary<(long, long, long), int>();
            for (int i = 0; i < verts.Count; i++) map[Key(verts[i])] = i;
            foreach (var t in triangles)
                foreach (var p in t)
                {
                    var k = Key(p);
                    if (!map.TryGetValue(k, out int idx)) { idx = verts.Count; verts.Add(p); map[k] = idx; }
                    tris.Add(idx);
                }
        }
        static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e8), (long)Math.Round(p.Y * 1e8), (long)Math.Round(p.Z * 1e8));
    }
}
