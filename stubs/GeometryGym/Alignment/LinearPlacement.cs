// Replacement of the IFC library: linear positioning (linear placement, linear axis placement, point by distance expression).
using System;
using System.Collections.Generic;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	// IfcCurveMeasureSelect is IfcLengthMeasure or IfcParameterValue: a non-negative length is written as IFCLENGTHMEASURE.
	[StepAttributes("DistanceAlongStep", "OffsetLateral", "OffsetVertical", "OffsetLongitudinal", "BasisCurve")]
	public class IfcPointByDistanceExpression : IfcPoint
	{
		private IfcCurveMeasureSelect DistanceAlongStep { get => DistanceAlong is IfcNonNegativeLengthMeasure n ? new IfcLengthMeasure(n.Measure) : DistanceAlong; set => DistanceAlong = value; }
		protected IfcPointByDistanceExpression() { }
		public IfcPointByDistanceExpression(IfcCurveMeasureSelect distanceAlong, IfcCurve basisCurve) : base(basisCurve.Database)
		{
			DistanceAlong = distanceAlong;
			BasisCurve = basisCurve;
		}
		public IfcPointByDistanceExpression(double distanceAlong, IfcCurve basisCurve) : this(new IfcLengthMeasure(distanceAlong), basisCurve) { }
		public IfcCurveMeasureSelect DistanceAlong { get; set; }
		public double OffsetLateral { get; set; } = double.NaN;
		public double OffsetVertical { get; set; } = double.NaN;
		public double OffsetLongitudinal { get; set; } = double.NaN;
		public IfcCurve BasisCurve { get; set; }
	}

	[StepAttributes("Axis", "RefDirection")]
	public class IfcAxis2PlacementLinear : IfcPlacement, IfcAxis2Placement
	{
		protected IfcAxis2PlacementLinear() { }
		public IfcAxis2PlacementLinear(IfcPointByDistanceExpression location) : base(location.Database) { base.Location = location; }
		public new IfcPointByDistanceExpression Location { get => base.Location as IfcPointByDistanceExpression; set => base.Location = value; }
		public IfcDirection Axis { get; set; }
		public IfcDirection RefDirection { get; set; }
		// A linear placement is never the plain XY plane of its context.
		public bool IsXYPlane(double tol) => false;
	}

	[StepAttributes("RelativePlacement", "CartesianPosition")]
	public class IfcLinearPlacement : IfcObjectPlacement
	{
		protected IfcLinearPlacement() { }
		public IfcLinearPlacement(IfcObjectPlacement relativeTo, IfcAxis2PlacementLinear placement) : base(placement.Database)
		{
			PlacementRelTo = relativeTo;
			RelativePlacement = placement;
		}
		public IfcAxis2PlacementLinear RelativePlacement { get; set; }
		public IfcAxis2Placement3D CartesianPosition { get; set; }
	}
}
