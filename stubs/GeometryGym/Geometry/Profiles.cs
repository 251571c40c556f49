// Replacement of the IFC library: profile definitions (arbitrary closed/open/with voids, rectangle, circle, hollow ones).
using System.Collections.Generic;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public enum IfcProfileTypeEnum { CURVE, AREA }

	[StepAttributes("ProfileType", "ProfileName")]
	public abstract class IfcProfileDef : BaseClassIfc
	{
		protected IfcProfileDef() { }
		protected IfcProfileDef(DatabaseIfc db, string name, IfcProfileTypeEnum type) : base(db)
		{
			ProfileName = name;
			ProfileType = type;
		}
		public IfcProfileTypeEnum ProfileType { get; set; } = IfcProfileTypeEnum.AREA;
		public string ProfileName { get; set; }
	}

	[StepAttributes("OuterCurve")]
	public class IfcArbitraryClosedProfileDef : IfcProfileDef
	{
		protected IfcArbitraryClosedProfileDef() { }
		public IfcArbitraryClosedProfileDef(string name, IfcCurve outerCurve) : base(outerCurve.Database, name, IfcProfileTypeEnum.AREA) { OuterCurve = outerCurve; }
		public IfcCurve OuterCurve { get; set; }
	}

	[StepAttributes("Curve")]
	public class IfcArbitraryOpenProfileDef : IfcProfileDef
	{
		protected IfcArbitraryOpenProfileDef() { }
		public IfcArbitraryOpenProfileDef(string name, IfcBoundedCurve curve) : base(curve.Database, name, IfcProfileTypeEnum.CURVE) { Curve = curve; }
		public IfcBoundedCurve Curve { get; set; }
	}

	[StepAttributes("InnerCurves")]
	public class IfcArbitraryProfileDefWithVoids : IfcArbitraryClosedProfileDef
	{
		protected IfcArbitraryProfileDefWithVoids() { }
		public IfcArbitraryProfileDefWithVoids(string name, IfcCurve outerCurve, IfcCurve innerCurve) : base(name, outerCurve) { InnerCurves.Add(innerCurve); }
		public SET<IfcCurve> InnerCurves { get; } = new SET<IfcCurve>();
	}

	[StepAttributes("Position")]
	public abstract class IfcParameterizedProfileDef : IfcProfileDef
	{
		protected IfcParameterizedProfileDef() { }
		public IfcAxis2Placement2D Position { get; set; }
	}

	[StepAttributes("XDim", "YDim")]
	public class IfcRectangleProfileDef : IfcParameterizedProfileDef
	{
		/// <summary>
		/// In this stub the rectangle and circle profiles have only protected constructors, so
		/// outside code cannot create them, unlike GeometryGym, which offers public constructors
		/// taking the database, a name and the dimensions.
		/// </summary>
		protected IfcRectangleProfileDef() { }
		public double XDim { get; set; }
		public double YDim { get; set; }
	}

	[StepAttributes("WallThickness", "InnerFilletRadius", "OuterFilletRadius")]
	public class IfcRectangleHollowProfileDef : IfcRectangleProfileDef
	{
		protected IfcRectangleHollowProfileDef() { }
		public double WallThickness { get; set; }
		public double InnerFilletRadius { get; set; } = double.NaN;
		public double OuterFilletRadius { get; set; } = double.NaN;
	}

	[StepAttributes("Radius")]
	public class IfcCircleProfileDef : IfcParameterizedProfileDef
	{
		protected IfcCircleProfileDef() { }
		public double Radius { get; set; }
	}

	[StepAttributes("WallThickness")]
	public class IfcCircleHollowProfileDef : IfcCircleProfileDef
	{
		protected IfcCircleHollowProfileDef() { }
		public double WallThickness { get; set; }
	}
}
