// Stand-in for the CAD host's API: 2d curves (line, circular arc, interpolating spline) with real math, and the quadrature of curve lengths.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Five-point Gauss-Legendre quadrature over equal subintervals.</summary>
    internal static class Gauss
    {
        static readonly double[] sX = { -0.906179845938664, -0.538469310105683, 0, 0.538469310105683, 0.906179845938664 };
        static readonly double[] sW = { 0.236926885056189, 0.478628670499366, 0.568888888888889, 0.478628670499366, 0.236926885056189 };

        internal static double Integrate(Func<double, double> f, double from, double to, int intervals)
        {
            double h = (to - from) / intervals, sum = 0;
            for (int i = 0; i < intervals; i++)
            {
                double mid = from + (i + 0.5) * h;
                for (int k = 0; k < 5; k++) sum += sW[k] * f(mid + sX[k] * h / 2);
            }
            return sum * h / 2;
        }
    }

    public abstract class Entity2d { }

    public class PointOnCurve2d
    {
        internal PointOnCurve2d(Point2d point, double parameter) { Point = point; Parameter = parameter; }
        public Point2d Point { get; }
        public double Parameter { get; }
    }

    public abstract class Curve2d : Entity2d
    {
        internal abstract Point2d Eval(double t);
        internal abstract Vector2d Deriv(double t);
        public virtual double StartParameter => 0;
        public virtual double EndParameter => 1;
        public Point2d StartPoint => Eval(StartParameter);
        public Point2d EndPoint => Eval(EndParameter);

        /// <summary>Arc length between two parameters (Gauss-Legendre over subintervals).</summary>
        public virtual double GetLength(double fromParameter, double toParameter) =>
            Math.Abs(Gauss.Integrate(t => Deriv(t).Length, fromParameter, toParameter, 64));
    }

    public class LinearEntity2d : Curve2d
    {
        internal Point2d mP1, mP2;
        internal LinearEntity2d(Point2d p1, Point2d p2) { mP1 = p1; mP2 = p2; }
        internal override Point2d Eval(double t) => mP1 + (mP2 - mP1) * t;
        internal override Vector2d Deriv(double t) => mP2 - mP1;
        public Vector2d Direction => (mP2 - mP1).GetNormal();

        /// <summary>Closest point on the (unbounded) line.</summary>
        public PointOnCurve2d GetClosestPointTo(Point2d point)
        {
            var d = mP2 - mP1;
            double l2 = d.DotProduct(d);
            double t = l2 == 0 ? 0 : (point - mP1).DotProduct(d) / l2;
            return new PointOnCurve2d(Eval(t), t);
        }

        /// <summary>Intersection of the two unbounded lines; null when parallel.</summary>
        public Point2d[] IntersectWith(LinearEntity2d other)
        {
            var d1 = mP2 - mP1;
            var d2 = other.mP2 - other.mP1;
            double den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) <= 1e-12 * d1.Length * d2.Length) return null;
            var w = other.mP1 - mP1;
            double t = (w.X * d2.Y - w.Y * d2.X) / den;
            return new[] { Eval(t) };
        }
    }

    public class Line2d : LinearEntity2d
    {
        public Line2d(Point2d point1, Point2d point2) : base(point1, point2) { }
    }

    public class CircularArc2d : Curve2d
    {
        readonly Vector2d mRef;
        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; IsClockWise = isClockWise;
            mRef = referenceVector.GetNormal();
        }
        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public bool IsClockWise { get; }
        public override double StartParameter => StartAngle;
        public override double EndParameter => EndAngle;
        Vector2d Perp => IsClockWise ? new Vector2d(mRef.Y, -mRef.X) : new Vector2d(-mRef.Y, mRef.X);
        internal override Point2d Eval(double t) => Center + (Radius * Math.Cos(t)) * mRef + (Radius * Math.Sin(t)) * Perp;
        internal override Vector2d Deriv(double t) => (-Radius * Math.Sin(t)) * mRef + (Radius * Math.Cos(t)) * Perp;
        public override double GetLength(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * Radius;
    }

    /// <summary>Cubic spline interpolating fit points (chord-length parameters), with optional end tangents.</summary>
    public class NurbCurve2d : Curve2d
    {
        /// <summary>
        /// The curve keeps only its fit points and a first derivative at each one, and it is
        /// evaluated as cubic Hermite pieces. It has no knots, control points or weights, unlike
        /// AutoCAD's NurbCurve2d, which is a true NURBS.
        /// </summary>
        readonly List<Point2d> mPts = new List<Point2d>();
        readonly double[] mT;
        readonly Vector2d[] mD; // first derivatives at the fit points

        public NurbCurve2d(Point2dCollection fitPoints, Vector2d startTangent, Vector2d endTangent, bool startTangentDefined, bool endTangentDefined)
        {
            foreach (var p in fitPoints)
                if (mPts.Count == 0 || mPts[mPts.Count - 1].GetDistanceTo(p) > 0) mPts.Add(p);
            int n = mPts.Count;
            mT = new double[n];
            for (int i = 1; i < n; i++) mT[i] = mT[i - 1] + mPts[i - 1].GetDistanceTo(mPts[i]);
            var dx = Solve(mPts.ConvertAll(p => p.X), startTangentDefined ? (double?)startTangent.GetNormal().X : null, endTangentDefined ? (double?)endTangent.GetNormal().X : null);
            var dy = Solve(mPts.ConvertAll(p => p.Y), startTangentDefined ? (double?)startTangent.GetNormal().Y : null, endTangentDefined ? (double?)endTangent.GetNormal().Y : null);
            mD = new Vector2d[n];
            for (int i = 0; i < n; i++) mD[i] = new Vector2d(dx[i], dy[i]);
        }

        public override double StartParameter => 0;
        public override double EndParameter => mT.Length == 0 ? 0 : mT[mT.Length - 1];

        // first derivatives of a C2 cubic spline through y at parameters mT (clamped or natural ends)
        double[] Solve(List<double> y, double? d0, double? dn)
        {
            int n = y.Count;
            var d = new double[n];
            if (n < 2) return d;
            if (n == 2) { double s = (y[1] - y[0]) / (mT[1] - mT[0]); d[0] = d0 ?? s; d[1] = dn ?? s; return d; }
            var a = new double[n]; var b = new double[n]; var c = new double[n]; var r = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                double h0 = mT[i] - mT[i - 1], h1 = mT[i + 1] - mT[i];
                a[i] = 1 / h0; b[i] = 2 / h0 + 2 / h1; c[i] = 1 / h1;
                r[i] = 3 * ((y[i] - y[i - 1]) / (h0 * h0) + (y[i + 1] - y[i]) / (h1 * h1));
            }
            double hs = mT[1] - mT[0], he = mT[n - 1] - mT[n - 2];
            if (d0.HasValue) { b[0] = 1; c[0] = 0; r[0] = d0.Value; }
            else { b[0] = 2 / hs; c[0] = 1 / hs; r[0] = 3 * (y[1] - y[0]) / (hs * hs); }
            if (dn.HasValue) { a[n - 1] = 0; b[n - 1] = 1; r[n - 1] = dn.Value; }
            else { a[n - 1] = 1 / he; b[n - 1] = 2 / he; r[n - 1] = 3 * (y[n - 1] - y[n - 2]) / (he * he); }
            for (int i = 1; i < n; i++) { double m = a[i] / b[i - 1]; b[i] -= m * c[i - 1]; r[i] -= m * r[i - 1]; }
            d[n - 1] = r[n - 1] / b[n - 1];
            for (int i = n - 2; i >= 0; i--) d[i] = (r[i] - c[i] * d[i + 1]) / b[i];
            return d;
        }

        int Span(double t)
        {
            int i = 0;
            while (i < mT.Length - 2 && t > mT[i + 1]) i++;
            return i;
        }

        internal override Point2d Eval(double t)
        {
            if (mPts.Count == 1) return mPts[0];
            int i = Span(t);
            double h = mT[i + 1] - mT[i], s = (t - mT[i]) / h;
            double h00 = 2 * s * s * s - 3 * s * s + 1, h10 = s * s * s - 2 * s * s + s, h01 = -2 * s * s * s + 3 * s * s, h11 = s * s * s - s * s;
            return new Point2d(
                h00 * mPts[i].X + h10 * h * mD[i].X + h01 * mPts[i + 1].X + h11 * h * mD[i + 1].X,
                h00 * mPts[i].Y + h10 * h * mD[i].Y + h01 * mPts[i + 1].Y + h11 * h * mD[i + 1].Y);
        }

        internal override Vector2d Deriv(double t)
        {
            if (mPts.Count == 1) return new Vector2d(0, 0);
            int i = Span(t);
            double h = mT[i + 1] - mT[i], s = (t - mT[i]) / h;
            double g00 = (6 * s * s - 6 * s) / h, g10 = 3 * s * s - 4 * s + 1, g01 = (-6 * s * s + 6 * s) / h, g11 = 3 * s * s - 2 * s;
            return new Vector2d(
                g00 * mPts[i].X + g10 * mD[i].X + g01 * mPts[i + 1].X + g11 * mD[i + 1].X,
                g00 * mPts[i].Y + g10 * mD[i].Y + g01 * mPts[i + 1].Y + g11 * mD[i + 1].Y);
        }
    }
}
