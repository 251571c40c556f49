// Stand-in for the CAD host's API: line, arc, circle and ellipse entities (real geometry).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Line : Curve
    {
        [JsonProperty] Point3d mStart;
        [JsonProperty] Point3d mEnd;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { mStart = pointer1; mEnd = pointer2; }
        public override Point3d StartPoint { get => mStart; set => mStart = value; }
        public override Point3d EndPoint { get => mEnd; set => mEnd = value; }
        public Vector3d Delta => mEnd - mStart;
        public double Length => Delta.Length;
        public double Angle { get { double a = Math.Atan2(Delta.Y, Delta.X); return a < 0 ? a + 2 * Math.PI : a; } }
        /// <summary>
        /// In this stub the normal is always the world Z axis and cannot be set, unlike AutoCAD,
        /// whose Line stores a normal that can be set.
        /// </summary>
        public Vector3d Normal => Vector3d.ZAxis;
        internal override double ParamAtEnd => Length;
        public override Point3d GetPointAtParameter(double value) => Length == 0 ? mStart : mStart + Delta * (value / Length);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(value);
        public override Vector3d GetFirstDerivative(double value) => Length == 0 ? Delta : Delta / Length;
        internal override IEnumerable<Point3d> SamplePoints() => new[] { mStart, mEnd };
        internal override IEnumerable<double> SampleParameters() => new[] { 0.0, Length };
        internal override double EnclosedArea => 0;
        public override void TransformBy(Matrix3d transform) { mStart = mStart.TransformBy(transform); mEnd = mEnd.TransformBy(transform); }
    }

    /// <summary>Circle geometry in the plane of a normal, angles measured from the plane's arbitrary X axis.</summary>
    public class Circle : Curve
    {
        [JsonProperty] Point3d mCenter;
        [JsonProperty] Vector3d mNormal = Vector3d.ZAxis;
        [JsonProperty] double mRadius;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { mCenter = center; mNormal = normal.GetNormal(); mRadius = radius; }
        public Point3d Center { get => mCenter; set => mCenter = value; }
        public Vector3d Normal { get => mNormal; set => mNormal = value.GetNormal(); }
        public double Radius { get => mRadius; set => mRadius = value; }
        public double Diameter => 2 * mRadius;
        internal override double ParamAtEnd => 2 * Math.PI;
        internal override bool IsClosedCurve => true;
        public override Point3d GetPointAtParameter(double value) => ArcMath.Point(mCenter, mNormal, mRadius, value);
        public override Vector3d GetFirstDerivative(double value) => ArcMath.Derivative(mNormal, mRadius, value);
        public override double GetDistanceAtParameter(double value) => value * mRadius;
        public override double GetParameterAtDistance(double dist) => mRadius == 0 ? 0 : dist / mRadius;
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override double EnclosedArea => Math.PI * mRadius * mRadius;
        public override void TransformBy(Matrix3d transform)
        {
            // In this stub a non-uniform scale still gives a circle, with its radius scaled by the
            // length of the transformed plane X axis, whereas AutoCAD refuses to scale a circle or
            // arc non-uniformly.
            ArcMath.Transform(transform, ref mCenter, ref mNormal, ref mRadius);
        }
    }

    public class Arc : Curve
    {
        [JsonProperty] Point3d mCenter;
        [JsonProperty] double mRadius;
        [JsonProperty] double mStartAngle;
        [JsonProperty] double mEndAngle;
        [JsonProperty] Vector3d mNormal = Vector3d.ZAxis;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            mCenter = center; mNormal = normal.GetNormal(); mRadius = radius; mStartAngle = startAngle; mEndAngle = endAngle;
        }
        public Point3d Center { get => mCenter; set => mCenter = value; }
        public Vector3d Normal { get => mNormal; set => mNormal = value.GetNormal(); }
        public double Radius { get => mRadius; set => mRadius = value; }
        public double StartAngle { get => mStartAngle; set => mStartAngle = value; }
        public double EndAngle { get => mEndAngle; set => mEndAngle = value; }
        public double TotalAngle { get { double t = mEndAngle - mStartAngle; while (t <= 0) t += 2 * Math.PI; while (t > 2 * Math.PI) t -= 2 * Math.PI; return t; } }
        public double Length => TotalAngle * mRadius;
        internal override double ParamAtStart => mStartAngle;
        internal override double ParamAtEnd => mStartAngle + TotalAngle;
        public override Point3d GetPointAtParameter(double value) => ArcMath.Point(mCenter, mNormal, mRadius, value);
        public override Vector3d GetFirstDerivative(double value) => ArcMath.Derivative(mNormal, mRadius, value);
        public override double GetDistanceAtParameter(double value) => (value - mStartAngle) * mRadius;
        public override double GetParameterAtDistance(double dist) => mStartAngle + (mRadius == 0 ? 0 : dist / mRadius);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override double EnclosedArea { get { double t = TotalAngle; return mRadius * mRadius * (t - Math.Sin(t)) / 2; } }
        public override void TransformBy(Matrix3d transform)
        {
            var s = StartPoint.TransformBy(transform);
            var e = EndPoint.TransformBy(transform);
            ArcMath.Transform(transform, ref mCenter, ref mNormal, ref mRadius);
            mStartAngle = ArcMath.AngleOf(mCenter, mNormal, s);
            mEndAngle = ArcMath.AngleOf(mCenter, mNormal, e);
        }
    }

    public class Ellipse : Curve
    {
        [JsonProperty] Point3d mCenter;
        [JsonProperty] Vector3d mNormal = Vector3d.ZAxis;
        [JsonProperty] Vector3d mMajorAxis = Vector3d.XAxis;
        [JsonProperty] double mRadiusRatio = 1;
        [JsonProperty] double mStartAngle;
        [JsonProperty] double mEndAngle = 2 * Math.PI;
        /// <summary>
        /// This stub has only the empty constructor, and Center, StartAngle and EndAngle are
        /// read-only, so every ellipse keeps the field defaults: a full unit circle at the origin
        /// in the XY plane. AutoCAD has a constructor that takes the center, normal, major axis,
        /// radius ratio and angles, and lets those properties be set.
        /// </summary>
        public Ellipse() { }
        public Point3d Center => mCenter;
        public Vector3d Normal => mNormal;
        public Vector3d MinorAxis => mNormal.CrossProduct(mMajorAxis).GetNormal() * MinorRadius;
        public double MajorRadius => mMajorAxis.Length;
        public double MinorRadius => mMajorAxis.Length * mRadiusRatio;
        public double StartAngle => mStartAngle;
        public double EndAngle => mEndAngle;
        double ParamOf(double angle) => Math.Atan2(Math.Sin(angle) / mRadiusRatio, Math.Cos(angle)) + 2 * Math.PI * Math.Floor((angle + Math.PI) / (2 * Math.PI));
        internal override double ParamAtStart => ParamOf(mStartAngle);
        internal override double ParamAtEnd { get { double s = StartParam, e = ParamOf(mEndAngle); while (e <= s + 1e-12) e += 2 * Math.PI; while (e > s + 2 * Math.PI + 1e-12) e -= 2 * Math.PI; return e; } }
        public override Point3d GetPointAtParameter(double value) => mCenter + mMajorAxis * Math.Cos(value) + MinorAxis * Math.Sin(value);
        public override Vector3d GetFirstDerivative(double value) => mMajorAxis * -Math.Sin(value) + MinorAxis * Math.Cos(value);
        public override double GetDistanceAtParameter(double value) => NumericLength(StartParam, value);
        public override double GetParameterAtDistance(double dist) => NumericParameterAtDistance(dist);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public override void TransformBy(Matrix3d transform)
        {
            var minor = MinorAxis;
            mCenter = mCenter.TransformBy(transform);
            mMajorAxis = mMajorAxis.TransformBy(transform);
            minor = minor.TransformBy(transform);
            mNormal = mMajorAxis.CrossProduct(minor).GetNormal();
            if (mMajorAxis.Length > 0) mRadiusRatio = minor.Length / mMajorAxis.Length;
        }
    }

    /// <summary>Circle math in the plane of a normal (the arbitrary-axis coordinate system).</summary>
    static class ArcMath
    {
        internal static Point3d Point(Point3d c, Vector3d n, double r, double a)
        {
            var cs = new Plane(c, n).GetCoordinateSystem();
            return c + cs.Xaxis * (r * Math.Cos(a)) + cs.Yaxis * (r * Math.Sin(a));
        }
        internal static Vector3d Derivative(Vector3d n, double r, double a)
        {
            var cs = new Plane(Point3d.Origin, n).GetCoordinateSystem();
            return cs.Xaxis * (-r * Math.Sin(a)) + cs.Yaxis * (r * Math.Cos(a));
        }
        internal static double AngleOf(Point3d c, Vector3d n, Point3d p)
        {
            var cs = new Plane(c, n).GetCoordinateSystem();
            var v = p - c;
            double a = Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }
        internal static void Transform(Matrix3d m, ref Point3d c, ref Vector3d n, ref double r)
        {
            var cs = new Plane(c, n).GetCoordinateSystem();
            var x = cs.Xaxis.TransformBy(m);
            var y = cs.Yaxis.TransformBy(m);
            c = c.TransformBy(m);
            r *= x.Length;
            n = x.CrossProduct(y).GetNormal();
        }
    }
}
