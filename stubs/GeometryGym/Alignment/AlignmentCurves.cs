// Replacement of the IFC library: curve classes of the alignment geometry (lines, vectors, spirals, polynomial curves, curve segments, composite, gradient and segmented reference curves).
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public enum IfcTransitionCode { DISCONTINUOUS, CONTINUOUS, CONTSAMEGRADIENT, CONTSAMEGRADIENTSAMECURVATURE }

	[StepAttributes("Orientation", "Magnitude")]
	public class IfcVector : IfcGeometricRepresentationItem
	{
		protected IfcVector() { }
		public IfcVector(IfcDirection orientation, double magnitude) : base(orientation.Database)
		{
			Orientation = orientation;
			Magnitude = magnitude;
		}
		public IfcDirection Orientation { get; set; }
		public double Magnitude { get; set; }
	}

	[StepAttributes("Pnt", "Dir")]
	public class IfcLine : IfcCurve
	{
		protected IfcLine() { }
		public IfcLine(IfcCartesianPoint point, IfcVector dir) : base(point.Database)
		{
			Pnt = point;
			Dir = dir;
		}
		public IfcCartesianPoint Pnt { get; set; }
		public IfcVector Dir { get; set; }
		internal override int Dimension => Pnt == null ? 0 : Pnt.Coordinates.Count;
	}

	[StepAttributes("Position")]
	public abstract class IfcSpiral : IfcCurve
	{
		protected IfcSpiral() { }
		protected IfcSpiral(DatabaseIfc db) : base(db) { }
		public IfcAxis2Placement Position { get; set; }
		internal override int Dimension => Position is IfcAxis2Placement3D ? 3 : 2;
	}

	[StepAttributes("ClothoidConstant")]
	public class IfcClothoid : IfcSpiral
	{
		protected IfcClothoid() { }
		public IfcClothoid(IfcAxis2Placement position, double clothoidConstant) : base(position.Database)
		{
			Position = position;
			ClothoidConstant = clothoidConstant;
		}
		// Curvature at arc length s is s / (A |A|): a positive constant turns left for s > 0.
		public double ClothoidConstant { get; set; }
	}

	[StepAttributes("Position", "CoefficientsX", "CoefficientsY", "CoefficientsZ")]
	public class IfcPolynomialCurve : IfcCurve
	{
		protected IfcPolynomialCurve() { }
		public IfcPolynomialCurve(IfcPlacement position, IEnumerable<double> coefficientsX, IEnumerable<double> coefficientsY, IEnumerable<double> coefficientsZ = null) : base(position.Database)
		{
			Position = position;
			if (coefficientsX != null) CoefficientsX.AddRange(coefficientsX);
			if (coefficientsY != null) CoefficientsY.AddRange(coefficientsY);
			if (coefficientsZ != null) CoefficientsZ.AddRange(coefficientsZ);
		}
		public IfcPlacement Position { get; set; }
		public LIST<double> CoefficientsX { get; } = new LIST<double>();
		public LIST<double> CoefficientsY { get; } = new LIST<double>();
		public LIST<double> CoefficientsZ { get; } = new LIST<double>();
		/// <summary>
		/// Here, any Z coefficients make the curve 3D even on a 2D placement. In the IFC schema,
		/// Dim comes from Position alone.
		/// </summary>
		internal override int Dimension => Position is IfcAxis2Placement3D || CoefficientsZ.Count > 0 ? 3 : 2;
	}

	[StepAttributes("Transition")]
	public abstract class IfcSegment : IfcGeometricRepresentationItem
	{
		protected IfcSegment() { }
		protected IfcSegment(DatabaseIfc db) : base(db) { }
		public IfcTransitionCode Transition { get; set; } = IfcTransitionCode.CONTINUOUS;
		internal abstract int SegmentDimension { get; }
	}

	[StepAttributes("SameSense", "ParentCurve")]
	public class IfcCompositeCurveSegment : IfcSegment
	{
		protected IfcCompositeCurveSegment() { }
		public bool SameSense { get; set; } = true;
		public IfcBoundedCurve ParentCurve { get; set; }
		/// <summary>
		/// A missing ParentCurve gives 2 in this stub. In the IFC schema, ParentCurve is required
		/// and the segment's Dim is taken from it.
		/// </summary>
		internal override int SegmentDimension => ParentCurve?.Dimension ?? 2;
	}

	[StepAttributes("Placement", "SegmentStart", "SegmentLength", "ParentCurve")]
	public class IfcCurveSegment : IfcSegment
	{
		protected IfcCurveSegment() { }
		public IfcCurveSegment(IfcTransitionCode transition, IfcPlacement placement, IfcCurveMeasureSelect segmentStart, IfcCurveMeasureSelect segmentLength, IfcCurve parentCurve)
			: base(placement.Database)
		{
			Transition = transition;
			Placement = placement;
			SegmentStart = segmentStart;
			SegmentLength = segmentLength;
			ParentCurve = parentCurve;
		}
		public IfcPlacement Placement { get; set; }
		public IfcCurveMeasureSelect SegmentStart { get; set; }
		public IfcCurveMeasureSelect SegmentLength { get; set; }
		public IfcCurve ParentCurve { get; set; }
		internal override int SegmentDimension => Placement is IfcAxis2Placement3D ? 3 : 2;
	}

	[StepAttributes("Segments", "SelfIntersect")]
	public class IfcCompositeCurve : IfcBoundedCurve
	{
		protected IfcCompositeCurve() { }
		public IfcCompositeCurve(IEnumerable<IfcSegment> segments) : base(segments.First().Database)
		{
			Segments.AddRange(segments);
		}
		public LIST<IfcSegment> Segments { get; } = new LIST<IfcSegment>();
		public bool? SelfIntersect { get; set; } = false;
		/// <summary>
		/// An empty Segments list gives 2 in this stub. The IFC schema requires at least one
		/// segment and takes the curve's Dim from the first one.
		/// </summary>
		internal override int Dimension => Segments.Count == 0 ? 2 : Segments[0].SegmentDimension;
	}

	[StepAttributes("BaseCurve", "EndPoint")]
	public class IfcGradientCurve : IfcCompositeCurve
	{
		protected IfcGradientCurve() { }
		public IfcGradientCurve(IfcBoundedCurve baseCurve, IEnumerable<IfcSegment> segments) : base(segments)
		{
			BaseCurve = baseCurve;
		}
		public IfcBoundedCurve BaseCurve { get; set; }
		public IfcPlacement EndPoint { get; set; }
		internal override int Dimension => 3;
	}

	[StepAttributes("BaseCurve", "EndPoint")]
	public class IfcSegmentedReferenceCurve : IfcCompositeCurve
	{
		protected IfcSegmentedReferenceCurve() { }
		public IfcSegmentedReferenceCurve(IfcBoundedCurve baseCurve, IEnumerable<IfcSegment> segments) : base(segments)
		{
			BaseCurve = baseCurve;
		}
		public IfcBoundedCurve BaseCurve { get; set; }
		public IfcPlacement EndPoint { get; set; }
		internal override int Dimension => 3;
	}
}
