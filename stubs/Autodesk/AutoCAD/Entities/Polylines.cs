// Stand-in for the CAD host's API: lightweight polyline (vertices with bulges), 3d polyline and spline (NURBS) entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    /// <summary>Planar polyline: 2d vertices (in the plane of Normal at Elevation) joined by lines or, with a bulge, arcs.</summary>
    public class Polyline : Curve
    {
        public class PolylineVertex
        {
            [JsonProperty] public Point2d Point;
            [JsonProperty] public double Bulge;
            [JsonProperty] public double StartWidth;
            [JsonProperty] public double EndWidth;
        }

        [JsonProperty] List<PolylineVertex> mVertices = new List<PolylineVertex>();
        [JsonProperty] bool mClosed;
        [JsonProperty] double mElevation;
        [JsonProperty] Vector3d mNormal = Vector3d.ZAxis;

        public Polyline() { }

        public new bool Closed { get => mClosed; set => mClosed = value; }
        internal override bool IsClosedCurve => mClosed || base.IsClosedCurve;
        public double Elevation { get => mElevation; set => mElevation = value; }
        public Vector3d Normal { get => mNormal; set => mNormal = value.GetNormal(); }
        public int NumberOfVertices => mVertices.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
            => mVertices.Insert(index, new PolylineVertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        public Point3d GetPoint3dAt(int index) => ToWorld(mVertices[index].Point);
        public double GetBulgeAt(int index) => mVertices[index].Bulge;
        public void SetBulgeAt(int index, double bulge) => mVertices[index].Bulge = bulge;

        Matrix3d Ocs => Matrix3d.PlaneToWorld(mNormal);
        Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, mElevation).TransformBy(Ocs);

        int SegmentCount => mVertices.Count < 2 ? 0 : (mClosed ? mVertices.Count : mVertices.Count - 1);
        internal override double ParamAtEnd => SegmentCount;
        public double Length => GetDistanceAtParameter(EndParam);

        // one segment in plane coordinates: chord end points and, when bulged, center, radius, start angle and sweep
        struct Seg
        {
            public Point2d A, B; public bool IsArc; public Point2d C; public double R, A0, Sweep;
            public double Length => IsArc ? Math.Abs(Sweep) * R : A.GetDistanceTo(B);
            public Point2d At(double f) => IsArc ? new Point2d(C.X + R * Math.Cos(A0 + f * Sweep), C.Y + R * Math.Sin(A0 + f * Sweep)) : A + (B - A) * f;
            public Vector2d Deriv(double f) => IsArc ? new Vector2d(-R * Math.Sin(A0 + f * Sweep) * Sweep, R * Math.Cos(A0 + f * Sweep) * Sweep) : B - A;
        }

        Seg Segment(int i)
        {
            var v = mVertices[i];
            var s = new Seg { A = v.Point, B = mVertices[(i + 1) % mVertices.Count].Point };
            if (v.Bulge != 0 && s.A.GetDistanceTo(s.B) > 0)
            {
                s.IsArc = true;
                var chord = s.B - s.A;
                double l = chord.Length;
                var left = new Vector2d(-chord.Y / l, chord.X / l);
                double b = v.Bulge;
                var mid = s.A + chord * 0.5;
                s.C = mid + left * (l / 2 * (1 - b * b) / (2 * b));
                s.R = s.C.GetDistanceTo(s.A);
                s.A0 = Math.Atan2(s.A.Y - s.C.Y, s.A.X - s.C.X);
                s.Sweep = 4 * Math.Atan(b);
            }
            return s;
        }

        void Locate(double param, out int i, out double f)
        {
            int n = SegmentCount;
            if (n == 0) { i = -1; f = 0; return; }
            // A parameter outside the curve's range is not rejected here, unlike AutoCAD, which
            // throws for it: below zero or past the end the fraction f is left outside 0..1, so
            // the first or last segment is extended (an arc continues along its circle).
            i = (int)Math.Floor(param);
            if (i < 0) i = 0;
            if (i >= n) i = n - 1;
            f = param - i;
        }

        public override Point3d GetPointAtParameter(double value)
        {
            if (mVertices.Count == 0) return Point3d.Origin;
            Locate(value, out int i, out double f);
            if (i < 0) return ToWorld(mVertices[0].Point);
            return ToWorld(Segment(i).At(f));
        }

        public override Vector3d GetFirstDerivative(double value)
        {
            Locate(value, out int i, out double f);
            if (i < 0) return new Vector3d(0, 0, 0);
            var d = Segment(i).Deriv(f);
            return new Vector3d(d.X, d.Y, 0).TransformBy(Ocs);
        }

        public override double GetDistanceAtParameter(double value)
        {
            Locate(value, out int i, out double f);
            if (i < 0) return 0;
            double d = 0;
            for (int k = 0; k < i; k++) d += Segment(k).Length;
            return d + Segment(i).Length * f;
        }

        public override double GetParameterAtDistance(double dist)
        {
            int n = SegmentCount;
            double d = 0;
            for (int k = 0; k < n; k++)
            {
                double l = Segment(k).Length;
                if (dist <= d + l || k == n - 1) return k + (l == 0 ? 0 : (dist - d) / l);
                d += l;
            }
            return 0;
        }

        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

        internal override IEnumerable<double> SampleParameters()
        {
            int n = SegmentCount;
            if (n == 0) { if (mVertices.Count > 0) yield return 0; yield break; }
            for (int i = 0; i < n; i++)
            {
                int steps = Segment(i).IsArc ? 32 : 1;
                for (int k = 0; k < steps; k++) yield return i + (double)k / steps;
            }
            yield return n;
        }

        internal override double EnclosedArea
        {
            get
            {
                // polygon of the vertices plus the circular segments of the bulges
                int n = mVertices.Count;
                if (n < 2) return 0;
                double a = 0;
                for (int i = 0; i < n; i++) { var p = mVertices[i].Point; var q = mVertices[(i + 1) % n].Point; a += p.X * q.Y - q.X * p.Y; }
                a /= 2;
                int segs = mClosed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    var s = Segment(i);
                    if (s.IsArc) a += Math.Sign(s.Sweep) * s.R * s.R * (Math.Abs(s.Sweep) - Math.Sin(Math.Abs(s.Sweep))) / 2;
                }
                return Math.Abs(a);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            // world vertices and bulges through the transform, then back into the (new) plane
            var world = mVertices.Select(v => ToWorld(v.Point).TransformBy(transform)).ToList();
            var x = Ocs.CoordinateSystem3d.Xaxis.TransformBy(transform);
            var y = Ocs.CoordinateSystem3d.Yaxis.TransformBy(transform);
            var n = x.CrossProduct(y);
            mNormal = n.GetNormal();
            var toPlane = Matrix3d.WorldToPlane(mNormal);
            for (int i = 0; i < mVertices.Count; i++)
            {
                var p = world[i].TransformBy(toPlane);
                mVertices[i].Point = new Point2d(p.X, p.Y);
                mElevation = p.Z;
                double scale = x.Length;
                mVertices[i].StartWidth *= scale; mVertices[i].EndWidth *= scale;
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = Segment(i);
                if (!s.IsArc) { entitySet.Add(new Line(ToWorld(s.A), ToWorld(s.B)) { Layer = Layer, Color = Color }); continue; }
                double a0 = s.Sweep > 0 ? s.A0 : s.A0 + s.Sweep;
                var arc = new Arc(new Point3d(s.C.X, s.C.Y, mElevation), s.R, a0, a0 + Math.Abs(s.Sweep)) { Layer = Layer, Color = Color };
                arc.TransformBy(Ocs);
                entitySet.Add(arc);
            }
        }

        internal override Entity CloneEntity()
        {
            var c = (Polyline)base.CloneEntity();
            c.mVertices = mVertices.Select(v => new PolylineVertex { Point = v.Point, Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth }).ToList();
            return c;
        }
    }

    /// <summary>Shared math of the curves that are a chain of straight segments through their points (3d polyline, parcel, feature line).</summary>
    internal static class PointChain
    {
        internal static int Segments(IList<Point3d> p, bool closed) => p.Count < 2 ? 0 : closed ? p.Count : p.Count - 1;
        static Point3d V(IList<Point3d> p, int i) => p[i % p.Count];
        internal static Point3d PointAt(IList<Point3d> p, bool closed, double param)
        {
            if (p.Count == 0) return Point3d.Origin;
            int n = Segments(p, closed);
            if (n == 0) return p[0];
            int i = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(param)));
            return V(p, i) + (V(p, i + 1) - V(p, i)) * (param - i);
        }
        internal static double DistanceAt(IList<Point3d> p, bool closed, double param)
        {
            int n = Segments(p, closed);
            if (n == 0) return 0;
            int i = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(param)));
            double d = 0;
            for (int k = 0; k < i; k++) d += V(p, k).DistanceTo(V(p, k + 1));
            return d + V(p, i).DistanceTo(V(p, i + 1)) * (param - i);
        }
        internal static double ParameterAt(IList<Point3d> p, bool closed, double dist)
        {
            int n = Segments(p, closed);
            double d = 0;
            for (int k = 0; k < n; k++)
            {
                double l = V(p, k).DistanceTo(V(p, k + 1));
                if (dist <= d + l || k == n - 1) return k + (l == 0 ? 0 : Math.Max(0, dist - d) / l);
                d += l;
            }
            return 0;
        }
    }

    /// <summary>3d polyline: straight segments between 3d vertices; parameter i is vertex i.</summary>
    public class Polyline3d : Curve
    {
        /// <summary>
        /// The polyline type is stored and copied into clones but never read, so every 3d polyline
        /// here is evaluated, measured and exploded as straight segments between its vertices,
        /// whereas AutoCAD draws the quadratic and cubic spline-fit types as smooth curves.
        /// </summary>
        [JsonProperty] Poly3dType mPolyType;
        [JsonProperty] List<Point3d> mVertices = new List<Point3d>();
        [JsonProperty] bool mClosed;

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            mPolyType = type; mClosed = closed;
            if (vertices != null) mVertices.AddRange(vertices);
        }

        /// <summary>The vertices in order (for the other parts of the stand-in).</summary>
        internal IReadOnlyList<Point3d> Vertices => mVertices;
        public new bool Closed { get => mClosed; set => mClosed = value; }
        internal override bool IsClosedCurve => mClosed || base.IsClosedCurve;
        int SegmentCount => PointChain.Segments(mVertices, mClosed);
        internal override double ParamAtEnd => SegmentCount;
        public double Length => GetDistanceAtParameter(EndParam);
        Point3d V(int i) => mVertices[i % mVertices.Count];

        public override Point3d GetPointAtParameter(double value) => PointChain.PointAt(mVertices, mClosed, value);
        public override Vector3d GetFirstDerivative(double value)
        {
            int n = SegmentCount;
            if (n == 0) return new Vector3d(0, 0, 0);
            int i = Math.Max(0, Math.Min(n - 1, (int)Math.Floor(value)));
            return V(i + 1) - V(i);
        }
        public override double GetDistanceAtParameter(double value) => PointChain.DistanceAt(mVertices, mClosed, value);
        public override double GetParameterAtDistance(double dist) => PointChain.ParameterAt(mVertices, mClosed, dist);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override IEnumerable<double> SampleParameters() => Enumerable.Range(0, SegmentCount + 1).Select(i => (double)i);
        internal override IEnumerable<Point3d> SamplePoints() => mVertices;
        internal override double EnclosedArea => PolygonArea(mVertices);
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < mVertices.Count; i++) mVertices[i] = mVertices[i].TransformBy(transform); }
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < SegmentCount; i++) entitySet.Add(new Line(V(i), V(i + 1)) { Layer = Layer, Color = Color });
        }
        internal override Entity CloneEntity()
        {
            var c = (Polyline3d)base.CloneEntity();
            c.mVertices = new List<Point3d>(mVertices);
            return c;
        }
    }

    public class NurbsData
    {
        internal NurbsData(int degree, bool rational, bool closed, List<Point3d> controlPoints, List<double> knots, List<double> weights, double knotTolerance)
        {
            Degree = degree; Rational = rational; Closed = closed; mControlPoints = controlPoints; mKnots = knots; mWeights = weights; KnotTolerance = knotTolerance;
        }
        readonly List<Point3d> mControlPoints;
        readonly List<double> mKnots, mWeights;
        public int Degree { get; }
        public bool Rational { get; }
        public bool Closed { get; }
        public double KnotTolerance { get; }
        public Point3dCollection GetControlPoints() => new Point3dCollection(mControlPoints.ToArray());
        public DoubleCollection GetKnots() => new DoubleCollection(mKnots.ToArray());
        public DoubleCollection GetWeights() => new DoubleCollection(mWeights.ToArray());
    }

    /// <summary>NURBS curve: degree, control points, knot vector and (rational) weights.</summary>
    public class Spline : Curve
    {
        [JsonProperty] int mDegree = 3;
        [JsonProperty] List<Point3d> mControlPoints = new List<Point3d>();
        [JsonProperty] List<double> mKnots = new List<double>();
        [JsonProperty] List<double> mWeights = new List<double>();
        [JsonProperty] bool mClosed;

        public Spline() { }

        public int Degree => mDegree;
        bool Rational => mWeights.Count == mControlPoints.Count && mWeights.Count > 0;
        public NurbsData NurbsData => new NurbsData(mDegree, Rational, mClosed, new List<Point3d>(mControlPoints), new List<double>(Knots),
            Rational ? new List<double>(mWeights) : new List<double>(), 1e-10);

        // clamped uniform knots when none are stored
        List<double> Knots
        {
            get
            {
                int n = mControlPoints.Count, p = mDegree;
                if (mKnots.Count == n + p + 1) return mKnots;
                var k = new List<double>();
                int inner = Math.Max(0, n - p - 1);
                for (int i = 0; i <= p; i++) k.Add(0);
                for (int i = 1; i <= inner; i++) k.Add(i);
                for (int i = 0; i <= p; i++) k.Add(inner + 1);
                return k;
            }
        }

        internal override double ParamAtStart => mControlPoints.Count == 0 ? 0 : Knots[mDegree];
        internal override double ParamAtEnd => mControlPoints.Count == 0 ? 0 : Knots[mControlPoints.Count];

        public override Point3d GetPointAtParameter(double value)
        {
            int n = mControlPoints.Count, p = Math.Min(mDegree, Math.Max(0, n - 1));
            if (n == 0) return Point3d.Origin;
            if (n == 1) return mControlPoints[0];
            var U = Knots;
            // An out-of-range parameter is silently clamped to the start or end of the spline in
            // this stub, where AutoCAD throws instead of returning a point.
            double u = Math.Max(StartParam, Math.Min(EndParam, value));
            int k = p;
            while (k < n - 1 && u >= U[k + 1]) k++;
            // de Boor in homogeneous coordinates
            var d = new double[p + 1][];
            for (int j = 0; j <= p; j++)
            {
                var c = mControlPoints[j + k - p];
                double w = Rational ? mWeights[j + k - p] : 1;
                d[j] = new[] { c.X * w, c.Y * w, c.Z * w, w };
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = U[j + 1 + k - r] - U[j + k - p];
                    double a = den == 0 ? 0 : (u - U[j + k - p]) / den;
                    for (int q = 0; q < 4; q++) d[j][q] = (1 - a) * d[j - 1][q] + a * d[j][q];
                }
            var h = d[p];
            return new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
        }

        public override double GetDistanceAtParameter(double value) => NumericLength(StartParam, value, 64);
        public override double GetParameterAtDistance(double dist) => NumericParameterAtDistance(dist);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override bool IsClosedCurve => mClosed || base.IsClosedCurve;
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < mControlPoints.Count; i++) mControlPoints[i] = mControlPoints[i].TransformBy(transform); }
        internal override Entity CloneEntity()
        {
            var c = (Spline)base.CloneEntity();
            c.mControlPoints = new List<Point3d>(mControlPoints); c.mKnots = new List<double>(mKnots); c.mWeights = new List<double>(mWeights);
            return c;
        }
    }
}
