// Stand-in for the CAD host's API: the surface math (Delaunay triangulation, triangle lookup, triangle overlay for volumes).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    internal static class Delaunay
    {
        /// <summary>Triangulates the points in plan (Bowyer-Watson, incremental); returns counter-clockwise index triples.</summary>
        internal static List<int[]> Triangulate(IList<Point3d> points)
        {
            int n = points.Count;
            var result = new List<int[]>();
            if (n < 3) return result;
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, size = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9);
            // coordinates relative to the centre, scaled to the unit box; three far vertices make the super triangle
            var x = new double[n + 3]; var y = new double[n + 3];
            for (int i = 0; i < n; i++) { x[i] = (points[i].X - cx) / size; y[i] = (points[i].Y - cy) / size; }
            double big = 1e4;
            x[n] = -big; y[n] = -big; x[n + 1] = big; y[n + 1] = -big; x[n + 2] = 0; y[n + 2] = big;

            var tv = new List<int[]>(); var tn = new List<int[]>(); var alive = new List<bool>();
            tv.Add(new[] { n, n + 1, n + 2 }); tn.Add(new[] { -1, -1, -1 }); alive.Add(true);

            double Orient(int a, int b, double px, double py) => (x[b] - x[a]) * (py - y[a]) - (y[b] - y[a]) * (px - x[a]);
            bool InCircle(int t, double px, double py)
            {
                var v = tv[t];
                double adx = x[v[0]] - px, ady = y[v[0]] - py, bdx = x[v[1]] - px, bdy = y[v[1]] - py, cdx = x[v[2]] - px, cdy = y[v[2]] - py;
                double det = (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy) - (bdx * bdx + bdy * bdy) * (adx * cdy - cdx * ady)
                    + (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
                return det > 1e-14;
            }

            // insertion order: rows of a coarse grid, snaking, so consecutive points are near each other
            int cells = Math.Max(1, (int)Math.Sqrt(n / 4.0));
            var order = Enumerable.Range(0, n).OrderBy(i => Math.Min(cells - 1, (int)((y[i] + 0.5) * cells)))
                .ThenBy(i => (Math.Min(cells - 1, (int)((y[i] + 0.5) * cells)) % 2 == 0 ? 1 : -1) * x[i]).ToList();

            int last = 0;
            foreach (int p in order)
            {
                double px = x[p], py = y[p];
                // walk towards the point
                int t = last; int steps = 0;
                while (true)
                {
                    if (!alive[t]) { t = alive.LastIndexOf(true); }
                    int next = -1;
                    for (int e = 0; e < 3; e++)
                        if (Orient(tv[t][e], tv[t][(e + 1) % 3], px, py) < 0 && tn[t][e] >= 0) { next = tn[t][e]; break; }
                    if (next < 0) break;
                    t = next;
                    if (++steps > 4 * tv.Count)
                    {
                        t = Enumerable.Range(0, tv.Count).First(k => alive[k] && Enumerable.Range(0, 3).All(e => Orient(tv[k][e], tv[k][(e + 1) % 3], px, py) >= 0));
                        break;
                    }
                }
                // a point on a vertex of the containing triangle is a duplicate
                if (tv[t].Any(v => Math.Abs(x[v] - px) < 1e-12 && Math.Abs(y[v] - py) < 1e-12)) continue;

                // cavity: triangles whose circumcircle holds the point
                var bad = new HashSet<int> { t };
                var stack = new Stack<int>(); stack.Push(t);
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    foreach (int nb in tn[c])
                        if (nb >= 0 && !bad.Contains(nb) && InCircle(nb, px, py)) { bad.Add(nb); stack.Push(nb); }
                }
                var byStart = new Dictionary<int, int>(); var byEnd = new Dictionary<int, int>();
                foreach (int b in bad)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        int nb = tn[b][e];
                        if (nb >= 0 && bad.Contains(nb)) continue;
                        int a = tv[b][e], c = tv[b][(e + 1) % 3];
                        int nt = tv.Count;
                        tv.Add(new[] { a, c, p }); tn.Add(new[] { nb, -1, -1 }); alive.Add(true);
                        if (nb >= 0) for (int k = 0; k < 3; k++) if (tn[nb][k] == b) tn[nb][k] = nt;
                        byStart[a] = nt; byEnd[c] = nt;
                    }
                    alive[b] = false;
                }
                foreach (var kv in byStart)
                {
                    // triangle (a, c, p): its edge (c, p) meets the new triangle starting at c; its edge (p, a) the one ending at a
                    int nt = kv.Value;
                    if (byStart.TryGetValue(tv[nt][1], out int right)) tn[nt][1] = right;
                    if (byEnd.TryGetValue(tv[nt][0], out int left)) tn[nt][2] = left;
                }
                last = tv.Count - 1;
            }
            for (int t = 0; t < tv.Count; t++)
                if (alive[t] && tv[t].All(v => v < n)) result.Add(tv[t]);
            return result;
        }
    }

    /// <summary>Buckets of triangles by their plan extents, for point lookup and overlap search.</summary>
    internal sealed class FaceIndex
    {
        readonly List<Point3d[]> mFaces;
        readonly Dictionary<long, List<int>> mBuckets = new Dictionary<long, List<int>>();
        readonly double mCell, mX0, mY0;

        internal FaceIndex(List<Point3d[]> faces)
        {
            mFaces = faces;
            if (faces.Count == 0) { mCell = 1; return; }
            mX0 = faces.Min(f => f.Min(p => p.X)); mY0 = faces.Min(f => f.Min(p => p.Y));
            double w = faces.Max(f => f.Max(p => p.X)) - mX0, h = faces.Max(f => f.Max(p => p.Y)) - mY0;
            mCell = Math.Max(Math.Max(w, h) / Math.Max(1, Math.Sqrt(faces.Count)), 1e-9);
            for (int i = 0; i < faces.Count; i++)
                foreach (long key in Keys(faces[i].Min(p => p.X), faces[i].Min(p => p.Y), faces[i].Max(p => p.X), faces[i].Max(p => p.Y)))
                {
                    if (!mBuckets.TryGetValue(key, out var list)) mBuckets[key] = list = new List<int>();
                    list.Add(i);
                }
        }

        IEnumerable<long> Keys(double minX, double minY, double maxX, double maxY)
        {
            long i0 = (long)Math.Floor((minX - mX0) / mCell), i1 = (long)Math.Floor((maxX - mX0) / mCell);
            long j0 = (long)Math.Floor((minY - mY0) / mCell), j1 = (long)Math.Floor((maxY - mY0) / mCell);
            for (long i = i0; i <= i1; i++)
                for (long j = j0; j <= j1; j++) yield return i * 1000003L + j;
        }

        internal IEnumerable<int> Candidates(double minX, double minY, double maxX, double maxY)
        {
            var seen = new HashSet<int>();
            foreach (long key in Keys(minX, minY, maxX, maxY))
                if (mBuckets.TryGetValue(key, out var list))
                    foreach (int i in list) if (seen.Add(i)) yield return i;
        }

        /// <summary>Elevation of the surface at (x, y) from the triangle that holds the point in plan.</summary>
        internal bool TryElevation(double x, double y, out double z)
        {
            foreach (int i in Candidates(x, y, x, y))
            {
                var f = mFaces[i];
                if (Barycentric(f, x, y, out double u, out double v, out double w) && u >= -1e-9 && v >= -1e-9 && w >= -1e-9)
                {
                    z = u * f[0].Z + v * f[1].Z + w * f[2].Z;
                    return true;
                }
            }
            z = double.NaN;
            return false;
        }

        internal static bool Barycentric(Point3d[] f, double x, double y, out double u, out double v, out double w)
        {
            double det = (f[1].Y - f[2].Y) * (f[0].X - f[2].X) + (f[2].X - f[1].X) * (f[0].Y - f[2].Y);
            u = v = w = 0;
            if (Math.Abs(det) < 1e-18) return false;
            u = ((f[1].Y - f[2].Y) * (x - f[2].X) + (f[2].X - f[1].X) * (y - f[2].Y)) / det;
            v = ((f[2].Y - f[0].Y) * (x - f[2].X) + (f[0].X - f[2].X) * (y - f[2].Y)) / det;
            w = 1 - u - v;
            return true;
        }
    }

    /// <summary>Overlay of two triangulated surfaces: where both exist, the difference (comparison minus base) is linear per clipped piece.</summary>
    internal static class SurfaceOverlay
    {
        // plane z = a x + b y + c through a triangle
        static bool Plane(Point3d[] f, out double a, out double b, out double c)
        {
            double x1 = f[1].X - f[0].X, y1 = f[1].Y - f[0].Y, z1 = f[1].Z - f[0].Z, x2 = f[2].X - f[0].X, y2 = f[2].Y - f[0].Y, z2 = f[2].Z - f[0].Z;
            double det = x1 * y2 - x2 * y1;
            a = b = c = 0;
            if (Math.Abs(det) < 1e-18) return false;
            a = (z1 * y2 - z2 * y1) / det; b = (x1 * z2 - x2 * z1) / det; c = f[0].Z - a * f[0].X - b * f[0].Y;
            return true;
        }

        static List<Point2d> Ccw(Point3d[] f)
        {
            var pts = f.Select(p => new Point2d(p.X, p.Y)).ToList();
            double area = (pts[1].X - pts[0].X) * (pts[2].Y - pts[0].Y) - (pts[1].Y - pts[0].Y) * (pts[2].X - pts[0].X);
            if (area < 0) pts.Reverse();
            return pts;
        }

        // keeps the part of the polygon where s(p) >= 0 for a linear function s
        static List<Point2d> ClipHalf(List<Point2d> poly, Func<Point2d, double> s)
        {
            var result = new List<Point2d>();
            for (int i = 0; i < poly.Count; i++)
            {
                Point2d p = poly[i], q = poly[(i + 1) % poly.Count];
                double sp = s(p), sq = s(q);
                if (sp >= 0) result.Add(p);
                if ((sp >= 0) != (sq >= 0))
                {
                    double t = sp / (sp - sq);
                    result.Add(new Point2d(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }
            return result;
        }

        static List<Point2d> ClipConvex(List<Point2d> poly, List<Point2d> clip)
        {
            for (int i = 0; i < clip.Count && poly.Count > 0; i++)
            {
                Point2d a = clip[i], b = clip[(i + 1) % clip.Count];
                poly = ClipHalf(poly, p => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X));
            }
            return poly;
        }

        // integral over the polygon of the linear function d = a x + b y + c: area times value at the centroid
        static double Integral(List<Point2d> poly, double a, double b, double c)
        {
            double area = 0, sx = 0, sy = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Point2d p = poly[i], q = poly[(i + 1) % poly.Count];
                double cr = p.X * q.Y - q.X * p.Y;
                area += cr; sx += (p.X + q.X) * cr; sy += (p.Y + q.Y) * cr;
            }
            area /= 2;
            if (Math.Abs(area) < 1e-15) return 0;
            double gx = sx / (6 * area), gy = sy / (6 * area);
            return Math.Abs(area) * (a * gx + b * gy + c);
        }

        /// <summary>Cut and fill volumes and the difference triangles (x, y, comparison minus base).</summary>
        internal static void Compute(List<Point3d[]> baseFaces, List<Point3d[]> comparisonFaces, out double cut, out double fill, List<Point3d[]> difference)
        {
            cut = fill = 0;
            var index = new FaceIndex(comparisonFaces);
            foreach (var bf in baseFaces)
            {
                if (!Plane(bf, out double ba, out double bb, out double bc)) continue;
                var bpoly = Ccw(bf);
                foreach (int i in index.Candidates(bf.Min(p => p.X), bf.Min(p => p.Y), bf.Max(p => p.X), bf.Max(p => p.Y)))
                {
                    var cf = comparisonFaces[i];
                    if (!Plane(cf, out double ca, out double cb, out double cc)) continue;
                    var piece = ClipConvex(bpoly, Ccw(cf));
                    if (piece.Count < 3) continue;
                    double da = ca - ba, db = cb - bb, dc = cc - bc;
                    Func<Point2d, double> d = p => da * p.X + db * p.Y + dc;
                    fill += Integral(ClipHalf(piece, d), da, db, dc);
                    cut -= Integral(ClipHalf(piece, p => -d(p)), da, db, dc);
                    for (int k = 1; k + 1 < piece.Count; k++)
                        difference?.Add(new[] { piece[0], piece[k], piece[k + 1] }.Select(p => new Point3d(p.X, p.Y, d(p))).ToArray());
                }
            }
        }
    }
}
