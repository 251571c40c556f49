// Replacement of the IFC library: representation items, shape representations, product shapes, mapped items and contexts.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcLayeredItem { DatabaseIfc Database { get; } int StepId { get; } }
	public interface IfcCoordinateReferenceSystemSelect { DatabaseIfc Database { get; } }

	[StepAttributes]
	public abstract class IfcRepresentationItem : BaseClassIfc, IfcLayeredItem
	{
		protected IfcRepresentationItem() { }
		protected IfcRepresentationItem(DatabaseIfc db) : base(db) { }
		public IfcPresentationLayerAssignment LayerAssignment { get; internal set; }
		public IfcStyledItem StyledByItem { get; internal set; }
		public HashSet<IfcShapeModel> Represents { get; } = new HashSet<IfcShapeModel>();
	}

	[StepAttributes]
	public abstract class IfcGeometricRepresentationItem : IfcRepresentationItem
	{
		protected IfcGeometricRepresentationItem() { }
		protected IfcGeometricRepresentationItem(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes]
	public abstract class IfcTopologicalRepresentationItem : IfcRepresentationItem
	{
		protected IfcTopologicalRepresentationItem() { }
		protected IfcTopologicalRepresentationItem(DatabaseIfc db) : base(db) { }
	}

	public enum ShapeRepresentationType
	{
		Curve, Curve2D, Curve3D, Segment, Surface3D, GeometricCurveSet, Annotation2D, Tessellation, SweptSolid, BoundingBox,
		MappedRepresentation, FootPrint
	}

	[StepAttributes("ContextOfItems", "RepresentationIdentifier", "RepresentationType", "Items")]
	public abstract class IfcRepresentation : BaseClassIfc, IfcLayeredItem
	{
		protected IfcRepresentation() { Items = NewItems(); }
		protected IfcRepresentation(IfcRepresentationContext context, IEnumerable<IfcRepresentationItem> items)
			: base(context?.Database ?? items.First().Database)
		{
			Items = NewItems();
			ContextOfItems = context;
			Items.AddRange(items);
		}
		private SET<IfcRepresentationItem> NewItems()
		{
			var s = new SET<IfcRepresentationItem>();
			s.OnAdd = i => { if (this is IfcShapeModel sm) i.Represents.Add(sm); };
			s.OnRemove = i => { if (this is IfcShapeModel sm) i.Represents.Remove(sm); };
			return s;
		}
		public IfcRepresentationContext ContextOfItems { get; set; }
		public string RepresentationIdentifier { get; set; }
		public string RepresentationType { get; set; }
		public SET<IfcRepresentationItem> Items { get; }
		public IfcPresentationLayerAssignment LayerAssignment { get; internal set; }
		public SET<IfcProductDefinitionShape> OfProductRepresentation { get; } = new SET<IfcProductDefinitionShape>();
	}

	[StepAttributes]
	public abstract class IfcShapeModel : IfcRepresentation
	{
		protected IfcShapeModel() { }
		protected IfcShapeModel(IfcRepresentationContext context, IEnumerable<IfcRepresentationItem> items) : base(context, items) { }
	}

	[StepAttributes]
	public class IfcShapeRepresentation : IfcShapeModel
	{
		public static class ShapeRepresentationType
		{
			public const global::GeometryGym.Ifc.ShapeRepresentationType Curve = global::GeometryGym.Ifc.ShapeRepresentationType.Curve,
				Curve2D = global::GeometryGym.Ifc.ShapeRepresentationType.Curve2D,
				Annotation2D = global::GeometryGym.Ifc.ShapeRepresentationType.Annotation2D,
				Tessellation = global::GeometryGym.Ifc.ShapeRepresentationType.Tessellation;
		}

		protected IfcShapeRepresentation() { }
		public IfcShapeRepresentation(IfcGeometricRepresentationContext context, IEnumerable<IfcRepresentationItem> items, global::GeometryGym.Ifc.ShapeRepresentationType type)
			: base(context, items) { Describe(context, type); }
		public IfcShapeRepresentation(IfcGeometricRepresentationContext context, IfcGeometricRepresentationItem item, global::GeometryGym.Ifc.ShapeRepresentationType type)
			: this(context, new IfcRepresentationItem[] { item }, type) { }
		public IfcShapeRepresentation(IfcTessellatedItem item)
			: this(item.Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body), new IfcRepresentationItem[] { item }, global::GeometryGym.Ifc.ShapeRepresentationType.Tessellation) { }
		public IfcShapeRepresentation(IfcMappedItem item)
			: this(item.Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body), new IfcRepresentationItem[] { item }, global::GeometryGym.Ifc.ShapeRepresentationType.MappedRepresentation) { }
		public IfcShapeRepresentation(IfcBoundingBox item)
			: this(item.Database.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Box), new IfcRepresentationItem[] { item }, global::GeometryGym.Ifc.ShapeRepresentationType.BoundingBox) { }

		// The identifier comes from the sub-context; the type from the argument, checked against the items.
		private void Describe(IfcGeometricRepresentationContext context, global::GeometryGym.Ifc.ShapeRepresentationType type)
		{
			string identifier = context?.ContextIdentifier;
			if (string.IsNullOrEmpty(identifier))
			{
				if (Items.All(i => i is IfcCurve))
					identifier = "Axis";
				else if (Items.All(i => i is IfcBoundingBox))
					identifier = "Box";
				else if (Items.All(i => i is IfcSolidModel || i is IfcTessellatedItem || i is IfcMappedItem || i is IfcFaceBasedSurfaceModel || i is IfcShellBasedSurfaceModel))
					identifier = "Body";
			}
			RepresentationIdentifier = identifier;
			RepresentationType = TypeName(type);
		}
		private string TypeName(global::GeometryGym.Ifc.ShapeRepresentationType type)
		{
			if (type == global::GeometryGym.Ifc.ShapeRepresentationType.FootPrint)
			{
				// not a representation type of the schema: name what the items are
				if (Items.All(i => i is IfcCurve))
					return Items.OfType<IfcCurve>().All(c => c.Dimension == 2) ? "Curve2D" : Items.OfType<IfcCurve>().Any(c => c.Dimension == 3) ? "Curve3D" : "Curve";
				if (Items.All(i => i is IfcTessellatedItem))
					return "Tessellation";
				return "GeometricSet";
			}
			if (type == global::GeometryGym.Ifc.ShapeRepresentationType.Curve2D && Items.OfType<IfcCurve>().Any(c => c.Dimension == 3))
				return "Curve3D";
			return type.ToString();
		}
	}

	[StepAttributes("Name", "Description", "Representations")]
	public abstract class IfcProductRepresentation : BaseClassIfc
	{
		protected IfcProductRepresentation() { Representations = NewList(); }
		protected IfcProductRepresentation(DatabaseIfc db) : base(db) { Representations = NewList(); }
		private LIST<IfcShapeModel> NewList()
		{
			var l = new LIST<IfcShapeModel>();
			l.OnAdd = r => { if (this is IfcProductDefinitionShape s) r.OfProductRepresentation.Add(s); };
			l.OnRemove = r => { if (this is IfcProductDefinitionShape s && !l.Contains(r)) r.OfProductRepresentation.Remove(s); };
			return l;
		}
		public string Name { get; set; }
		public string Description { get; set; }
		public LIST<IfcShapeModel> Representations { get; }
	}

	[StepAttributes]
	public class IfcProductDefinitionShape : IfcProductRepresentation
	{
		protected IfcProductDefinitionShape() { }
		public IfcProductDefinitionShape(IfcShapeModel representation) : base(representation.Database) { Representations.Add(representation); }
		public IfcProductDefinitionShape(IEnumerable<IfcShapeModel> representations) : base(representations.First().Database) { Representations.AddRange(representations); }
		// Kept by IfcProduct.Representation.
		public SET<IfcProduct> ShapeOfProduct { get; } = new SET<IfcProduct>();
	}

	[StepAttributes("MappingOrigin", "MappedRepresentation")]
	public class IfcRepresentationMap : BaseClassIfc
	{
		protected IfcRepresentationMap() { }
		public IfcRepresentationMap(IfcAxis2Placement origin, IfcShapeRepresentation representation) : base(representation.Database)
		{
			MappingOrigin = origin;
			MappedRepresentation = representation;
		}
		public IfcAxis2Placement MappingOrigin { get; set; }
		public IfcShapeModel MappedRepresentation { get; set; }
	}

	[StepAttributes("MappingSource", "MappingTarget")]
	public class IfcMappedItem : IfcRepresentationItem
	{
		protected IfcMappedItem() { }
		public IfcMappedItem(IfcRepresentationMap source, IfcCartesianTransformationOperator target) : base(source.Database)
		{
			MappingSource = source;
			MappingTarget = target;
		}
		public IfcRepresentationMap MappingSource { get; set; }
		public IfcCartesianTransformationOperator MappingTarget { get; set; }
	}

	[StepAttributes("ContextIdentifier", "ContextType")]
	public abstract class IfcRepresentationContext : BaseClassIfc
	{
		protected IfcRepresentationContext() { }
		protected IfcRepresentationContext(DatabaseIfc db) : base(db) { }
		public string ContextIdentifier { get; set; }
		public string ContextType { get; set; }
	}

	public enum IfcGeometricProjectionEnum { GRAPH_VIEW, SKETCH_VIEW, MODEL_VIEW, PLAN_VIEW, REFLECTED_PLAN_VIEW, SECTION_VIEW, ELEVATION_VIEW, USERDEFINED, NOTDEFINED }

	[StepAttributes("CoordinateSpaceDimension", "Precision", "WorldCoordinateSystem", "TrueNorth")]
	public class IfcGeometricRepresentationContext : IfcRepresentationContext, IfcCoordinateReferenceSystemSelect
	{
		private int mDimension = 3;
		private double mPrecision = double.NaN;
		private IfcAxis2Placement mWorldCoordinateSystem;
		private IfcDirection mTrueNorth;

		protected IfcGeometricRepresentationContext() { }
		public IfcGeometricRepresentationContext(DatabaseIfc db, int dimension, double precision, IfcAxis2Placement worldCoordinateSystem = null) : base(db)
		{
			ContextType = "Model";
			mDimension = dimension;
			mPrecision = precision;
			mWorldCoordinateSystem = worldCoordinateSystem ?? db.Factory.XYPlanePlacement;
		}
		protected IfcGeometricRepresentationContext(IfcGeometricRepresentationContext parent) : base(parent.Database) { }

		public virtual int CoordinateSpaceDimension { get => mDimension; set => mDimension = value; }
		public virtual double Precision { get => mPrecision; set => mPrecision = value; }
		public virtual IfcAxis2Placement WorldCoordinateSystem { get => mWorldCoordinateSystem; set => mWorldCoordinateSystem = value; }
		public virtual IfcDirection TrueNorth { get => mTrueNorth; set => mTrueNorth = value; }
		public IfcCoordinateOperation HasCoordinateOperation { get; internal set; }
		public SET<IfcGeometricRepresentationSubContext> HasSubContexts { get; } = new SET<IfcGeometricRepresentationSubContext>();
	}

	[StepAttributes("ParentContext", "TargetScale", "TargetView", "UserDefinedTargetView", Derived = new[] { "CoordinateSpaceDimension", "Precision", "WorldCoordinateSystem", "TrueNorth" })]
	public class IfcGeometricRepresentationSubContext : IfcGeometricRepresentationContext
	{
		public enum SubContextIdentifier { Annotation, Axis, Body, Box, FootPrint, Profile, Plan, Reference, Surface, Clearance, Lighting }

		private IfcGeometricRepresentationContext mParentContext;
		protected IfcGeometricRepresentationSubContext() { }
		public IfcGeometricRepresentationSubContext(IfcGeometricRepresentationContext parent, SubContextIdentifier identifier) : base(parent)
		{
			ParentContext = parent;
			ContextIdentifier = identifier.ToString();
			bool plan = identifier == SubContextIdentifier.Annotation || identifier == SubContextIdentifier.Plan;
			ContextType = plan ? "Plan" : "Model";
			TargetView = identifier == SubContextIdentifier.Axis ? IfcGeometricProjectionEnum.GRAPH_VIEW :
				plan || identifier == SubContextIdentifier.FootPrint ? IfcGeometricProjectionEnum.PLAN_VIEW :
				identifier == SubContextIdentifier.Profile ? IfcGeometricProjectionEnum.SECTION_VIEW : IfcGeometricProjectionEnum.MODEL_VIEW;
		}

		public IfcGeometricRepresentationContext ParentContext
		{
			get => mParentContext;
			set { mParentContext?.HasSubContexts.Remove(this); mParentContext = value; value?.HasSubContexts.Add(this); }
		}
		public double TargetScale { get; set; } = double.NaN;
		public IfcGeometricProjectionEnum TargetView { get; set; } = IfcGeometricProjectionEnum.MODEL_VIEW;
		public string UserDefinedTargetView { get; set; }
		// Derived from the parent context.
		public override int CoordinateSpaceDimension { get => mParentContext?.CoordinateSpaceDimension ?? 3; set { } }
		public override double Precision { get => mParentContext?.Precision ?? double.NaN; set { } }
		public override IfcAxis2Placement WorldCoordinateSystem { get => mParentContext?.WorldCoordinateSystem; set { } }
		public override IfcDirection TrueNorth { get => mParentContext?.TrueNorth; set { } }
	}
}
