// Stand-in for the CAD host's API: alignment sub-entities (line, arc, spiral of each type) with their plan geometry.
using System;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class AlignmentSubEntity
    {
        internal AlignmentEntity Parent;
        internal abstract double Len { get; }
        internal abstract Point2d PointAt(double s);
        /// <summary>Tangent angle from the x axis, counter-clockwise (radians).</summary>
        internal abstract double AngleAt(double s);
        /// <summary>Signed curvature: positive turning left (counter-clockwise).</summary>
        internal abstract double CurvatureAt(double s);

        public Point2d StartPoint => PointAt(0);
        public Point2d EndPoint => PointAt(Len);
        public double Length => Len;
        public double StartStation => Parent?.Owner?.Alignment?.StationOfSub(this) ?? 0;
        public double EndStation => StartStation + Len;

        internal Vector2d TangentAt(double s) { double a = AngleAt(s); return new Vector2d(Math.Cos(a), Math.Sin(a)); }

        /// <summary>Bearing (from north, clockwise) of a counter-clockwise angle from the x axis, in [0, 2π).</summary>
        internal static double Bearing(double angle) => Geo.Norm(Math.PI / 2 - angle);

        /// <summary>Parameter of the foot of the perpendicular from p (may lie outside [0, Len]).</summary>
        internal virtual double Project(Point2d p)
        {
            int n = 64; double best = 0, bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double s = Len * i / n, d = PointAt(s).GetDistanceTo(p);
                if (d < bestD) { bestD = d; best = s; }
            }
            double t = best;
            for (int it = 0; it < 30; it++)
            {
                var q = PointAt(t); var tg = TangentAt(t); var v = p - q;
                double f = v.DotProduct(tg);
                double nrm = -tg.Y * v.X + tg.X * v.Y; // component of v to the left
                double df = -1 + CurvatureAt(t) * nrm;
                if (Math.Abs(df) < 1e-12) break;
                double step = f / df;
                t -= step;
                if (Math.Abs(step) < 1e-11) break;
            }
            return t;
        }
    }

    public class AlignmentSubEntityLine : AlignmentSubEntity
    {
        [JsonProperty] internal Point2d Start;
        [JsonProperty] internal Point2d End;
        AlignmentSubEntityLine() { }
        internal AlignmentSubEntityLine(Point2d start, Point2d end) { Start = start; End = end; }
        internal override double Len => Start.GetDistanceTo(End);
        double Angle => Math.Atan2(End.Y - Start.Y, End.X - Start.X);
        internal override Point2d PointAt(double s) { var u = TangentAt(0); return new Point2d(Start.X + u.X * s, Start.Y + u.Y * s); }
        internal override double AngleAt(double s) => Angle;
        internal override double CurvatureAt(double s) => 0;
        internal override double Project(Point2d p) => (p - Start).DotProduct(TangentAt(0));
        public double Direction => Bearing(Angle);
    }

    public class AlignmentSubEntityArc : AlignmentSubEntity
    {
        [JsonProperty] internal Point2d Start;
        [JsonProperty] internal Point2d End;
        [JsonProperty] internal Point2d Center;
        [JsonProperty] public bool Clockwise { get; internal set; }
        AlignmentSubEntityArc() { }
        internal AlignmentSubEntityArc(Point2d start, Point2d end, Point2d center, bool clockwise) { Start = start; End = end; Center = center; Clockwise = clockwise; }

        public double Radius => Center.GetDistanceTo(Start);
        double Dir => Clockwise ? -1 : 1;
        double A0 => Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);
        internal double Sweep
        {
            get
            {
                double a1 = Math.Atan2(End.Y - Center.Y, End.X - Center.X);
                double d = Geo.Norm(Dir * (a1 - A0));
                return d < 1e-12 ? 2 * Math.PI : d;
            }
        }
        internal override double Len => Radius * Sweep;
        internal override Point2d PointAt(double s)
        {
            double r = Radius, a = A0 + Dir * s / r;
            return new Point2d(Center.X + r * Math.Cos(a), Center.Y + r * Math.Sin(a));
        }
        internal override double AngleAt(double s) => A0 + Dir * s / Radius + Dir * Math.PI / 2;
        internal override double CurvatureAt(double s) => Dir / Radius;
        internal override double Project(Point2d p)
        {
            double r = Radius, phi = Math.Atan2(p.Y - Center.Y, p.X - Center.X);
            double s = Geo.Norm(Dir * (phi - A0)) * r, len = Len;
            if (s > len && s - 2 * Math.PI * r > -(s - len)) return s - 2 * Math.PI * r;
            return s;
        }
        public double StartDirection => Bearing(AngleAt(0));
        public double EndDirection => Bearing(AngleAt(Len));
    }

    public class AlignmentSubEntitySpiral : AlignmentSubEntity
    {
        [JsonProperty] internal Point2d Start;
        [JsonProperty] internal Point2d End;
        /// <summary>Length; 0 when given by A (then length = A² |1/Rout − 1/Rin|).</summary>
        [JsonProperty] internal double SpiralLength;
        [JsonProperty] internal double A;
        /// <summary>Radii at start and end, 0 for a straight end.</summary>
        [JsonProperty] internal double StartRadius;
        [JsonProperty] internal double EndRadius;
        [JsonProperty] internal bool TurnsClockwise;
        [JsonProperty] internal SpiralType Definition = SpiralType.Clothoid;
        double mTheta0 = double.NaN;

        AlignmentSubEntitySpiral() { }

        /// <summary>A spiral of its type from a start point and angle with signed start/end curvature.</summary>
        internal AlignmentSubEntitySpiral(Point2d start, double theta0, double length, double k0, double k1, SpiralType type)
        {
            Start = start; mTheta0 = theta0; SpiralLength = length;
            StartRadius = Math.Abs(k0) < 1e-15 ? 0 : 1 / Math.Abs(k0);
            EndRadius = Math.Abs(k1) < 1e-15 ? 0 : 1 / Math.Abs(k1);
            TurnsClockwise = k0 + k1 < 0;
            Definition = type == SpiralType.Undefined ? SpiralType.Clothoid : type;
            var d = Geo.Spiral(Definition, theta0, k0, k1, length, length);
            End = new Point2d(start.X + d.X, start.Y + d.Y);
        }

        /// <summary>A spiral of its type that ends at a point with a given angle (computed backwards).</summary>
        internal static AlignmentSubEntitySpiral EndingAt(Point2d end, double theta1, double length, double k0, double k1, SpiralType type)
        {
            double theta0 = theta1 - Geo.SpiralAngle(type, 0, k0, k1, length, length);
            var d = Geo.Spiral(type, theta0, k0, k1, length, length);
            return new AlignmentSubEntitySpiral(new Point2d(end.X - d.X, end.Y - d.Y), theta0, length, k0, k1, type);
        }

        double Sign => TurnsClockwise ? -1 : 1;
        internal double K0 => StartRadius > 0 ? Sign / StartRadius : 0;
        internal double K1 => EndRadius > 0 ? Sign / EndRadius : 0;
        internal override double Len => SpiralLength > 0 ? SpiralLength : A * A * Math.Abs(K1 - K0);
        double Theta0
        {
            get
            {
                if (double.IsNaN(mTheta0))
                {
                    var local = Geo.Spiral(Definition, 0, K0, K1, Len, Len);
                    mTheta0 = Math.Atan2(End.Y - Start.Y, End.X - Start.X) - Math.Atan2(local.Y, local.X);
                }
                return mTheta0;
            }
        }
        internal override Point2d PointAt(double s)
        {
            if (s >= Len) { if (s == Len) return End; }
            var d = s >= 0 ? Geo.Spiral(Definition, Theta0, K0, K1, Len, Math.Min(s, Len)) : new Vector2d(0, 0);
            var p = new Point2d(Start.X + d.X, Start.Y + d.Y);
            if (s < 0) p = p + TangentAt(0) * s;
            else if (s > Len) p = p + TangentAt(Len) * (s - Len);
            return p;
        }
        internal override double AngleAt(double s) => Geo.SpiralAngle(Definition, Theta0, K0, K1, Len, Math.Max(0, Math.Min(Len, s)));
        internal override double CurvatureAt(double s) => Geo.SpiralCurvature(Definition, K0, K1, Len, Math.Max(0, Math.Min(Len, s)));

        public double StartDirection => Bearing(AngleAt(0));
        public double EndDirection => Bearing(AngleAt(Len));
        public double RadiusIn => StartRadius > 0 ? StartRadius : double.PositiveInfinity;
        public double RadiusOut => EndRadius > 0 ? EndRadius : double.PositiveInfinity;
        // The plug-in reads Left for a spiral that turns clockwise and Right for one that turns counter-clockwise.
        public SpiralDirectionType Direction => TurnsClockwise ? SpiralDirectionType.Left : SpiralDirectionType.Right;
        public SpiralType SpiralDefinition => Definition;
    }

    static class Geo
    {
        internal static double Norm(double a) { a %= 2 * Math.PI; if (a < 0) a += 2 * Math.PI; return a; }

        static bool IsCubicParabola(SpiralType type) => type == SpiralType.CubicParabola || type == SpiralType.TfnswCubicParabola;

        /// <summary>Slope y' at x of the cubic parabola y = k0 x²/2 + (k1 − k0) x³/(6L) along its start tangent.</summary>
        static double CubicSlope(double k0, double k1, double length, double x) => k0 * x + (k1 - k0) * x * x / (2 * length);

        /// <summary>Signed curvature at s of a spiral of the given type and length from curvature k0 to k1. With t = s/L the
        /// change k1 − k0 goes as t (clothoid), 3t² − 2t³ (Bloss), t − sin(2πt)/2π (sine), 2t² up to the middle and
        /// 1 − 2(1 − t)² after (biquadratic, Helmert). A cubic parabola is measured along its start tangent (s = x).</summary>
        internal static double SpiralCurvature(SpiralType type, double k0, double k1, double length, double s)
        {
            double t = s / length, dk = k1 - k0;
            switch (type)
            {
                case SpiralType.Bloss: return k0 + dk * t * t * (3 - 2 * t);
                case SpiralType.Sinusoidal: return k0 + dk * (t - Math.Sin(2 * Math.PI * t) / (2 * Math.PI));
                case SpiralType.Biquadratic: return k0 + dk * (t <= 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t));
                case SpiralType.CubicParabola:
                case SpiralType.TfnswCubicParabola:
                    double slope = CubicSlope(k0, k1, length, s);
                    return (k0 + dk * t) / Math.Pow(1 + slope * slope, 1.5);
                default: return k0 + dk * t;
            }
        }

        /// <summary>Tangent angle at s: theta0 plus the curvature integrated from 0 to s, by halves since the Helmert curve
        /// changes its rule at the middle; for a cubic parabola theta0 plus the angle of its slope.</summary>
        internal static double SpiralAngle(SpiralType type, double theta0, double k0, double k1, double length, double s)
        {
            if (IsCubicParabola(type)) return theta0 + Math.Atan(CubicSlope(k0, k1, length, s));
            double half = Math.Min(s, length / 2);
            Func<double, double> k = u => SpiralCurvature(type, k0, k1, length, u);
            return theta0 + Gauss.Integrate(k, 0, half, 2) + (s > half ? Gauss.Integrate(k, half, s, 2) : 0);
        }

        /// <summary>Chord vector over [0, s] of a spiral from angle theta0: its tangent integrated (Gauss-Legendre, pieces of
        /// small turn); for a cubic parabola y = k0 x²/2 + (k1 − k0) x³/(6L) at x = s, turned by theta0.</summary>
        internal static Vector2d Spiral(SpiralType type, double theta0, double k0, double k1, double length, double s)
        {
            if (s <= 0) return new Vector2d(0, 0);
            if (IsCubicParabola(type))
            {
                double y = k0 * s * s / 2 + (k1 - k0) * s * s * s / (6 * length);
                return new Vector2d(s * Math.Cos(theta0) - y * Math.Sin(theta0), s * Math.Sin(theta0) + y * Math.Cos(theta0));
            }
            double turn = Math.Max(Math.Abs(k0), Math.Abs(k1)) * s;
            int n = Math.Min(4000, 2 + (int)(turn / 0.02));
            Func<double, double> theta = t => SpiralAngle(type, theta0, k0, k1, length, t);
            return new Vector2d(Gauss.Integrate(t => Math.Cos(theta(t)), 0, s, n), Gauss.Integrate(t => Math.Sin(theta(t)), 0, s, n));
        }

        internal static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;

        /// <summary>Intersection of two lines given by point and direction; false when parallel.</summary>
        internal static bool Intersect(Point2d p1, Vector2d d1, Point2d p2, Vector2d d2, out Point2d x)
        {
            double den = Cross(d1, d2);
            x = p1;
            if (Math.Abs(den) < 1e-14) return false;
            double t = Cross(p2 - p1, d2) / den;
            x = p1 + d1 * t;
            return true;
        }
    }
}
