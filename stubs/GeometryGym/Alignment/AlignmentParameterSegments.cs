// Replacement of the IFC library: alignment layout design parameters (horizontal, vertical, cant segments) and their enums.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public enum IfcAlignmentHorizontalSegmentTypeEnum { BLOSSCURVE, CIRCULARARC, CLOTHOID, COSINECURVE, CUBIC, HELMERTCURVE, LINE, SINECURVE, VIENNESEBEND }
	// LINE is not a schema value: the setter of IfcAlignmentVerticalSegment.PredefinedType stores it as CONSTANTGRADIENT.
	public enum IfcAlignmentVerticalSegmentTypeEnum { CIRCULARARC, CLOTHOID, CONSTANTGRADIENT, PARABOLICARC, LINE }
	public enum IfcAlignmentCantSegmentTypeEnum { BLOSSCURVE, CONSTANTCANT, COSINECURVE, HELMERTCURVE, LINEARTRANSITION, SINECURVE, VIENNESEBEND }

	[StepAttributes("StartTag", "EndTag")]
	public abstract class IfcAlignmentParameterSegment : BaseClassIfc
	{
		protected IfcAlignmentParameterSegment() { }
		protected IfcAlignmentParameterSegment(DatabaseIfc db) : base(db) { }
		public string StartTag { get; set; }
		public string EndTag { get; set; }
		// The IfcAlignmentSegment(s) whose DesignParameters this is (kept by IfcAlignmentSegment.DesignParameters).
		internal SET<IfcAlignmentSegment> ToSegment { get; } = new SET<IfcAlignmentSegment>();
	}

	[StepAttributes("StartPoint", "StartDirection", "StartRadiusOfCurvature", "EndRadiusOfCurvature", "SegmentLength", "GravityCenterLineHeight", "PredefinedType")]
	public class IfcAlignmentHorizontalSegment : IfcAlignmentParameterSegment
	{
		protected IfcAlignmentHorizontalSegment() { }
		// Radii: positive turns left (counter-clockwise), negative right, 0 is infinite (straight).
		public IfcAlignmentHorizontalSegment(IfcCartesianPoint startPoint, double startDirection, double startRadiusOfCurvature, double endRadiusOfCurvature, double segmentLength, IfcAlignmentHorizontalSegmentTypeEnum predefinedType)
			: base(startPoint.Database)
		{
			StartPoint = startPoint;
			StartDirection = startDirection;
			StartRadiusOfCurvature = startRadiusOfCurvature;
			EndRadiusOfCurvature = endRadiusOfCurvature;
			SegmentLength = segmentLength;
			PredefinedType = predefinedType;
		}
		public IfcCartesianPoint StartPoint { get; set; }
		public double StartDirection { get; set; }
		public double StartRadiusOfCurvature { get; set; }
		public double EndRadiusOfCurvature { get; set; }
		public double SegmentLength { get; set; }
		public double GravityCenterLineHeight { get; set; } = double.NaN;
		public IfcAlignmentHorizontalSegmentTypeEnum PredefinedType { get; set; }
	}

	[StepAttributes("StartDistAlong", "HorizontalLength", "StartHeight", "StartGradient", "EndGradient", "RadiusOfCurvature", "PredefinedType")]
	public class IfcAlignmentVerticalSegment : IfcAlignmentParameterSegment
	{
		private IfcAlignmentVerticalSegmentTypeEnum mPredefinedType = IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT;
		protected IfcAlignmentVerticalSegment() { }
		public IfcAlignmentVerticalSegment(DatabaseIfc db, double startDistAlong, double horizontalLength, double startHeight, double constantGradient)
			: this(db, startDistAlong, horizontalLength, startHeight, constantGradient, constantGradient, IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT) { }
		public IfcAlignmentVerticalSegment(DatabaseIfc db, double startDistAlong, double horizontalLength, double startHeight, double startGradient, double endGradient, IfcAlignmentVerticalSegmentTypeEnum predefinedType)
			: base(db)
		{
			StartDistAlong = startDistAlong;
			HorizontalLength = horizontalLength;
			StartHeight = startHeight;
			StartGradient = startGradient;
			EndGradient = endGradient;
			PredefinedType = predefinedType;
		}
		public double StartDistAlong { get; set; }
		public double HorizontalLength { get; set; }
		public double StartHeight { get; set; }
		public double StartGradient { get; set; }
		public double EndGradient { get; set; }
		public double RadiusOfCurvature { get; set; } = double.NaN;
		public IfcAlignmentVerticalSegmentTypeEnum PredefinedType
		{
			get => mPredefinedType;
			set => mPredefinedType = value == IfcAlignmentVerticalSegmentTypeEnum.LINE ? IfcAlignmentVerticalSegmentTypeEnum.CONSTANTGRADIENT : value;
		}

		// Height at a distance measured from the segment start (horizontal projection).
		public double HeightAt(double distanceAlongSegment)
		{
			double x = distanceAlongSegment, g0 = StartGradient, g1 = double.IsNaN(EndGradient) ? g0 : EndGradient, len = HorizontalLength;
			switch (mPredefinedType)
			{
				case IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC:
					if (len <= 0) return StartHeight + g0 * x;
					return StartHeight + g0 * x + (g1 - g0) / (2 * len) * x * x;
				case IfcAlignmentVerticalSegmentTypeEnum.CIRCULARARC:
				{
					double k = AlignmentGeometry.VerticalArcCurvature(this);
					if (Math.Abs(k) < 1e-14) return StartHeight + g0 * x;
					double a0 = Math.Atan(g0);
					double sin = Math.Sin(a0) + k * x;
					sin = Math.Max(-1, Math.Min(1, sin));
					return StartHeight + (Math.Cos(a0) - Math.Sqrt(1 - sin * sin)) / k;
				}
				case IfcAlignmentVerticalSegmentTypeEnum.CLOTHOID:
				{
					// gradient angle varies linearly with the horizontal distance
					if (len <= 0) return StartHeight + g0 * x;
					double a0 = Math.Atan(g0), a1 = Math.Atan(g1);
					return StartHeight + AlignmentGeometry.Integrate(t => Math.Tan(a0 + (a1 - a0) * t / len), 0, x);
				}
				default:
					return StartHeight + g0 * x;
			}
		}
	}

	[StepAttributes("StartDistAlong", "HorizontalLength", "StartCantLeft", "EndCantLeft", "StartCantRight", "EndCantRight", "PredefinedType")]
	public class IfcAlignmentCantSegment : IfcAlignmentParameterSegment
	{
		protected IfcAlignmentCantSegment() { }
		public IfcAlignmentCantSegment(DatabaseIfc db, double startDistAlong, double horizontalLength, double startCantLeft, double startCantRight) : base(db)
		{
			StartDistAlong = startDistAlong;
			HorizontalLength = horizontalLength;
			StartCantLeft = startCantLeft;
			StartCantRight = startCantRight;
		}
		public double StartDistAlong { get; set; }
		public double HorizontalLength { get; set; }
		public double StartCantLeft { get; set; }
		public double EndCantLeft { get; set; } = double.NaN;
		public double StartCantRight { get; set; }
		public double EndCantRight { get; set; } = double.NaN;
		public IfcAlignmentCantSegmentTypeEnum PredefinedType { get; set; } = IfcAlignmentCantSegmentTypeEnum.CONSTANTCANT;
	}
}
