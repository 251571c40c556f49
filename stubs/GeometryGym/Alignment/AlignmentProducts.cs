// Replacement of the IFC library: alignment products (positioning elements, alignment, layouts, segments, referents) and the layout geometry they compute.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public enum IfcAlignmentTypeEnum { CENTRELINE, USERDEFINED, NOTDEFINED }
	public enum IfcReferentTypeEnum { BOUNDARY, INTERSECTION, KILOPOINT, LANDMARK, MILEPOINT, POSITION, REFERENCEMARKER, STATION, SUPERELEVATIONEVENT, WIDTHEVENT, USERDEFINED, NOTDEFINED }

	[StepAttributes]
	public abstract class IfcPositioningElement : IfcProduct
	{
		protected IfcPositioningElement() { }
		protected IfcPositioningElement(DatabaseIfc db) : base(db) { }
		protected IfcPositioningElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		// Inverse of IfcRelPositions.RelatingPositioningElement.
		public SET<IfcRelPositions> Positions { get; } = new SET<IfcRelPositions>();
	}

	[StepAttributes("Axis")]
	public abstract class IfcLinearPositioningElement : IfcPositioningElement
	{
		protected IfcLinearPositioningElement() { }
		protected IfcLinearPositioningElement(DatabaseIfc db) : base(db) { }
		protected IfcLinearPositioningElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		// IFC4x1/IFC4x2 attribute (an IfcAlignmentCurve in such files); not part of IFC4x3.
		public IfcCurve Axis { get; set; }
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) =>
			attribute != "Axis" || release == ReleaseVersion.IFC4X1 || release == ReleaseVersion.IFC4X2;
	}

	[StepAttributes]
	public abstract class IfcLinearElement : IfcProduct
	{
		protected IfcLinearElement() { }
		protected IfcLinearElement(DatabaseIfc db) : base(db) { }
		// Layout constructors from a host: nested under an alignment; any other host contains or aggregates it as any product.
		protected IfcLinearElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host.Database)
		{
			if (host is IfcAlignment a) a.AddNested(this);
			else if (host is IfcProduct p) p.AddElement(this);
			else host.AddAggregated(this);
			if (placement != null) ObjectPlacement = placement;
			if (representation != null) Representation = representation;
		}

		// Layout constructors: nested under the alignment in creation order.
		protected IfcLinearElement(IfcAlignment alignment) : base(alignment.Database)
		{
			alignment.AddNested(this);
		}
		internal List<T> LayoutParameters<T>() where T : IfcAlignmentParameterSegment =>
			AlignmentGeometry.NestedSegments(this).Select(x => x.DesignParameters).OfType<T>().ToList();

		// The curve segment(s) of each nested segment with design parameters T, in nest order; each segment gets its
		// own as its Axis representation (and the alignment's placement when it has none).
		internal List<IfcSegment> LayoutCurveSegments<T>(IfcProduct alignment, Func<T, IfcTransitionCode, IEnumerable<IfcCurveSegment>> build) where T : IfcAlignmentParameterSegment
		{
			List<IfcAlignmentSegment> segments = AlignmentGeometry.NestedSegments(this).Where(x => x.DesignParameters is T).ToList();
			List<IfcSegment> curveSegments = new List<IfcSegment>();
			for (int i = 0; i < segments.Count; i++)
			{
				IfcTransitionCode transition = i + 1 < segments.Count ? IfcTransitionCode.CONTSAMEGRADIENT : IfcTransitionCode.DISCONTINUOUS;
				List<IfcCurveSegment> parts = build((T)segments[i].DesignParameters, transition).ToList();
				if (segments[i].ObjectPlacement == null && alignment?.ObjectPlacement != null)
					segments[i].ObjectPlacement = alignment.ObjectPlacement;
				segments[i].Representation = AlignmentGeometry.SegmentShape(parts);
				curveSegments.AddRange(parts);
			}
			return curveSegments;
		}
	}

	// The published schemas' IfcAlignmentTypeEnum has only USERDEFINED and NOTDEFINED: CENTRELINE is written as
	// USERDEFINED (ObjectType carries the kind).
	[StepAttributes("PredefinedTypeStep")]
	public class IfcAlignment : IfcLinearPositioningElement
	{
		private IfcAlignmentTypeEnum PredefinedTypeStep { get => PredefinedType == IfcAlignmentTypeEnum.CENTRELINE ? IfcAlignmentTypeEnum.USERDEFINED : PredefinedType; set => PredefinedType = value; }
		protected IfcAlignment() { }
		public IfcAlignment(IfcSite host, IfcObjectPlacement placement) : this((IfcObjectDefinition)host, placement) { }
		public IfcAlignment(IfcFacility host, IfcObjectPlacement placement) : this((IfcObjectDefinition)host, placement) { }
		public IfcAlignment(IfcProject host, IfcObjectPlacement placement) : this((IfcObjectDefinition)host, placement) { }
		private IfcAlignment(IfcObjectDefinition host, IfcObjectPlacement placement) : base(host.Database)
		{
			host.AddAggregated(this);
			ObjectPlacement = placement;
		}
		public IfcAlignment(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcAlignmentTypeEnum PredefinedType { get; set; } = IfcAlignmentTypeEnum.NOTDEFINED;
	}

	[StepAttributes]
	public class IfcAlignmentHorizontal : IfcLinearElement
	{
		protected IfcAlignmentHorizontal() { }
		public IfcAlignmentHorizontal(DatabaseIfc db) : base(db) { }
		public IfcAlignmentHorizontal(IfcAlignment alignment) : base(alignment) { }
		public IfcAlignmentHorizontal(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		// Not an IFC4x3 attribute: the start distance of an upgraded IFC4x1 layout (NaN when unknown).
		public double StartDistAlong { get; set; } = double.NaN;
		internal IEnumerable<IfcAlignmentHorizontalSegment> HorizontalSegments => LayoutParameters<IfcAlignmentHorizontalSegment>();

		// Builds one IfcCurveSegment per nested horizontal segment (also set as that segment's Axis representation),
		// collects them in an IfcCompositeCurve and adds it as the alignment's FootPrint representation.
		public IfcCompositeCurve ComputeHorizontalGeometry(IfcAlignment alignment)
		{
			List<IfcSegment> curveSegments = LayoutCurveSegments<IfcAlignmentHorizontalSegment>(alignment, (segment, transition) => new[] { AlignmentGeometry.HorizontalSegment(segment, transition) });
			if (curveSegments.Count == 0)
				return null;
			IfcCompositeCurve curve = new IfcCompositeCurve(curveSegments);
			if (alignment != null)
			{
				IfcGeometricRepresentationSubContext context = Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.FootPrint);
				AlignmentGeometry.AddRepresentation(alignment, new IfcShapeRepresentation(context, curve, ShapeRepresentationType.Curve2D));
			}
			return curve;
		}

		// True when the other layout has the same start distance and the same segments within tol.
		public bool IsDuplicateWorkInProgress(IfcAlignmentHorizontal other, double tol)
		{
			if (other == null)
				return false;
			if (!Same(StartDistAlong, other.StartDistAlong, tol))
				return false;
			List<IfcAlignmentHorizontalSegment> mine = HorizontalSegments.ToList(), theirs = other.HorizontalSegments.ToList();
			if (mine.Count != theirs.Count)
				return false;
			for (int i = 0; i < mine.Count; i++)
			{
				IfcAlignmentHorizontalSegment a = mine[i], b = theirs[i];
				if (a.PredefinedType != b.PredefinedType || !Same(a.SegmentLength, b.SegmentLength, tol) || !Same(a.StartRadiusOfCurvature, b.StartRadiusOfCurvature, tol) ||
					!Same(a.EndRadiusOfCurvature, b.EndRadiusOfCurvature, tol) || !Same(a.StartDirection, b.StartDirection, tol))
					return false;
				if ((a.StartPoint == null) != (b.StartPoint == null))
					return false;
				if (a.StartPoint != null)
				{
					if (a.StartPoint.Coordinates.Count != b.StartPoint.Coordinates.Count)
						return false;
					for (int j = 0; j < a.StartPoint.Coordinates.Count; j++)
						if (!Same(a.StartPoint.Coordinates[j], b.StartPoint.Coordinates[j], tol))
							return false;
				}
			}
			return true;
		}
		static bool Same(double a, double b, double tol) => (double.IsNaN(a) && double.IsNaN(b)) || Math.Abs(a - b) <= tol;
	}

	[StepAttributes]
	public class IfcAlignmentVertical : IfcLinearElement
	{
		protected IfcAlignmentVertical() { }
		public IfcAlignmentVertical(DatabaseIfc db) : base(db) { }
		public IfcAlignmentVertical(IfcAlignment alignment) : base(alignment) { }
		public IfcAlignmentVertical(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		// The design parameters of the nested segments, in nest order.
		public IEnumerable<IfcAlignmentVerticalSegment> VerticalSegments => LayoutParameters<IfcAlignmentVerticalSegment>();

		// Builds the IfcGradientCurve over the horizontal curve (one IfcCurveSegment per vertical segment, also set as
		// the segment's Axis representation) and adds it as the alignment's Axis representation.
		public List<IfcGradientCurve> ComputeVerticalGeometry(IfcAlignment alignment, IfcCompositeCurve horizontalCurve)
		{
			List<IfcGradientCurve> result = new List<IfcGradientCurve>();
			if (horizontalCurve == null)
				return result;
			List<IfcSegment> curveSegments = LayoutCurveSegments<IfcAlignmentVerticalSegment>(alignment, (segment, transition) => new[] { AlignmentGeometry.VerticalSegment(segment, transition) });
			if (curveSegments.Count == 0)
				return result;
			IfcGradientCurve curve = new IfcGradientCurve(horizontalCurve, curveSegments);
			if (alignment != null)
			{
				IfcGeometricRepresentationSubContext context = Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
				AlignmentGeometry.AddRepresentation(alignment, new IfcShapeRepresentation(context, curve, ShapeRepresentationType.Curve3D));
			}
			result.Add(curve);
			return result;
		}
	}

	[StepAttributes("RailHeadDistance")]
	public class IfcAlignmentCant : IfcLinearElement
	{
		protected IfcAlignmentCant() { }
		public IfcAlignmentCant(IfcAlignment alignment, double railHeadDistance) : base(alignment) { RailHeadDistance = railHeadDistance; }
		public IfcAlignmentCant(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public double RailHeadDistance { get; set; }
		// The design parameters of the nested segments, in nest order.
		public IEnumerable<IfcAlignmentCantSegment> CantSegments => LayoutParameters<IfcAlignmentCantSegment>();

		// Builds the IfcSegmentedReferenceCurve over the gradient curve (curve segments per cant segment, also set as
		// the segment's Axis representation); it takes the gradient curve's place in the alignment's Axis representation.
		public IfcSegmentedReferenceCurve ComputeCantGeometry(IfcAlignment alignment, IfcGradientCurve gradientCurve)
		{
			if (gradientCurve == null)
				return null;
			List<IfcSegment> curveSegments = LayoutCurveSegments<IfcAlignmentCantSegment>(alignment, (segment, transition) => AlignmentGeometry.CantSegments(segment, RailHeadDistance, transition));
			if (curveSegments.Count == 0)
				return null;
			IfcSegmentedReferenceCurve curve = new IfcSegmentedReferenceCurve(gradientCurve, curveSegments);
			if (alignment != null)
			{
				IfcShapeModel axis = alignment.Representation?.Representations.FirstOrDefault(r => r.Items.Contains(gradientCurve));
				if (axis != null)
				{
					axis.Items.Remove(gradientCurve);
					axis.Items.Add(curve);
				}
				else
				{
					IfcGeometricRepresentationSubContext context = Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
					AlignmentGeometry.AddRepresentation(alignment, new IfcShapeRepresentation(context, curve, ShapeRepresentationType.Curve3D));
				}
			}
			return curve;
		}
	}

	[StepAttributes("DesignParameters")]
	public class IfcAlignmentSegment : IfcLinearElement
	{
		private IfcAlignmentParameterSegment mDesignParameters;
		protected IfcAlignmentSegment() { }
		// Nested under the layout (or alignment) in creation order.
		public IfcAlignmentSegment(IfcLinearElement host, IfcAlignmentParameterSegment design) : base(host.Database)
		{
			host.AddNested(this);
			DesignParameters = design;
		}
		public IfcAlignmentParameterSegment DesignParameters
		{
			get => mDesignParameters;
			set
			{
				mDesignParameters?.ToSegment.Remove(this);
				mDesignParameters = value;
				value?.ToSegment.Add(this);
			}
		}
	}

	[StepAttributes("PredefinedType")]
	public class IfcReferent : IfcPositioningElement
	{
		protected IfcReferent() { }
		// Nested under the alignment.
		public IfcReferent(IfcAlignment alignment) : base(alignment.Database)
		{
			alignment.AddNested(this);
		}
		public IfcReferent(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host.Database)
		{
			if (host is IfcPositioningElement || host is IfcLinearElement) host.AddNested(this);
			else if (host is IfcProduct p) p.AddElement(this);
			else host.AddAggregated(this);
			if (placement != null) ObjectPlacement = placement;
			if (representation != null) Representation = representation;
		}
		public IfcReferentTypeEnum PredefinedType { get; set; } = IfcReferentTypeEnum.NOTDEFINED;
	}
}
