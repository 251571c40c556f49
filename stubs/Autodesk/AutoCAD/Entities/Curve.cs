// Stand-in for the CAD host's API: the curve base class (parameters, distances, points, derivatives, area).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Subclasses override GetPointAtParameter (or GetPointAtDist), ParamAtStart and ParamAtEnd (StartParam, EndParam and
    /// Area are declared here alone), and, where the parameter is not the distance from the start, GetDistanceAtParameter
    /// and GetParameterAtDistance. Everything else is derived.
    /// </summary>
    public abstract class Curve : Entity
    {
        [ThreadStatic] static int sDepth;

        public double StartParam => ParamAtStart;
        public double EndParam => ParamAtEnd;
        internal virtual double ParamAtStart => 0;
        internal virtual double ParamAtEnd => 0;
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set { } }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set { } }
        public bool Closed => IsClosedCurve;
        internal virtual bool IsClosedCurve => StartPoint.IsEqualTo(EndPoint, new Tolerance(1e-9, 1e-9));

        public virtual Point3d GetPointAtParameter(double value)
        {
            if (sDepth > 0) throw new InvalidOperationException(GetType().Name + " does not define its points");
            sDepth++;
            try { return GetPointAtDist(GetDistanceAtParameter(value)); } finally { sDepth--; }
        }

        public virtual Point3d GetPointAtDist(double value)
        {
            if (sDepth > 0) throw new InvalidOperationException(GetType().Name + " does not define its points");
            sDepth++;
            try { return GetPointAtParameter(GetParameterAtDistance(value)); } finally { sDepth--; }
        }

        public virtual double GetDistanceAtParameter(double value) => value - StartParam;
        public virtual double GetParameterAtDistance(double dist) => StartParam + dist;

        public virtual Vector3d GetFirstDerivative(double value)
        {
            double h = Math.Max(1e-7, (EndParam - StartParam) * 1e-7);
            double a = Math.Max(StartParam, value - h), b = Math.Min(EndParam, value + h);
            if (b <= a) return new Vector3d(0, 0, 0);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }

        /// <summary>Points along the curve dense enough for extents and area.</summary>
        internal virtual IEnumerable<Point3d> SamplePoints() => SampleParameters().Select(GetPointAtParameter);

        internal virtual IEnumerable<double> SampleParameters()
        {
            int n = 256;
            double a = StartParam, b = EndParam;
            for (int i = 0; i <= n; i++) yield return a + (b - a) * i / n;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => SamplePoints();

        /// <summary>Area enclosed by the curve (closed by a chord when open), from its samples.</summary>
        public double Area => EnclosedArea;
        internal virtual double EnclosedArea => PolygonArea(SamplePoints().ToList());

        /// <summary>Arc length between two parameters by Gauss quadrature of the first derivative.</summary>
        internal double NumericLength(double from, double to, int intervals = 32) =>
            Gauss.Integrate(t => GetFirstDerivative(t).Length, from, to, intervals);

        /// <summary>Parameter at a distance from the start, by bisection on NumericLength.</summary>
        internal double NumericParameterAtDistance(double dist)
        {
            double lo = StartParam, hi = EndParam;
            if (dist <= 0) return lo;
            if (dist >= GetDistanceAtParameter(hi)) return hi;
            for (int i = 0; i < 60; i++)
            {
                double mid = (lo + hi) / 2;
                if (GetDistanceAtParameter(mid) < dist) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }

        internal static double PolygonArea(IList<Point3d> pts)
        {
            var s = new Vector3d(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i].GetAsVector(); var b = pts[(i + 1) % pts.Count].GetAsVector();
                s += a.CrossProduct(b);
            }
            return s.Length / 2;
        }
    }
}
