// Replacement of the IFC library: units (SI, conversion based, derived) and unit assignment.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcUnit { }

	[StepAttributes("LengthExponent", "MassExponent", "TimeExponent", "ElectricCurrentExponent", "ThermodynamicTemperatureExponent", "AmountOfSubstanceExponent", "LuminousIntensityExponent")]
	public class IfcDimensionalExponents : BaseClassIfc
	{
		protected IfcDimensionalExponents() { }
		internal IfcDimensionalExponents(DatabaseIfc db, int[] e) : base(db)
		{
			LengthExponent = e[0]; MassExponent = e[1]; TimeExponent = e[2]; ElectricCurrentExponent = e[3];
			ThermodynamicTemperatureExponent = e[4]; AmountOfSubstanceExponent = e[5]; LuminousIntensityExponent = e[6];
		}
		public int LengthExponent { get; set; }
		public int MassExponent { get; set; }
		public int TimeExponent { get; set; }
		public int ElectricCurrentExponent { get; set; }
		public int ThermodynamicTemperatureExponent { get; set; }
		public int AmountOfSubstanceExponent { get; set; }
		public int LuminousIntensityExponent { get; set; }
		internal static int[] ForUnit(IfcUnitEnum u)
		{
			switch (u)
			{
				case IfcUnitEnum.LENGTHUNIT: return new[] { 1, 0, 0, 0, 0, 0, 0 };
				case IfcUnitEnum.AREAUNIT: return new[] { 2, 0, 0, 0, 0, 0, 0 };
				case IfcUnitEnum.VOLUMEUNIT: return new[] { 3, 0, 0, 0, 0, 0, 0 };
				case IfcUnitEnum.MASSUNIT: return new[] { 0, 1, 0, 0, 0, 0, 0 };
				case IfcUnitEnum.TIMEUNIT: return new[] { 0, 0, 1, 0, 0, 0, 0 };
				case IfcUnitEnum.ELECTRICCURRENTUNIT: return new[] { 0, 0, 0, 1, 0, 0, 0 };
				case IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT: return new[] { 0, 0, 0, 0, 1, 0, 0 };
				case IfcUnitEnum.AMOUNTOFSUBSTANCEUNIT: return new[] { 0, 0, 0, 0, 0, 1, 0 };
				case IfcUnitEnum.LUMINOUSINTENSITYUNIT: return new[] { 0, 0, 0, 0, 0, 0, 1 };
				case IfcUnitEnum.PRESSUREUNIT: return new[] { -1, 1, -2, 0, 0, 0, 0 };
				case IfcUnitEnum.FORCEUNIT: return new[] { 1, 1, -2, 0, 0, 0, 0 };
				case IfcUnitEnum.ENERGYUNIT: return new[] { 2, 1, -2, 0, 0, 0, 0 };
				case IfcUnitEnum.POWERUNIT: return new[] { 2, 1, -3, 0, 0, 0, 0 };
				case IfcUnitEnum.FREQUENCYUNIT: return new[] { 0, 0, -1, 0, 0, 0, 0 };
				default: return new[] { 0, 0, 0, 0, 0, 0, 0 };
			}
		}
	}

	[StepAttributes("Dimensions", "UnitType")]
	public abstract class IfcNamedUnit : BaseClassIfc, IfcUnit
	{
		protected IfcNamedUnit() { }
		protected IfcNamedUnit(DatabaseIfc db, IfcUnitEnum unitType) : base(db) { UnitType = unitType; }
		public IfcDimensionalExponents Dimensions { get; set; }
		public IfcUnitEnum UnitType { get; set; }
		public abstract double SIFactor();
	}

	[StepAttributes("Prefix", "Name", Derived = new[] { "Dimensions" })]
	public class IfcSIUnit : IfcNamedUnit
	{
		protected IfcSIUnit() { }
		public IfcSIUnit(DatabaseIfc db, IfcUnitEnum unitType, IfcSIPrefix prefix, IfcSIUnitName name) : base(db, unitType) { Prefix = prefix; Name = name; }
		public IfcSIPrefix Prefix { get; set; } = IfcSIPrefix.NONE;
		public IfcSIUnitName Name { get; set; }
		public override double SIFactor()
		{
			double f = PrefixFactor(Prefix);
			if (Name == IfcSIUnitName.SQUARE_METRE) return f * f;
			if (Name == IfcSIUnitName.CUBIC_METRE) return f * f * f;
			if (Name == IfcSIUnitName.GRAM) return f / 1000;
			return f;
		}
		internal static double PrefixFactor(IfcSIPrefix p)
		{
			switch (p)
			{
				case IfcSIPrefix.EXA: return 1e18; case IfcSIPrefix.PETA: return 1e15; case IfcSIPrefix.TERA: return 1e12;
				case IfcSIPrefix.GIGA: return 1e9; case IfcSIPrefix.MEGA: return 1e6; case IfcSIPrefix.KILO: return 1e3;
				case IfcSIPrefix.HECTO: return 1e2; case IfcSIPrefix.DECA: return 1e1; case IfcSIPrefix.DECI: return 1e-1;
				case IfcSIPrefix.CENTI: return 1e-2; case IfcSIPrefix.MILLI: return 1e-3; case IfcSIPrefix.MICRO: return 1e-6;
				case IfcSIPrefix.NANO: return 1e-9; case IfcSIPrefix.PICO: return 1e-12; case IfcSIPrefix.FEMTO: return 1e-15;
				case IfcSIPrefix.ATTO: return 1e-18; default: return 1;
			}
		}
	}

	[StepAttributes("Name", "ConversionFactor")]
	public class IfcConversionBasedUnit : IfcNamedUnit
	{
		public enum CommonUnitName { inch, foot, ft, ft2, ft3, HOUR, MILE, NAUTICALMILE }
		protected IfcConversionBasedUnit() { }
		public IfcConversionBasedUnit(IfcUnitEnum unitType, string name, IfcMeasureWithUnit conversionFactor) : base(conversionFactor.Database, unitType)
		{
			Name = name;
			ConversionFactor = conversionFactor;
			Dimensions = new IfcDimensionalExponents(Database, IfcDimensionalExponents.ForUnit(unitType));
		}
		public string Name { get; set; }
		public IfcMeasureWithUnit ConversionFactor { get; set; }
		public override double SIFactor()
		{
			if (ConversionFactor == null) return 1;
			double v = ConversionFactor.ValueComponent is MeasureValueBase m ? m.Measure :
				ConversionFactor.ValueComponent is IfcReal r ? r.Real : ConversionFactor.ValueComponent is IfcInteger i ? i.Magnitude : 1;
			return v * UnitFactor(ConversionFactor.UnitComponent);
		}
		internal static double UnitFactor(IfcUnit u) => u is IfcNamedUnit n ? n.SIFactor() : u is IfcDerivedUnit d ? d.SIFactor() : 1;
	}

	[StepAttributes("ValueComponent", "UnitComponent")]
	public class IfcMeasureWithUnit : BaseClassIfc
	{
		protected IfcMeasureWithUnit() { }
		public IfcMeasureWithUnit(IfcValue value, IfcUnit unit) : base((unit as BaseClassIfc)?.Database) { ValueComponent = value; UnitComponent = unit; }
		public IfcValue ValueComponent { get; set; }
		public IfcUnit UnitComponent { get; set; }
	}

	[StepAttributes("Unit", "Exponent")]
	public class IfcDerivedUnitElement : BaseClassIfc
	{
		protected IfcDerivedUnitElement() { }
		public IfcDerivedUnitElement(IfcNamedUnit unit, int exponent) : base(unit.Database) { Unit = unit; Exponent = exponent; }
		public IfcNamedUnit Unit { get; set; }
		public int Exponent { get; set; }
	}

	[StepAttributes("Elements", "UnitType", "UserDefinedType", "Name")]
	public class IfcDerivedUnit : BaseClassIfc, IfcUnit
	{
		protected IfcDerivedUnit() { }
		public IfcDerivedUnit(IfcDerivedUnitElement element1, IfcDerivedUnitElement element2, IfcDerivedUnitEnum unitType) : base(element1.Database)
		{
			Elements.Add(element1);
			Elements.Add(element2);
			UnitType = unitType;
		}
		public SET<IfcDerivedUnitElement> Elements { get; } = new SET<IfcDerivedUnitElement>();
		public IfcDerivedUnitEnum UnitType { get; set; }
		public string UserDefinedType { get; set; }
		public string Name { get; set; }
		public double SIFactor()
		{
			double f = 1;
			foreach (var e in Elements) f *= Math.Pow(e.Unit?.SIFactor() ?? 1, e.Exponent);
			return f;
		}
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => attribute != "Name" || release >= ReleaseVersion.IFC4X3_RC1;
	}

	[StepAttributes("Units")]
	public class IfcUnitAssignment : BaseClassIfc
	{
		public enum Length { Inch, Foot, Millimetre, Centimetre, Metre, MILLI, CENTI, METRE, INCH, FOOT }
		public static readonly double FeetToMetre = 0.3048;
		protected IfcUnitAssignment() { }
		public IfcUnitAssignment(IEnumerable<IfcUnit> units) : base(units.OfType<BaseClassIfc>().Select(u => u.Database).FirstOrDefault(d => d != null))
		{
			foreach (IfcUnit u in units) Units.Add(u);
		}
		public SET<IfcUnit> Units { get; } = new SET<IfcUnit>();
		public IfcNamedUnit this[IfcUnitEnum unitType] => Units.OfType<IfcNamedUnit>().FirstOrDefault(u => u.UnitType == unitType);
		public IfcDerivedUnit this[IfcDerivedUnitEnum unitType] => Units.OfType<IfcDerivedUnit>().FirstOrDefault(u => u.UnitType == unitType);
	}
}
