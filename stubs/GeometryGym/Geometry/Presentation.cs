// Replacement of the IFC library: presentation (colours, surface styles, styled items, layers, text literals).
using System.Collections.Generic;
using System.Drawing;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcStyleAssignmentSelect { }
	public interface IfcSurfaceStyleElementSelect { }

	[StepAttributes]
	public abstract class IfcPresentationItem : BaseClassIfc
	{
		protected IfcPresentationItem() { }
		protected IfcPresentationItem(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Name")]
	public abstract class IfcColourSpecification : IfcPresentationItem
	{
		protected IfcColourSpecification() { }
		protected IfcColourSpecification(DatabaseIfc db) : base(db) { }
		public string Name { get; set; }
	}

	[StepAttributes("Red", "Green", "Blue")]
	public class IfcColourRgb : IfcColourSpecification
	{
		protected IfcColourRgb() { }
		public IfcColourRgb(DatabaseIfc db, Color colour) : base(db)
		{
			Red = colour.R / 255.0;
			Green = colour.G / 255.0;
			Blue = colour.B / 255.0;
		}
		public double Red { get; set; }
		public double Green { get; set; }
		public double Blue { get; set; }
	}

	[StepAttributes("Name")]
	public abstract class IfcPresentationStyle : BaseClassIfc, IfcStyleAssignmentSelect
	{
		protected IfcPresentationStyle() { }
		protected IfcPresentationStyle(DatabaseIfc db) : base(db) { }
		public string Name { get; set; }
	}

	public enum IfcSurfaceSide { POSITIVE, NEGATIVE, BOTH }

	[StepAttributes("Side", "Styles")]
	public class IfcSurfaceStyle : IfcPresentationStyle
	{
		protected IfcSurfaceStyle() { }
		public IfcSurfaceStyle(IfcSurfaceStyleShading shading) : base(shading.Database) { Styles.Add(shading); }
		public IfcSurfaceSide Side { get; set; } = IfcSurfaceSide.BOTH;
		public SET<IfcSurfaceStyleElementSelect> Styles { get; } = new SET<IfcSurfaceStyleElementSelect>();
	}

	[StepAttributes("SurfaceColour", "Transparency")]
	public class IfcSurfaceStyleShading : IfcPresentationItem, IfcSurfaceStyleElementSelect
	{
		protected IfcSurfaceStyleShading() { }
		public IfcSurfaceStyleShading(IfcColourRgb colour) : base(colour.Database) { SurfaceColour = colour; }
		public IfcColourRgb SurfaceColour { get; set; }
		public double Transparency { get; set; } = double.NaN;
	}

	[StepAttributes("Item", "Styles", "Name")]
	public class IfcStyledItem : IfcRepresentationItem
	{
		private IfcRepresentationItem mItem;
		protected IfcStyledItem() { }
		public IfcStyledItem(IfcRepresentationItem item, IfcStyleAssignmentSelect style) : base(item.Database)
		{
			Item = item;
			Styles.Add(style);
		}
		public IfcRepresentationItem Item
		{
			get => mItem;
			set
			{
				if (mItem != null && mItem.StyledByItem == this) mItem.StyledByItem = null;
				mItem = value;
				if (value != null) value.StyledByItem = this;
			}
		}
		public SET<IfcStyleAssignmentSelect> Styles { get; } = new SET<IfcStyleAssignmentSelect>();
		public string Name { get; set; }
	}

	[StepAttributes("Name", "Description", "AssignedItems", "Identifier")]
	public class IfcPresentationLayerAssignment : BaseClassIfc
	{
		protected IfcPresentationLayerAssignment() { AssignedItems = NewItems(); }
		public IfcPresentationLayerAssignment(DatabaseIfc db, string name) : base(db)
		{
			AssignedItems = NewItems();
			Name = name;
		}
		private SET<IfcLayeredItem> NewItems()
		{
			var s = new SET<IfcLayeredItem>();
			s.OnAdd = i => SetLayer(i, this);
			s.OnRemove = i => { if (GetLayer(i) == this) SetLayer(i, null); };
			return s;
		}
		private static IfcPresentationLayerAssignment GetLayer(IfcLayeredItem i) =>
			i is IfcRepresentationItem ri ? ri.LayerAssignment : i is IfcRepresentation r ? r.LayerAssignment : null;
		private static void SetLayer(IfcLayeredItem i, IfcPresentationLayerAssignment layer)
		{
			if (i is IfcRepresentationItem ri) ri.LayerAssignment = layer;
			else if (i is IfcRepresentation r) r.LayerAssignment = layer;
		}
		public string Name { get; set; }
		public string Description { get; set; }
		public SET<IfcLayeredItem> AssignedItems { get; }
		public string Identifier { get; set; }
	}

	[StepAttributes("LayerOn", "LayerFrozen", "LayerBlocked", "LayerStyles")]
	public class IfcPresentationLayerWithStyle : IfcPresentationLayerAssignment
	{
		protected IfcPresentationLayerWithStyle() { }
		public IfcPresentationLayerWithStyle(string name, IfcPresentationStyle style) : base(style.Database, name) { LayerStyles.Add(style); }
		public bool LayerOn { get; set; } = true;
		public bool LayerFrozen { get; set; }
		public bool LayerBlocked { get; set; }
		public SET<IfcPresentationStyle> LayerStyles { get; } = new SET<IfcPresentationStyle>();
	}

	public enum IfcTextPath { LEFT, RIGHT, UP, DOWN }
	public enum IfcBoxAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

	[StepAttributes("Literal", "Placement", "Path")]
	public class IfcTextLiteral : IfcGeometricRepresentationItem
	{
		protected IfcTextLiteral() { }
		public IfcTextLiteral(string literal, IfcAxis2Placement placement, IfcTextPath path) : base(placement.Database)
		{
			Literal = literal;
			Placement = placement;
			Path = path;
		}
		public string Literal { get; set; }
		public IfcAxis2Placement Placement { get; set; }
		public IfcTextPath Path { get; set; } = IfcTextPath.LEFT;
	}

	[StepAttributes("Extent", "BoxAlignment")]
	public class IfcTextLiteralWithExtent : IfcTextLiteral
	{
		private static readonly string[] mAlignments = { "top-left", "top-middle", "top-right", "middle-left", "center", "middle-right", "bottom-left", "bottom-middle", "bottom-right" };
		protected IfcTextLiteralWithExtent() { }
		public IfcTextLiteralWithExtent(string literal, IfcAxis2Placement placement, IfcTextPath path, IfcPlanarExtent extent, IfcBoxAlignment boxAlignment)
			: base(literal, placement, path)
		{
			Extent = extent;
			BoxAlignment = mAlignments[(int)boxAlignment];
		}
		public IfcPlanarExtent Extent { get; set; }
		// The IfcBoxAlignment label ('top-left', 'center', ...).
		public string BoxAlignment { get; set; }
	}

	[StepAttributes("SizeInX", "SizeInY")]
	public class IfcPlanarExtent : IfcGeometricRepresentationItem
	{
		protected IfcPlanarExtent() { }
		public IfcPlanarExtent(DatabaseIfc db, double sizeInX, double sizeInY) : base(db)
		{
			SizeInX = sizeInX;
			SizeInY = sizeInY;
		}
		public double SizeInX { get; set; }
		public double SizeInY { get; set; }
	}
}
