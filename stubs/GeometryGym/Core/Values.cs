// Replacement of the IFC library: simple values, measures and the IfcValue select.
using System;
using System.Globalization;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcValue
	{
		string StepClassName { get; }
		string ValueString { get; }
		Type ValueType { get; }
		object Value { get; }
	}
	public interface IfcCurveMeasureSelect { }

	public abstract class IfcSimpleValue : IfcValue
	{
		public virtual string StepClassName => GetType().Name;
		public abstract object Value { get; }
		public virtual string ValueString => Convert.ToString(Value, CultureInfo.InvariantCulture);
		public Type ValueType => Value?.GetType() ?? typeof(string);
		public override string ToString() => StepClassName + "(" + ValueString + ")";
	}
	// What IfcMeasureValue and IfcDerivedMeasureValue share: one real number.
	public abstract class MeasureValueBase : IfcValue
	{
		protected MeasureValueBase(double value) { Measure = value; }
		public double Measure { get; }
		public string StepClassName => GetType().Name;
		public object Value => Measure;
		public string ValueString => ParserSTEP.DoubleToString(Measure);
		public Type ValueType => typeof(double);
		public override string ToString() => StepClassName + "(" + ValueString + ")";
	}
	public abstract class IfcMeasureValue : MeasureValueBase { protected IfcMeasureValue(double value) : base(value) { } }
	public abstract class IfcDerivedMeasureValue : MeasureValueBase { protected IfcDerivedMeasureValue(double value) : base(value) { } }

	public abstract class IfcStringValue : IfcSimpleValue
	{
		protected IfcStringValue(string value) { Text = value ?? ""; }
		public string Text { get; }
		public override object Value => Text;
		public override string ValueString => Text;
	}
	public class IfcLabel : IfcStringValue { public IfcLabel(string value) : base(value) { } }
	public class IfcText : IfcStringValue { public IfcText(string value) : base(value) { } }
	public class IfcIdentifier : IfcStringValue { public IfcIdentifier(string value) : base(value) { } }
	public class IfcURIReference : IfcStringValue { public IfcURIReference(string value) : base(value) { } }
	public class IfcDate : IfcStringValue { public IfcDate(string value) : base(value) { } }
	public class IfcDateTime : IfcStringValue
	{
		public IfcDateTime(string value) : base(value) { }
		public IfcDateTime(DateTime value) : base(FormatSTEP(value)) { }
		public static string FormatSTEP(DateTime dateTime) => dateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
	}
	public class IfcBoolean : IfcSimpleValue
	{
		public IfcBoolean(bool value) { Boolean = value; }
		public bool Boolean { get; }
		public override object Value => Boolean;
		public override string ValueString => Boolean ? "True" : "False";
	}
	public class IfcLogical : IfcSimpleValue
	{
		public IfcLogical(bool value) { Logical = value; }
		internal IfcLogical(bool? value) { Logical = value; }
		public bool? Logical { get; }
		public override object Value => Logical;
		public override string ValueString => Logical == null ? "Unknown" : Logical.Value ? "True" : "False";
	}
	public class IfcInteger : IfcSimpleValue
	{
		public IfcInteger(long value) { Magnitude = value; }
		public IfcInteger(int value) { Magnitude = value; }
		public long Magnitude { get; }
		public override object Value => Magnitude;
	}
	public class IfcReal : IfcSimpleValue
	{
		public IfcReal(double value) { Real = value; }
		public double Real { get; }
		public override object Value => Real;
		public override string ValueString => ParserSTEP.DoubleToString(Real);
	}
	public class IfcTimeStamp : IfcSimpleValue
	{
		public IfcTimeStamp(long value) { Seconds = value; }
		public long Seconds { get; }
		public override object Value => Seconds;
	}

	public class IfcLengthMeasure : IfcMeasureValue, IfcCurveMeasureSelect { public IfcLengthMeasure(double value) : base(value) { } }
	public class IfcAreaMeasure : IfcMeasureValue { public IfcAreaMeasure(double value) : base(value) { } }
	public class IfcVolumeMeasure : IfcMeasureValue { public IfcVolumeMeasure(double value) : base(value) { } }
	public class IfcPlaneAngleMeasure : IfcMeasureValue { public IfcPlaneAngleMeasure(double value) : base(value) { } }
	public class IfcMassMeasure : IfcMeasureValue { public IfcMassMeasure(double value) : base(value) { } }
	public class IfcTimeMeasure : IfcMeasureValue { public IfcTimeMeasure(double value) : base(value) { } }
	public class IfcThermodynamicTemperatureMeasure : IfcMeasureValue { public IfcThermodynamicTemperatureMeasure(double value) : base(value) { } }
	public class IfcElectricCurrentMeasure : IfcMeasureValue { public IfcElectricCurrentMeasure(double value) : base(value) { } }
	public class IfcParameterValue : IfcMeasureValue, IfcCurveMeasureSelect { public IfcParameterValue(double value) : base(value) { } }
	public class IfcNonNegativeLengthMeasure : IfcMeasureValue, IfcCurveMeasureSelect { public IfcNonNegativeLengthMeasure(double value) : base(value) { } }
	public class IfcPressureMeasure : IfcDerivedMeasureValue { public IfcPressureMeasure(double value) : base(value) { } }
	public class IfcForceMeasure : IfcDerivedMeasureValue { public IfcForceMeasure(double value) : base(value) { } }
	public class IfcLinearForceMeasure : IfcDerivedMeasureValue { public IfcLinearForceMeasure(double value) : base(value) { } }
	public class IfcPlanarForceMeasure : IfcDerivedMeasureValue { public IfcPlanarForceMeasure(double value) : base(value) { } }
	public class IfcTorqueMeasure : IfcDerivedMeasureValue { public IfcTorqueMeasure(double value) : base(value) { } }
	public class IfcPowerMeasure : IfcDerivedMeasureValue { public IfcPowerMeasure(double value) : base(value) { } }
	public class IfcEnergyMeasure : IfcDerivedMeasureValue { public IfcEnergyMeasure(double value) : base(value) { } }
	public class IfcFrequencyMeasure : IfcDerivedMeasureValue { public IfcFrequencyMeasure(double value) : base(value) { } }
	public class IfcIlluminanceMeasure : IfcDerivedMeasureValue { public IfcIlluminanceMeasure(double value) : base(value) { } }
	public class IfcAccelerationMeasure : IfcDerivedMeasureValue { public IfcAccelerationMeasure(double value) : base(value) { } }
	public class IfcLinearVelocityMeasure : IfcDerivedMeasureValue { public IfcLinearVelocityMeasure(double value) : base(value) { } }
	public class IfcVolumetricFlowRateMeasure : IfcDerivedMeasureValue { public IfcVolumetricFlowRateMeasure(double value) : base(value) { } }
	public class IfcMassDensityMeasure : IfcDerivedMeasureValue { public IfcMassDensityMeasure(double value) : base(value) { } }
}
