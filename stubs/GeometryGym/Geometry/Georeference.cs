// Replacement of the IFC library: coordinate operations (map conversion, rigid operation) and coordinate reference systems.
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes("SourceCRS", "TargetCRS")]
	public abstract class IfcCoordinateOperation : BaseClassIfc
	{
		private IfcCoordinateReferenceSystemSelect mSourceCRS;
		protected IfcCoordinateOperation() { }
		protected IfcCoordinateOperation(IfcCoordinateReferenceSystemSelect source, IfcCoordinateReferenceSystem target) : base(source.Database)
		{
			SourceCRS = source;
			TargetCRS = target;
		}
		public IfcCoordinateReferenceSystemSelect SourceCRS
		{
			get => mSourceCRS;
			set
			{
				if (mSourceCRS is IfcGeometricRepresentationContext oc && oc.HasCoordinateOperation == this) oc.HasCoordinateOperation = null;
				else if (mSourceCRS is IfcCoordinateReferenceSystem os && os.HasCoordinateOperation == this) os.HasCoordinateOperation = null;
				mSourceCRS = value;
				if (value is IfcGeometricRepresentationContext c) c.HasCoordinateOperation = this;
				else if (value is IfcCoordinateReferenceSystem s) s.HasCoordinateOperation = this;
			}
		}
		public IfcCoordinateReferenceSystem TargetCRS { get; set; }
	}

	[StepAttributes("Eastings", "Northings", "OrthogonalHeight", "XAxisAbscissa", "XAxisOrdinate", "Scale")]
	public class IfcMapConversion : IfcCoordinateOperation
	{
		protected IfcMapConversion() { }
		public IfcMapConversion(IfcCoordinateReferenceSystemSelect source, IfcCoordinateReferenceSystem target, double eastings, double northings, double orthogonalHeight)
			: base(source, target)
		{
			Eastings = eastings;
			Northings = northings;
			OrthogonalHeight = orthogonalHeight;
		}
		public double Eastings { get; set; } = double.NaN;
		public double Northings { get; set; } = double.NaN;
		public double OrthogonalHeight { get; set; } = double.NaN;
		public double XAxisAbscissa { get; set; } = double.NaN;
		public double XAxisOrdinate { get; set; } = double.NaN;
		public double Scale { get; set; } = double.NaN;
	}

	[StepAttributes("FirstCoordinate", "SecondCoordinate", "Height")]
	public class IfcRigidOperation : IfcCoordinateOperation
	{
		protected IfcRigidOperation() { }
		public IfcRigidOperation(IfcCoordinateReferenceSystemSelect source, IfcCoordinateReferenceSystem target, IfcMeasureValue firstCoordinate, IfcMeasureValue secondCoordinate, double height)
			: base(source, target)
		{
			FirstCoordinate = firstCoordinate;
			SecondCoordinate = secondCoordinate;
			Height = height;
		}
		public IfcMeasureValue FirstCoordinate { get; set; }
		public IfcMeasureValue SecondCoordinate { get; set; }
		public double Height { get; set; } = double.NaN;
	}

	[StepAttributes("Name", "Description", "GeodeticDatum", "VerticalDatum")]
	public abstract class IfcCoordinateReferenceSystem : BaseClassIfc, IfcCoordinateReferenceSystemSelect
	{
		protected IfcCoordinateReferenceSystem() { }
		protected IfcCoordinateReferenceSystem(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string GeodeticDatum { get; set; }
		public string VerticalDatum { get; set; }
		public IfcCoordinateOperation HasCoordinateOperation { get; internal set; }
	}

	[StepAttributes("MapProjection", "MapZone", "MapUnit")]
	public class IfcProjectedCRS : IfcCoordinateReferenceSystem
	{
		protected IfcProjectedCRS() { }
		public IfcProjectedCRS(DatabaseIfc db, string name) : base(db, name) { }
		public string MapProjection { get; set; }
		public string MapZone { get; set; }
		public IfcNamedUnit MapUnit { get; set; }
	}
}
