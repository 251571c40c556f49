// Replacement of the IFC library: computation of the IFC4x3 alignment geometry (curve segments for horizontal, vertical and cant layouts, clothoids by Fresnel integrals).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeometryGym.Ifc
{
	// Every parent curve built here is placed so that its trimmed start lies at the origin of the
	// segment's Placement with its start tangent along the Placement's x axis.
	internal static class AlignmentGeometry
	{
		const double Eps = 1e-12;

		// Composite Simpson rule with n (even) intervals.
		internal static double Integrate(Func<double, double> f, double a, double b, int n = 256)
		{
			if (a == b) return 0;
			double h = (b - a) / n, sum = f(a) + f(b);
			for (int i = 1; i < n; i++)
				sum += f(a + i * h) * (i % 2 == 1 ? 4 : 2);
			return sum * h / 3;
		}

		static double Curvature(double radius) => double.IsNaN(radius) || double.IsInfinity(radius) || Math.Abs(radius) < Eps ? 0 : 1 / radius;

		// Point at arc length s on the clothoid with constant A (curvature s / (A|A|)), from its inflection point.
		internal static void ClothoidPoint(double A, double s, out double x, out double y)
		{
			double a = 2 * A * Math.Abs(A); // tangent angle = s^2 / a
			double theta = s * s / Math.Abs(a);
			double sign = Math.Sign(a);
			if (theta <= 4)
			{
				// Fresnel series: x = sum (-1)^n s^(4n+1) / (a^2n (2n)! (4n+1)), y = sum (-1)^n s^(4n+3) / (a^(2n+1) (2n+1)! (4n+3))
				double sx = 0, sy = 0, term = s; // term = s * (s^2/|a|)^k / k!
				for (int k = 0; k < 40; k++)
				{
					if (k > 0) term *= theta / k;
					int m = k / 2;
					double v = term / (2 * k + 1) * (m % 2 == 0 ? 1 : -1);
					if (k % 2 == 0) sx += v; else sy += v;
					if (Math.Abs(term) < 1e-17 * Math.Max(1, Math.Abs(s))) break;
				}
				x = sx;
				y = sy * sign;
			}
			else
			{
				int n = 512 * (int)Math.Ceiling(theta);
				x = Integrate(t => Math.Cos(t * t / a), 0, s, n);
				y = Integrate(t => Math.Sin(t * t / a), 0, s, n);
			}
		}

		static IfcDirection Direction2D(DatabaseIfc db, double x, double y)
		{
			double l = Math.Sqrt(x * x + y * y);
			return new IfcDirection(db, x / l, y / l);
		}
		static IfcAxis2Placement2D Placement2D(DatabaseIfc db, double x, double y, double dx, double dy) =>
			Placement2D(new IfcCartesianPoint(db, x, y), dx, dy);
		static IfcAxis2Placement2D Placement2D(IfcCartesianPoint location, double dx, double dy)
		{
			IfcAxis2Placement2D p = new IfcAxis2Placement2D(location);
			if (Math.Abs(dy) > Eps || dx < 0)
				p.RefDirection = Direction2D(location.Database, dx, dy);
			return p;
		}

		static IfcLine Line(DatabaseIfc db) => new IfcLine(new IfcCartesianPoint(db, 0, 0), new IfcVector(new IfcDirection(db, 1, 0), 1));

		// Circle through the local origin with tangent +x there, turning left for curvature > 0.
		static IfcCircle Circle(DatabaseIfc db, double curvature)
		{
			double r = 1 / curvature;
			return new IfcCircle(Placement2D(db, 0, r, 0, -Math.Sign(curvature)), Math.Abs(r));
		}

		// Horizontal layout segment -> curve segment of the horizontal IfcCompositeCurve.
		internal static IfcCurveSegment HorizontalSegment(IfcAlignmentHorizontalSegment segment, IfcTransitionCode transition)
		{
			DatabaseIfc db = segment.Database;
			double length = double.IsNaN(segment.SegmentLength) ? 0 : segment.SegmentLength;
			double k0 = Curvature(segment.StartRadiusOfCurvature), k1 = Curvature(segment.EndRadiusOfCurvature);
			IfcCartesianPoint start = segment.StartPoint ?? new IfcCartesianPoint(db, 0, 0);
			IfcAxis2Placement2D placement = Placement2D(start, Math.Cos(segment.StartDirection), Math.Sin(segment.StartDirection));
			IfcAlignmentHorizontalSegmentTypeEnum type = segment.PredefinedType;
			if (type == IfcAlignmentHorizontalSegmentTypeEnum.LINE)
				k0 = k1 = 0;
			else if (type == IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC)
				k1 = k0;
			if (type == IfcAlignmentHorizontalSegmentTypeEnum.CUBIC && length > Eps && Math.Abs(k1 - k0) > Eps)
			{
				// y = k0 x^2 / 2 + (k1 - k0) x^3 / (6 L), trimmed by parameter (x) from 0 to L
				IfcPolynomialCurve cubic = new IfcPolynomialCurve(Placement2D(db, 0, 0, 1, 0), new double[] { 0, 1 }, new double[] { 0, 0, k0 / 2, (k1 - k0) / (6 * length) });
				return new IfcCurveSegment(transition, placement, new IfcParameterValue(0), new IfcParameterValue(length), cubic);
			}
			if (length > Eps && Math.Abs(k1 - k0) > Eps)
			{
				// clothoid from curvature k0 to k1: A|A| = L / (k1 - k0), trimmed from s0 = k0 A|A|
				double aa = length / (k1 - k0);
				double A = Math.Sign(aa) * Math.Sqrt(Math.Abs(aa));
				double s0 = k0 * aa;
				ClothoidPoint(A, s0, out double x0, out double y0);
				double theta0 = s0 * s0 / (2 * aa);
				double c = Math.Cos(theta0), s = Math.Sin(theta0);
				// position that moves the clothoid point at s0 to the origin and turns its tangent to +x
				IfcAxis2Placement2D position = Placement2D(db, -(c * x0 + s * y0), -(-s * x0 + c * y0), c, -s);
				IfcClothoid clothoid = new IfcClothoid(position, A);
				return new IfcCurveSegment(transition, placement, new IfcLengthMeasure(s0), new IfcLengthMeasure(length), clothoid);
			}
			if (Math.Abs(k0) > Eps)
				return new IfcCurveSegment(transition, placement, new IfcLengthMeasure(0), new IfcLengthMeasure(Math.Sign(k0) * length), Circle(db, k0));
			return new IfcCurveSegment(transition, placement, new IfcLengthMeasure(0), new IfcLengthMeasure(length), Line(db));
		}

		// Signed curvature of a vertical circular arc in the (distance, height) plane: positive for a sag.
		internal static double VerticalArcCurvature(IfcAlignmentVerticalSegment segment)
		{
			double g0 = segment.StartGradient, g1 = double.IsNaN(segment.EndGradient) ? g0 : segment.EndGradient;
			double r = segment.RadiusOfCurvature;
			if (!double.IsNaN(r) && !double.IsInfinity(r) && Math.Abs(r) > Eps)
			{
				double sign = Math.Abs(g1 - g0) > Eps ? Math.Sign(g1 - g0) : Math.Sign(r);
				return sign / Math.Abs(r);
			}
			if (segment.HorizontalLength <= Eps)
				return 0;
			return (Math.Sin(Math.Atan(g1)) - Math.Sin(Math.Atan(g0))) / segment.HorizontalLength;
		}

		// Vertical layout segment -> curve segment of the IfcGradientCurve, in the (distance along, height) plane.
		internal static IfcCurveSegment VerticalSegment(IfcAlignmentVerticalSegment segment, IfcTransitionCode transition)
		{
			DatabaseIfc db = segment.Database;
			double length = double.IsNaN(segment.HorizontalLength) ? 0 : segment.HorizontalLength;
			double g0 = segment.StartGradient, g1 = double.IsNaN(segment.EndGradient) ? g0 : segment.EndGradient;
			double a0 = Math.Atan(g0), cos = Math.Cos(a0), sin = Math.Sin(a0);
			IfcAxis2Placement2D placement = Placement2D(db, segment.StartDistAlong, segment.StartHeight, cos, sin);
			switch (segment.PredefinedType)
			{
				case IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC:
				{
					double k = VerticalArcCurvature(segment);
					if (Math.Abs(k) < Eps || length <= Eps)
						break;
					double sinEnd = Math.Max(-1, Math.Min(1, sin + k * length));
					double arc = Math.Abs(Math.Asin(sinEnd) - a0) / Math.Abs(k);
					return new IfcCurveSegment(transition, placement, new IfcLengthMeasure(0), new IfcLengthMeasure(Math.Sign(k) * arc), Circle(db, k));
				}
				case IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC:
				{
					if (length <= Eps || Math.Abs(g1 - g0) < Eps)
						break;
					// height = g0 t + q t^2 over the horizontal distance t, expressed in the placement turned by the start gradient
					double q = (g1 - g0) / (2 * length);
					IfcPolynomialCurve parabola = new IfcPolynomialCurve(Placement2D(db, 0, 0, 1, 0), new double[] { 0, 1 / cos, sin * q }, new double[] { 0, 0, cos * q });
					return new IfcCurveSegment(transition, placement, new IfcParameterValue(0), new IfcParameterValue(length), parabola);
				}
			}
			return new IfcCurveSegment(transition, placement, new IfcLengthMeasure(0), new IfcLengthMeasure(length * Math.Sqrt(1 + g0 * g0)), Line(db));
		}

		// Cant layout segment -> curve segment(s) of the IfcSegmentedReferenceCurve. The placement sits at the
		// segment's distance along, tilted about the x axis by the start cant (roll = asin((left - right) / railHeadDistance));
		// the parent curve gives the change of cant (left - right) from the segment start (y) against the distance (x).
		internal static List<IfcCurveSegment> CantSegments(IfcAlignmentCantSegment segment, double railHeadDistance, IfcTransitionCode transition)
		{
			DatabaseIfc db = segment.Database;
			double length = double.IsNaN(segment.HorizontalLength) ? 0 : segment.HorizontalLength;
			double c0 = segment.StartCantLeft - segment.StartCantRight;
			double endLeft = double.IsNaN(segment.EndCantLeft) ? segment.StartCantLeft : segment.EndCantLeft;
			double endRight = double.IsNaN(segment.EndCantRight) ? segment.StartCantRight : segment.EndCantRight;
			double delta = (endLeft - endRight) - c0;
			double zMean = (segment.StartCantLeft + segment.StartCantRight) / 2;
			List<IfcCurveSegment> result = new List<IfcCurveSegment>();
			IfcAlignmentCantSegmentTypeEnum type = segment.PredefinedType;
			if (type == IfcAlignmentCantSegmentTypeEnum.CONSTANTCANT || length <= Eps || Math.Abs(delta) < Eps)
			{
				result.Add(new IfcCurveSegment(transition, CantPlacement(db, segment.StartDistAlong, zMean, c0, railHeadDistance), new IfcLengthMeasure(0), new IfcLengthMeasure(length), Line(db)));
				return result;
			}
			if (type == IfcAlignmentCantSegmentTypeEnum.HELMERTCURVE)
			{
				// two parabolas: c = 2 d (s/L)^2 up to L/2, then continuing to d with the mirrored parabola
				double half = length / 2, zMid = (segment.StartCantLeft + segment.StartCantRight + endLeft + endRight) / 4;
				result.Add(new IfcCurveSegment(IfcTransitionCode.CONTSAMEGRADIENT, CantPlacement(db, segment.StartDistAlong, zMean, c0, railHeadDistance),
					new IfcParameterValue(0), new IfcParameterValue(half), Polynomial(db, new double[] { 0, 0, 2 * delta / (length * length) })));
				result.Add(new IfcCurveSegment(transition, CantPlacement(db, segment.StartDistAlong + half, zMid, c0 + delta / 2, railHeadDistance),
					new IfcParameterValue(0), new IfcParameterValue(half), Polynomial(db, new double[] { 0, 2 * delta / length, -2 * delta / (length * length) })));
				return result;
			}
			double[] y = new double[] { 0, delta / length };
			result.Add(new IfcCurveSegment(transition, CantPlacement(db, segment.StartDistAlong, zMean, c0, railHeadDistance),
				new IfcParameterValue(0), new IfcParameterValue(length), Polynomial(db, y)));
			return result;
		}

		static IfcPolynomialCurve Polynomial(DatabaseIfc db, double[] y) =>
			new IfcPolynomialCurve(Placement2D(db, 0, 0, 1, 0), new double[] { 0, 1 }, y);

		static IfcAxis2Placement3D CantPlacement(DatabaseIfc db, double distAlong, double z, double cant, double railHeadDistance)
		{
			double ratio = railHeadDistance > Eps ? Math.Max(-1, Math.Min(1, cant / railHeadDistance)) : 0;
			double roll = Math.Asin(ratio);
			return new IfcAxis2Placement3D(new IfcCartesianPoint(db, distAlong, 0, z), new IfcDirection(db, 0, -Math.Sin(roll), Math.Cos(roll)), new IfcDirection(db, 1, 0, 0));
		}

		// Shape of one IfcAlignmentSegment: its curve segment(s) in the Axis sub-context.
		internal static IfcProductDefinitionShape SegmentShape(IEnumerable<IfcCurveSegment> curveSegments)
		{
			List<IfcCurveSegment> list = curveSegments.ToList();
			DatabaseIfc db = list[0].Database;
			IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
			IfcShapeRepresentation rep = new IfcShapeRepresentation(context, list, ShapeRepresentationType.Segment);
			return new IfcProductDefinitionShape(rep);
		}

		internal static void AddRepresentation(IfcProduct product, IfcShapeModel representation)
		{
			if (product.Representation == null)
				product.Representation = new IfcProductDefinitionShape(representation);
			else
				product.Representation.Representations.Add(representation);
		}

		internal static List<IfcAlignmentSegment> NestedSegments(IfcObjectDefinition layout) =>
			layout.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcAlignmentSegment>().ToList();
	}
}
