using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;
using System;

namespace Civil3D_IFC.ExtensionMethods
{
    /// <summary>
    /// Places an IFC horizontal alignment segment in the drawing. Its curvature runs from the start
    /// radius to the end radius (a zero radius is straight, a negative one turns clockwise) as its
    /// type defines; a cubic parabola follows its own equation.
    /// </summary>
    public static class Extension_IfcAlignmentHorizontalSegment
    {
        /// <summary>
        /// Adds the segment as a fixed line, arc or spiral after the previous entity (-1 for none).
        /// Returns null for a segment type that has no fixed entity.
        /// </summary>
        internal static AlignmentCurve AddFixed(this IfcAlignmentHorizontalSegment segment, Matrix3d transform, int previousEntityId, AlignmentEntityCollection entities)
        {
            double scale = transform.GetScale();
            CoordinateSystem3d start = segment.StartCoordinateSystem(transform);
            Point3d end = segment.CoordinateSystem3dAtDistance(transform, segment.SegmentLength, segment.Database.Tolerance).Origin;
            bool clockwise = segment.StartRadiusOfCurvature < 0 || segment.EndRadiusOfCurvature < 0;
            if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.LINE)
                return entities.AddFixedLine(start.Origin, end);
            if (segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
                return entities.AddFixedCurve(previousEntityId, start.Origin, end, Math.Abs(segment.StartRadiusOfCurvature) * scale, clockwise,
                    segment.SegmentLength / Math.Abs(segment.StartRadiusOfCurvature) > Math.PI);
            if (!segment.TryGetSpiralType(out SpiralType spiralType))
                return null;
            return entities.AddFixedSpiral(previousEntityId, start.Origin, start.Xaxis, Radius(segment.StartRadiusOfCurvature, scale),
                Radius(segment.EndRadiusOfCurvature, scale), segment.SegmentLength * scale, clockwise, spiralType);
        }

        static double Radius(double radiusOfCurvature, double scale) =>
            radiusOfCurvature == 0 ? double.PositiveInfinity : Math.Abs(radiusOfCurvature) * scale;

        /// <summary> The drawing's spiral type for the segment's transition curve type.</summary>
        internal static bool TryGetSpiralType(this IfcAlignmentHorizontalSegment segment, out SpiralType spiralType)
        {
            switch (segment.PredefinedType)
            {
                case IfcAlignmentHorizontalSegmentTypeEnum.CLOTHOID: spiralType = SpiralType.Clothoid; return true;
                case IfcAlignmentHorizontalSegmentTypeEnum.BLOSSCURVE: spiralType = SpiralType.Bloss; return true;
                case IfcAlignmentHorizontalSegmentTypeEnum.CUBIC: spiralType = SpiralType.CubicParabola; return true;
                case IfcAlignmentHorizontalSegmentTypeEnum.SINECURVE: spiralType = SpiralType.Sinusoidal; return true;
                case IfcAlignmentHorizontalSegmentTypeEnum.HELMERTCURVE: spiralType = SpiralType.Biquadratic; return true;
            }
            spiralType = SpiralType.Undefined;
            return false;
        }

        internal static CoordinateSystem3d StartCoordinateSystem(this IfcAlignmentHorizontalSegment segment, Matrix3d transform) =>
            segment.CoordinateSystem3dAtDistance(transform, 0, segment.Database.Tolerance);

        /// <summary>
        /// The share of the change from start to end curvature turned through up to t = s / length:
        /// the integral from 0 to t of the segment type's curvature share (IFC 4.3), that is t for a
        /// clothoid, 3t² − 2t³ for a Bloss curve, t − sin(2πt)/2π for a sine curve, and 2t² up to
        /// the middle, 1 − 2(1 − t)² after for a Helmert curve.
        /// </summary>
        static double TurnShare(IfcAlignmentHorizontalSegmentTypeEnum type, double t)
        {
            switch (type)
            {
                case IfcAlignmentHorizontalSegmentTypeEnum.BLOSSCURVE: return t * t * t - t * t * t * t / 2;
                case IfcAlignmentHorizontalSegmentTypeEnum.SINECURVE: return t * t / 2 + (Math.Cos(2 * Math.PI * t) - 1) / (4 * Math.PI * Math.PI);
                case IfcAlignmentHorizontalSegmentTypeEnum.HELMERTCURVE: return t <= 0.5 ? 2 * t * t * t / 3 : t - 0.5 + 2 * (1 - t) * (1 - t) * (1 - t) / 3;
            }
            return t * t / 2;
        }

        /// <summary>
        /// The point and tangent at a distance along the segment, transformed into the drawing.
        /// The position integrates the heading (Simpson's rule), refined until it moves less than
        /// the tolerance. A cubic parabola, y = k0 x²/2 + (k1 − k0) x³/(6 length), is measured along
        /// its start tangent (distance = x).
        /// </summary>
        internal static CoordinateSystem3d CoordinateSystem3dAtDistance(this IfcAlignmentHorizontalSegment segment, Matrix3d transform, double distance, double tolerance)
        {
            double startCurvature = segment.StartRadiusOfCurvature == 0 ? 0 : 1 / segment.StartRadiusOfCurvature;
            double endCurvature = segment.EndRadiusOfCurvature == 0 ? 0 : 1 / segment.EndRadiusOfCurvature;
            double length = segment.SegmentLength;
            bool cubic = segment.PredefinedType == IfcAlignmentHorizontalSegmentTypeEnum.CUBIC && length > 0;
            Func<double, double> slope = x => startCurvature * x + (endCurvature - startCurvature) * x * x / (2 * length);
            Func<double, double> heading = s => segment.StartDirection + (cubic ? Math.Atan(slope(s))
                : startCurvature * s + (length > 0 ? (endCurvature - startCurvature) * length * TurnShare(segment.PredefinedType, s / length) : 0));
            Vector2d offset = new Vector2d(), previous;
            int steps = 8;
            do
            {
                previous = offset;
                steps *= 2;
                double h = distance / steps, x = 0, y = 0;
                for (int i = 0; i <= steps; i++)
                {
                    // A cubic parabola moves by (1, slope) along its start tangent per unit of distance.
                    double weight = (i == 0 || i == steps ? 1 : (i % 2 == 1 ? 4 : 2)) * (cubic ? Math.Sqrt(1 + slope(i * h) * slope(i * h)) : 1);
                    x += weight * Math.Cos(heading(i * h));
                    y += weight * Math.Sin(heading(i * h));
                }
                offset = new Vector2d(x * h / 3, y * h / 3);
            }
            while (steps < 4096 && (offset - previous).Length > tolerance);
            Point3d start = segment.StartPoint.Location();
            double direction = heading(distance);
            Point3d origin = new Point3d(start.X + offset.X, start.Y + offset.Y, 0).TransformBy(transform);
            Vector3d xAxis = new Vector3d(Math.Cos(direction), Math.Sin(direction), 0).TransformBy(transform).GetNormal();
            Vector3d yAxis = new Vector3d(-Math.Sin(direction), Math.Cos(direction), 0).TransformBy(transform).GetNormal();
            return new CoordinateSystem3d(origin, xAxis, yAxis);
        }

        internal static Vector3d StartTangent3d(this IfcAlignmentHorizontalSegment segment) =>
            new Vector3d(Math.Cos(segment.StartDirection), Math.Sin(segment.StartDirection), 0);
    }
}
