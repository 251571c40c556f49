// Replacement of the IFC library: IFC4x1 alignment entities (read from older files, then upgraded by the importer).
using System;
using System.Collections.Generic;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public enum IfcTransitionCurveType { BIQUADRATICPARABOLA, BLOSSCURVE, CLOTHOIDCURVE, COSINECURVE, CUBICPARABOLA, SINECURVE }

	[StepAttributes("Horizontal", "Vertical", "Tag")]
	public class IfcAlignmentCurve : IfcBoundedCurve
	{
		protected IfcAlignmentCurve() { }
		public IfcAlignment2DHorizontal Horizontal { get; set; }
		public IfcAlignment2DVertical Vertical { get; set; }
		public string Tag { get; set; }
		internal override int Dimension => 3;
	}

	[StepAttributes("StartDistAlong", "Segments")]
	public class IfcAlignment2DHorizontal : IfcGeometricRepresentationItem
	{
		protected IfcAlignment2DHorizontal() { }
		public double StartDistAlong { get; set; } = double.NaN;
		public LIST<IfcAlignment2DHorizontalSegment> Segments { get; } = new LIST<IfcAlignment2DHorizontalSegment>();
	}

	[StepAttributes("TangentialContinuity", "StartTag", "EndTag")]
	public abstract class IfcAlignment2DSegment : IfcGeometricRepresentationItem
	{
		protected IfcAlignment2DSegment() { }
		public bool? TangentialContinuity { get; set; }
		public string StartTag { get; set; }
		public string EndTag { get; set; }
	}

	[StepAttributes("CurveGeometry")]
	public class IfcAlignment2DHorizontalSegment : IfcAlignment2DSegment
	{
		protected IfcAlignment2DHorizontalSegment() { }
		public IfcCurveSegment2D CurveGeometry { get; set; }
	}

	[StepAttributes("Segments")]
	public class IfcAlignment2DVertical : IfcGeometricRepresentationItem
	{
		protected IfcAlignment2DVertical() { }
		public LIST<IfcAlignment2DVerticalSegment> Segments { get; } = new LIST<IfcAlignment2DVerticalSegment>();
	}

	[StepAttributes("StartDistAlong", "HorizontalLength", "StartHeight", "StartGradient")]
	public abstract class IfcAlignment2DVerticalSegment : IfcAlignment2DSegment
	{
		protected IfcAlignment2DVerticalSegment() { }
		public double StartDistAlong { get; set; }
		public double HorizontalLength { get; set; }
		public double StartHeight { get; set; }
		public double StartGradient { get; set; }
	}

	[StepAttributes]
	public class IfcAlignment2DVerSegLine : IfcAlignment2DVerticalSegment
	{
		protected IfcAlignment2DVerSegLine() { }
	}

	[StepAttributes("Radius", "IsConvex")]
	public class IfcAlignment2DVerSegCircularArc : IfcAlignment2DVerticalSegment
	{
		protected IfcAlignment2DVerSegCircularArc() { }
		public double Radius { get; set; }
		public bool IsConvex { get; set; }
	}

	[StepAttributes("ParabolaConstant", "IsConvex")]
	public class IfcAlignment2DVerSegParabolicArc : IfcAlignment2DVerticalSegment
	{
		protected IfcAlignment2DVerSegParabolicArc() { }
		public double ParabolaConstant { get; set; }
		public bool IsConvex { get; set; }
	}

	[StepAttributes("StartPoint", "StartDirection", "SegmentLength")]
	public abstract class IfcCurveSegment2D : IfcBoundedCurve
	{
		protected IfcCurveSegment2D() { }
		public IfcCartesianPoint StartPoint { get; set; }
		public double StartDirection { get; set; }
		public double SegmentLength { get; set; }
		internal override int Dimension => 2;
	}

	[StepAttributes]
	public class IfcLineSegment2D : IfcCurveSegment2D
	{
		protected IfcLineSegment2D() { }
	}

	[StepAttributes("Radius", "IsCCW")]
	public class IfcCircularArcSegment2D : IfcCurveSegment2D
	{
		protected IfcCircularArcSegment2D() { }
		public double Radius { get; set; }
		public bool IsCCW { get; set; }
	}

	[StepAttributes("StartRadius", "EndRadius", "IsStartRadiusCCW", "IsEndRadiusCCW", "TransitionCurveType")]
	public class IfcTransitionCurveSegment2D : IfcCurveSegment2D
	{
		private double mStartRadius = double.NaN, mEndRadius = double.NaN;
		protected IfcTransitionCurveSegment2D() { }
		// An unset radius (optional in the schema) is infinite, as IFC4x1 defines it.
		public double StartRadius { get => double.IsNaN(mStartRadius) ? double.PositiveInfinity : mStartRadius; set => mStartRadius = double.IsInfinity(value) ? double.NaN : value; }
		public double EndRadius { get => double.IsNaN(mEndRadius) ? double.PositiveInfinity : mEndRadius; set => mEndRadius = double.IsInfinity(value) ? double.NaN : value; }
		public bool IsStartRadiusCCW { get; set; }
		public bool IsEndRadiusCCW { get; set; }
		public IfcTransitionCurveType TransitionCurveType { get; set; }
	}
}
