// Replacement of the IFC library: points, directions, axis placements, local placements, transformation operators and point lists.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcGeometricSetSelect { }

	[StepAttributes]
	public abstract class IfcPoint : IfcGeometricRepresentationItem, IfcGeometricSetSelect
	{
		protected IfcPoint() { }
		protected IfcPoint(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Coordinates")]
	public class IfcCartesianPoint : IfcPoint
	{
		protected IfcCartesianPoint() { }
		public IfcCartesianPoint(DatabaseIfc db, double x, double y) : base(db) { Coordinates.Add(x); Coordinates.Add(y); }
		public IfcCartesianPoint(DatabaseIfc db, double x, double y, double z) : base(db) { Coordinates.Add(x); Coordinates.Add(y); Coordinates.Add(z); }
		public LIST<double> Coordinates { get; } = new LIST<double>();
		public double CoordinateX { get => Get(0); set => Set(0, value); }
		public double CoordinateY { get => Get(1); set => Set(1, value); }
		public double CoordinateZ { get => Get(2); set => Set(2, value); }
		private double Get(int i) => i < Coordinates.Count ? Coordinates[i] : double.NaN;
		private void Set(int i, double value)
		{
			while (Coordinates.Count <= i) Coordinates.Add(0);
			Coordinates[i] = value;
		}
		internal bool IsOrigin(double tol) => Coordinates.All(c => Math.Abs(c) <= tol);
	}

	[StepAttributes("DirectionRatios")]
	public class IfcDirection : IfcGeometricRepresentationItem
	{
		protected IfcDirection() { }
		public IfcDirection(DatabaseIfc db, double x, double y) : base(db) { DirectionRatios.Add(x); DirectionRatios.Add(y); }
		public IfcDirection(DatabaseIfc db, double x, double y, double z) : base(db) { DirectionRatios.Add(x); DirectionRatios.Add(y); DirectionRatios.Add(z); }
		public LIST<double> DirectionRatios { get; } = new LIST<double>();
		public double DirectionRatioX => DirectionRatios.Count > 0 ? DirectionRatios[0] : double.NaN;
		public double DirectionRatioY => DirectionRatios.Count > 1 ? DirectionRatios[1] : double.NaN;
		public double DirectionRatioZ => DirectionRatios.Count > 2 ? DirectionRatios[2] : double.NaN;
		// True when this direction points along (x, y, z) within the angular tolerance.
		internal bool IsParallelTo(double x, double y, double z, double tol)
		{
			double dx = DirectionRatioX, dy = DirectionRatioY, dz = double.IsNaN(DirectionRatioZ) ? 0 : DirectionRatioZ;
			double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			if (len < 1e-12) return false;
			return Math.Abs(dx / len - x) <= tol && Math.Abs(dy / len - y) <= tol && Math.Abs(dz / len - z) <= tol;
		}
	}

	public interface IfcAxis2Placement
	{
		DatabaseIfc Database { get; }
		int StepId { get; }
		bool IsXYPlane(double tol);
	}

	[StepAttributes("Location")]
	public abstract class IfcPlacement : IfcGeometricRepresentationItem
	{
		protected IfcPlacement() { }
		protected IfcPlacement(DatabaseIfc db) : base(db) { }
		public IfcPoint Location { get; set; }
	}

	[StepAttributes("RefDirection")]
	public class IfcAxis2Placement2D : IfcPlacement, IfcAxis2Placement
	{
		protected IfcAxis2Placement2D() { }
		public IfcAxis2Placement2D(IfcCartesianPoint location) : base(location.Database) { base.Location = location; }
		public new IfcCartesianPoint Location { get => base.Location as IfcCartesianPoint; set => base.Location = value; }
		public IfcDirection RefDirection { get; set; }
		public bool IsXYPlane(double tol) => (Location == null || Location.IsOrigin(tol)) && (RefDirection == null || RefDirection.IsParallelTo(1, 0, 0, tol));
	}

	[StepAttributes("Axis", "RefDirection")]
	public class IfcAxis2Placement3D : IfcPlacement, IfcAxis2Placement
	{
		protected IfcAxis2Placement3D() { }
		public IfcAxis2Placement3D(IfcCartesianPoint location) : base(location.Database) { base.Location = location; }
		public IfcAxis2Placement3D(IfcCartesianPoint location, IfcDirection axis, IfcDirection refDirection) : this(location)
		{
			Axis = axis;
			RefDirection = refDirection;
		}
		public new IfcCartesianPoint Location { get => base.Location as IfcCartesianPoint; set => base.Location = value; }
		public IfcDirection Axis { get; set; }
		public IfcDirection RefDirection { get; set; }
		public bool IsXYPlane(double tol) => (Location == null || Location.IsOrigin(tol)) &&
			(Axis == null || Axis.IsParallelTo(0, 0, 1, tol)) && (RefDirection == null || RefDirection.IsParallelTo(1, 0, 0, tol));
	}

	[StepAttributes("RelativePlacement")]
	public class IfcLocalPlacement : IfcObjectPlacement
	{
		protected IfcLocalPlacement() { }
		public IfcLocalPlacement(IfcAxis2Placement placement) : base(placement.Database) { RelativePlacement = placement; }
		public IfcLocalPlacement(IfcObjectPlacement relativeTo, IfcAxis2Placement placement) : base(placement.Database)
		{
			PlacementRelTo = relativeTo;
			RelativePlacement = placement;
		}
		public IfcAxis2Placement RelativePlacement { get; set; }
	}

	[StepAttributes("PlacementLocation", "PlacementRefDirection")]
	public class IfcGridPlacement : IfcObjectPlacement
	{
		protected IfcGridPlacement() { }
		public BaseClassIfc PlacementLocation { get; set; }
		public BaseClassIfc PlacementRefDirection { get; set; }
	}

	[StepAttributes("Axis1", "Axis2", "LocalOrigin", "Scale")]
	public abstract class IfcCartesianTransformationOperator : IfcGeometricRepresentationItem
	{
		private double mScale = double.NaN;
		protected IfcCartesianTransformationOperator() { }
		protected IfcCartesianTransformationOperator(IfcCartesianPoint origin) : base(origin.Database) { LocalOrigin = origin; }
		public IfcDirection Axis1 { get; set; }
		public IfcDirection Axis2 { get; set; }
		public IfcCartesianPoint LocalOrigin { get; set; }
		// Unset means 1.0 (the schema's derived Scl).
		public double Scale { get => double.IsNaN(mScale) ? 1.0 : mScale; set => mScale = value; }
	}

	[StepAttributes("Axis3")]
	public class IfcCartesianTransformationOperator3D : IfcCartesianTransformationOperator
	{
		protected IfcCartesianTransformationOperator3D() { }
		public IfcCartesianTransformationOperator3D(IfcCartesianPoint origin) : base(origin) { }
		public IfcDirection Axis3 { get; set; }
	}

	[StepAttributes("Scale2", "Scale3")]
	public class IfcCartesianTransformationOperator3DnonUniform : IfcCartesianTransformationOperator3D
	{
		protected IfcCartesianTransformationOperator3DnonUniform() { }
		public IfcCartesianTransformationOperator3DnonUniform(IfcCartesianPoint origin) : base(origin) { }
		public double Scale2 { get; set; } = double.NaN;
		public double Scale3 { get; set; } = double.NaN;
	}

	// Tags of a point list; a missing tag is written as an empty label (a list of labels holds no unset members).
	internal class TagLabels : List<string>, System.Collections.IEnumerable
	{
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.Select(t => t ?? "").GetEnumerator();
	}

	[StepAttributes]
	public abstract class IfcCartesianPointList : IfcGeometricRepresentationItem
	{
		protected IfcCartesianPointList() { }
		protected IfcCartesianPointList(DatabaseIfc db) : base(db) { }
		internal abstract int Dimension { get; }
	}

	[StepAttributes("CoordList", "TagList")]
	public class IfcCartesianPointList2D : IfcCartesianPointList
	{
		protected IfcCartesianPointList2D() { }
		public IfcCartesianPointList2D(DatabaseIfc db, IEnumerable<Tuple<double, double>> coordinates) : base(db) { CoordList.AddRange(coordinates); }
		public List<Tuple<double, double>> CoordList { get; } = new List<Tuple<double, double>>();
		public List<string> TagList { get; } = new TagLabels();
		internal override int Dimension => 2;
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => attribute != "TagList" || release >= ReleaseVersion.IFC4X3_RC1;
	}

	[StepAttributes("CoordList", "TagList")]
	public class IfcCartesianPointList3D : IfcCartesianPointList
	{
		protected IfcCartesianPointList3D() { }
		public IfcCartesianPointList3D(DatabaseIfc db, IEnumerable<Tuple<double, double, double>> coordinates) : base(db) { CoordList.AddRange(coordinates); }
		public List<Tuple<double, double, double>> CoordList { get; } = new List<Tuple<double, double, double>>();
		public List<string> TagList { get; } = new TagLabels();
		internal override int Dimension => 3;
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => attribute != "TagList" || release >= ReleaseVersion.IFC4X3_RC1;
	}
}
