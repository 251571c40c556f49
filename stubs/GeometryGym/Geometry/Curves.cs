// Replacement of the IFC library: curves (conics, polylines, trimmed, indexed poly curves, B-splines), surfaces and geometric sets.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes]
	public abstract class IfcCurve : IfcGeometricRepresentationItem, IfcGeometricSetSelect
	{
		protected IfcCurve() { }
		protected IfcCurve(DatabaseIfc db) : base(db) { }
		// Space dimension of the curve when known from its geometry (2 or 3), 0 when not.
		internal virtual int Dimension => 0;
	}

	[StepAttributes]
	public abstract class IfcBoundedCurve : IfcCurve
	{
		protected IfcBoundedCurve() { }
		protected IfcBoundedCurve(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Position")]
	public abstract class IfcConic : IfcCurve
	{
		protected IfcConic() { }
		protected IfcConic(IfcAxis2Placement position) : base(position.Database) { Position = position; }
		public IfcAxis2Placement Position { get; set; }
		internal override int Dimension => Position is IfcAxis2Placement2D ? 2 : Position is IfcAxis2Placement3D ? 3 : 0;
	}

	[StepAttributes("Radius")]
	public class IfcCircle : IfcConic
	{
		protected IfcCircle() { }
		public IfcCircle(IfcAxis2Placement position, double radius) : base(position) { Radius = radius; }
		public double Radius { get; set; }
	}

	[StepAttributes("SemiAxis1", "SemiAxis2")]
	public class IfcEllipse : IfcConic
	{
		protected IfcEllipse() { }
		public IfcEllipse(IfcAxis2Placement position, double semiAxis1, double semiAxis2) : base(position)
		{
			SemiAxis1 = semiAxis1;
			SemiAxis2 = semiAxis2;
		}
		public double SemiAxis1 { get; set; }
		public double SemiAxis2 { get; set; }
	}

	[StepAttributes("Points")]
	public class IfcPolyline : IfcBoundedCurve
	{
		/// <summary>
		/// In this stub IfcPolyline has only a protected constructor, whereas the library's
		/// IfcPolyline has public constructors that build it from cartesian points.
		/// </summary>
		protected IfcPolyline() { }
		public LIST<IfcCartesianPoint> Points { get; } = new LIST<IfcCartesianPoint>();
		internal override int Dimension => Points.Count == 0 ? 0 : Points[0].Coordinates.Count;
	}

	public enum IfcTrimmingPreference { Cartesian, Parameter, Unspecified }
	internal enum IfcTrimmingPreferenceEnum { CARTESIAN, PARAMETER, UNSPECIFIED }

	// The IfcTrimmingSelect select: a parameter value and/or a cartesian point; written as the set of its members.
	public class IfcTrimmingSelect : IEnumerable<object>, IStepCollection
	{
		private IfcTrimmingSelect() { }
		/// <summary>
		/// In this stub a cartesian point gets in only through AddObject, since the only public
		/// constructor takes a parameter; the library's IfcTrimmingSelect also has public
		/// constructors that take an IfcCartesianPoint.
		/// </summary>
		public IfcTrimmingSelect(double parameter) { ParameterValue = parameter; }
		public double ParameterValue { get; private set; } = double.NaN;
		public IfcCartesianPoint CartesianPoint { get; private set; }
		public IEnumerator<object> GetEnumerator()
		{
			if (CartesianPoint != null) yield return CartesianPoint;
			if (!double.IsNaN(ParameterValue)) yield return new IfcParameterValue(ParameterValue);
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		// Filled by the reader from the members of the set.
		void IStepCollection.AddObject(object o)
		{
			if (o is IfcCartesianPoint cp) CartesianPoint = cp;
			else if (o is IfcMeasureValue m) ParameterValue = m.Measure;
			else if (o is double d) ParameterValue = d;
		}
	}

	[StepAttributes("BasisCurve", "Trim1", "Trim2", "SenseAgreement", "MasterRepresentation")]
	public class IfcTrimmedCurve : IfcBoundedCurve
	{
		protected IfcTrimmedCurve() { }
		public IfcTrimmedCurve(IfcConic basisCurve, IfcTrimmingSelect trim1, IfcTrimmingSelect trim2, bool senseAgreement, IfcTrimmingPreference preference)
			: base(basisCurve.Database)
		{
			BasisCurve = basisCurve;
			Trim1 = trim1;
			Trim2 = trim2;
			SenseAgreement = senseAgreement;
			MasterRepresentation = (IfcTrimmingPreferenceEnum)(int)preference;
		}
		public IfcCurve BasisCurve { get; set; }
		public IfcTrimmingSelect Trim1 { get; set; }
		public IfcTrimmingSelect Trim2 { get; set; }
		public bool SenseAgreement { get; set; }
		internal IfcTrimmingPreferenceEnum MasterRepresentation { get; set; } = IfcTrimmingPreferenceEnum.UNSPECIFIED;
		internal override int Dimension => BasisCurve?.Dimension ?? 0;
	}

	public interface IfcSegmentIndexSelect { }

	// The index list of a segment, written as IFCLINEINDEX((..)) / IFCARCINDEX((..)).
	public abstract class SegmentIndexList : List<int>, IfcSegmentIndexSelect, IfcValue
	{
		protected SegmentIndexList(IEnumerable<int> indices) : base(indices) { }
		public string StepClassName => GetType().Name;
		public string ValueString => "(" + string.Join(",", this) + ")";
		public Type ValueType => typeof(List<int>);
		public object Value => new StepText(ValueString);
		private class StepText : IFormattable
		{
			private readonly string mText;
			public StepText(string text) { mText = text; }
			public string ToString(string format, IFormatProvider provider) => mText;
			public override string ToString() => mText;
		}
		// From a value read back: the type name and the list of indices.
		internal static IfcSegmentIndexSelect Create(object value)
		{
			if (!(value is StepTyped t) || !(t.Value is System.Collections.IEnumerable list)) return null;
			var indices = list.Cast<object>().Select(o => Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture)).ToList();
			if (string.Equals(t.Name, "IfcArcIndex", StringComparison.OrdinalIgnoreCase)) return new IfcArcIndex(indices);
			return new IfcLineIndex(indices);
		}
	}

	public class IfcLineIndex : SegmentIndexList
	{
		public IfcLineIndex(IEnumerable<int> indices) : base(indices) { }
	}

	public class IfcArcIndex : SegmentIndexList
	{
		public IfcArcIndex(int a, int b, int c) : base(new[] { a, b, c }) { }
		internal IfcArcIndex(IEnumerable<int> indices) : base(indices) { }
	}

	[StepAttributes("Points", "Segments", "SelfIntersect")]
	public class IfcIndexedPolyCurve : IfcBoundedCurve
	{
		protected IfcIndexedPolyCurve() { }
		public IfcIndexedPolyCurve(IfcCartesianPointList points) : base(points.Database) { Points = points; }
		public IfcIndexedPolyCurve(IfcCartesianPointList points, IEnumerable<IfcSegmentIndexSelect> segments) : this(points)
		{
			if (segments != null) Segments.AddRange(segments);
		}
		public IfcCartesianPointList Points { get; set; }
		public LIST<IfcSegmentIndexSelect> Segments { get; } = new LIST<IfcSegmentIndexSelect>();
		// The reader falls back to this when the typed segment values do not fit Segments.
		private object Segments_OBSOLETE
		{
			get => null;
			set { if (value is System.Collections.IEnumerable list) foreach (object o in list) { var seg = SegmentIndexList.Create(o); if (seg != null) Segments.Add(seg); } }
		}
		public bool? SelfIntersect { get; set; }
		internal override int Dimension => Points?.Dimension ?? 0;
	}

	public enum IfcKnotType { Uniform, QuasiUniform, PiecewiseBezier, Unspecified }
	internal enum IfcKnotTypeEnum { UNIFORM_KNOTS, QUASI_UNIFORM_KNOTS, PIECEWISE_BEZIER_KNOTS, UNSPECIFIED }
	public enum IfcBSplineCurveForm { POLYLINE_FORM, CIRCULAR_ARC, ELLIPTIC_ARC, PARABOLIC_ARC, HYPERBOLIC_ARC, UNSPECIFIED }

	[StepAttributes("Degree", "ControlPointsList", "CurveForm", "ClosedCurve", "SelfIntersect")]
	public abstract class IfcBSplineCurve : IfcBoundedCurve
	{
		protected IfcBSplineCurve() { }
		protected IfcBSplineCurve(int degree, IEnumerable<IfcCartesianPoint> controlPoints) : base(controlPoints.First().Database)
		{
			Degree = degree;
			ControlPointsList.AddRange(controlPoints);
			// closed when the first and last control points coincide
			var first = ControlPointsList[0].Coordinates;
			var last = ControlPointsList[ControlPointsList.Count - 1].Coordinates;
			double tol = Database.Tolerance;
			ClosedCurve = ControlPointsList.Count > 2 && first.Count == last.Count && first.Zip(last, (a, b) => Math.Abs(a - b)).All(d => d <= tol);
		}
		public int Degree { get; set; }
		public LIST<IfcCartesianPoint> ControlPointsList { get; } = new LIST<IfcCartesianPoint>();
		public IfcBSplineCurveForm CurveForm { get; set; } = IfcBSplineCurveForm.UNSPECIFIED;
		public bool ClosedCurve { get; set; }
		public bool SelfIntersect { get; set; }
		internal override int Dimension => ControlPointsList.Count == 0 ? 0 : ControlPointsList[0].Coordinates.Count;
	}

	[StepAttributes("KnotMultiplicities", "Knots", "KnotSpec")]
	public class IfcBSplineCurveWithKnots : IfcBSplineCurve
	{
		protected IfcBSplineCurveWithKnots() { }
		public IfcBSplineCurveWithKnots(int degree, IEnumerable<IfcCartesianPoint> controlPoints, IEnumerable<int> multiplicities, IEnumerable<double> knots, IfcKnotType knotSpec)
			: base(degree, controlPoints)
		{
			KnotMultiplicities.AddRange(multiplicities);
			Knots.AddRange(knots);
			KnotSpec = (IfcKnotTypeEnum)(int)knotSpec;
		}
		public LIST<int> KnotMultiplicities { get; } = new LIST<int>();
		public LIST<double> Knots { get; } = new LIST<double>();
		internal IfcKnotTypeEnum KnotSpec { get; set; } = IfcKnotTypeEnum.UNSPECIFIED;
	}

	[StepAttributes("WeightsData")]
	public class IfcRationalBSplineCurveWithKnots : IfcBSplineCurveWithKnots
	{
		protected IfcRationalBSplineCurveWithKnots() { }
		public IfcRationalBSplineCurveWithKnots(int degree, IEnumerable<IfcCartesianPoint> controlPoints, IEnumerable<int> multiplicities, IEnumerable<double> knots, IfcKnotType knotSpec, IEnumerable<double> weights)
			: base(degree, controlPoints, multiplicities, knots, knotSpec) { WeightsData.AddRange(weights); }
		public LIST<double> WeightsData { get; } = new LIST<double>();
	}

	[StepAttributes]
	public abstract class IfcSurface : IfcGeometricRepresentationItem, IfcGeometricSetSelect
	{
		protected IfcSurface() { }
		protected IfcSurface(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Elements")]
	public class IfcGeometricSet : IfcGeometricRepresentationItem
	{
		protected IfcGeometricSet() { }
		public SET<IfcGeometricSetSelect> Elements { get; } = new SET<IfcGeometricSetSelect>();
	}

	[StepAttributes]
	public class IfcGeometricCurveSet : IfcGeometricSet
	{
		protected IfcGeometricCurveSet() { }
	}
}
