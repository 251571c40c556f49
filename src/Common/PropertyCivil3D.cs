/*
 * Holds one property value taken from Civil 3D data, identified by property set name and property
 * name, and turns it into IFC property objects. createProperty builds an instance from a raw field
 * value and a units text, making length measures and possibly an IFC unit. PropertyIfc then emits
 * an enumerated, list or single value property through the database factory's DuplicateProperty.
 * Value converts the stored value to another IFC value type by reflection, and convertToTemplate
 * gives a property template. CreateCorridorEntityProperties gathers pay items and classifications
 * from code set style items into two list properties on corridor shape information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.Ifc;
using Civil3D_IFC.Exporter;
using Civil3D_IFC.Exporter.Civil;
using Autodesk.AutoCAD.DatabaseServices;

namespace Civil3D_IFC.Common
{
    public class PropertyCivil3D
    {
        public string PropertySetName { get { return mPropertySetName; } }
        public string PropertyName { get { return mPropertyName; } }
        public override string ToString()
        {
            return mPropertySetName + " - " + mPropertyName;
        }
        private string mPropertySetName = "";
        private string mPropertyName = "";
        private PropertySource mPropertySource = PropertySource.PropertySet;
        internal string mPattern = "";
        internal string mValueType = "IfcLabel";
        internal ObjectId ListDefinitionId = ObjectId.Null;
        internal IfcValue mValue = null;
        internal List<IfcValue> mListValues = null;
        internal IfcUnit mUnit = null;

        private PropertyCivil3D(PropertySource source, string propertyName, string propertySetName)
		{
            mPropertySource = source;
            mPropertyName = propertyName;
			mPropertySetName = propertySetName;
            // mPattern joins the source and the set name with a semicolon. For example, source
            // PropertySet and set Pset_A give "PropertySet;Pset_A".
            mPattern = mPropertySource.ToString() + ";" + mPropertySetName;
		}
        internal PropertyCivil3D(PropertySource source, string propertyName, string propertySetName, IfcValue value) : this(source, propertyName, propertySetName)
        {
            // A null value leaves mValue null and mValueType at its IfcLabel default.
            if (value != null)
            {
                mValue = value;
                mValueType = value.StepClassName;
            }
        }
        internal PropertyCivil3D(PropertySource source, string propertyName, string propertySetName, IEnumerable<IfcValue> listValues) : this(source, propertyName, propertySetName)
        {
            // The values are copied into a new list, so later changes to the caller's sequence do
            // not reach this property. Null leaves mListValues null.
            if (listValues != null)
            {
                mListValues = new List<IfcValue>();
                mListValues.AddRange(listValues);
            }
        }
        internal IfcSimpleProperty PropertyIfc(DatabaseIfc db, ExportFactory factory)
        {
            // When the value comes from a list definition and the configuration asks for
            // enumerations, the value text becomes an IfcLabel in an enumerated value linked to
            // the factory's enumeration for that list. This branch reads mValue.ValueString, so
            // mValue must be set.
            if (ListDefinitionId != ObjectId.Null && factory.Configuration.Export.ExportListPropertiesAsEnumeration)
            {
                IfcPropertyEnumeratedValue epv = new IfcPropertyEnumeratedValue(null, PropertyName, new IfcLabel(mValue.ValueString));
                epv.EnumerationReference = factory.GetPropertyEnumeration(ListDefinitionId, db);
                return db.Factory.DuplicateProperty<IfcPropertyEnumeratedValue>(epv);
            }
            IfcSimpleProperty p = null;
            // A non-empty list wins over a single value. An empty list falls through to mValue,
            // and with neither set the method returns null.
            if (mListValues != null && mListValues.Count > 0)
                p = new IfcPropertyListValue(null, PropertyName, mListValues);
            else if (mValue != null)
            {
                IfcPropertySingleValue psv = new IfcPropertySingleValue(null, PropertyName, mValue);
                p = psv;
                // The unit is attached only to single values; list values carry none.
                if (mUnit != null)
                    psv.Unit = mUnit;
            }
            if (p != null)
            {
                // The new property is passed through the database factory's DuplicateProperty, and
                // that call's result is returned, not p itself.
                return db.Factory.DuplicateProperty<IfcSimpleProperty>(p);
            }
            return null;
        }
        internal IfcValue Value(string valueType)
        {
            // A matching type name, compared ignoring case, returns the stored value itself
            // without any conversion.
            if (string.Compare(valueType, mValueType, true) == 0)
                return mValue;
            IfcValue ipv = null;
            // Tries constructors of the named type in this order: string, double, int, bool. Each
            // step runs only if the earlier ones produced nothing, and a type name that is not
            // found gives null.
            Type type = BaseClassIfc.GetType(valueType);
            if (type != null)
            {
                System.Reflection.ConstructorInfo ci = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (ci != null)
                    ipv = ci.Invoke(new object[] { mValue.ValueString }) as IfcValue;
                if (ipv == null)
                {
                    ci = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(double) }, null);
                    if (ci != null)
                    {
                        // Real values and measures pass their number directly, and other
                        // values go through double.TryParse.
                        IfcReal ifcReal = mValue as IfcReal;
                        if (ifcReal != null)
                            ipv = ci.Invoke(new object[] { ifcReal.Value }) as IfcValue;
                        else
                        {
                            IfcMeasureValue ifcMeasure = mValue as IfcMeasureValue;
                            if (ifcMeasure != null)
                                ipv = ci.Invoke(new object[] { ifcMeasure.Measure }) as IfcValue;
                            else
                            {
                                double d;
                                // Parsing uses the current culture. Text that does not parse
                                // leaves ipv null, so the int attempt runs next.
                                if (double.TryParse(mValue.ValueString, out d))
                                    ipv = ci.Invoke(new object[] { d }) as IfcValue;
                            }
                        }
                    }
                }
                if (ipv == null)
                {
                    ci = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);
                    if (ci != null)
                    {
                        // IfcInteger passes its Magnitude. Any other value must parse as int, so
                        // text such as "3.0" fails here.
                        IfcInteger ifcInt = mValue as IfcInteger;
                        if (ifcInt != null)
                            ipv = ci.Invoke(new object[] { ifcInt.Magnitude }) as IfcValue;
                        else
                        {
                            int i;
                            if (int.TryParse(mValue.ValueString, out i))
                                ipv = ci.Invoke(new object[] { i }) as IfcValue;
                        }
                    }
                }
                if (ipv == null)
                {
                    ci = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
                    if (ci != null)
                    {
                        IfcBoolean ifcBool = mValue as IfcBoolean;
                        if (ifcBool != null)
                            ipv = ci.Invoke(new object[] { ifcBool.Boolean }) as IfcValue;
                        else
                        {
                            bool b;
                            // bool.TryParse accepts only the words true or false, ignoring case,
                            // so "1" or "yes" give nothing.
                            if (bool.TryParse(mValue.ValueString, out b))
                                ipv = ci.Invoke(new object[] { b }) as IfcValue;
                        }
                    }
                }
                // As a last fallback, builds IfcBoolean directly when that type was named and no
                // constructor path produced a value.
                if (ipv == null && type == typeof(IfcBoolean))
                {
                    bool bValue = false;
                    if (bool.TryParse(mValue.ValueString, out bValue))
                        ipv = new IfcBoolean(bValue);
                }
            }
            return ipv;
        }
        internal static PropertyCivil3D createProperty(PropertySource source, string propertySetName, string propertyName, DatabaseIfc db, object fieldValue, string units)
        {
            // A null field gives no property at all, not a property with an empty value.
            if (fieldValue == null)
                return null;
            IfcValue value = null;
            IfcUnit unit = null;
            // The units text, compared ignoring case, picks the branch. No units gives a label,
            // and any other units text falls through to the label fallback below.
            if (string.IsNullOrEmpty(units))
                value = new IfcLabel(fieldValue.ToString());
            else if (string.Compare(units, "inch", true) == 0
                || string.Compare(units, "in", true) == 0)
            {
                // A double is used as is, while any other field goes through its text. If parsing
                // fails, value stays null and ends up a label, but the inch unit below is still
                // set.
                if (fieldValue is double)
                {
                    double dValue = (double)fieldValue;
                    value = new IfcLengthMeasure(dValue);
                }
                else
                {
                    double d;
                    if (double.TryParse(fieldValue.ToString(), out d))
                        value = new IfcLengthMeasure(d);
                }
                // Inches keep the number unchanged and attach a conversion unit; for example, 12
                // stays 12 with unit inch.
                unit = db.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.inch);
            }
            else if (string.Compare(units, "mm", true) == 0)
            {
                if (fieldValue is double)
                {
                    double dValue = (double)fieldValue;
                    value = new IfcLengthMeasure(dValue);
                }
                else
                {
                    double d;
                    if (double.TryParse(fieldValue.ToString(), out d))
                        value = new IfcLengthMeasure(d);
                }
                // Millimetres likewise keep the number and attach a millimetre length unit.
                unit = db.Factory.LengthUnit(IfcUnitAssignment.Length.Millimetre);
            }
            else if (string.Compare(units, "m", true) == 0)
            {
                if (fieldValue is double)
                {
                    double dValue = (double)fieldValue;
                    // Metre values get no unit and are divided by ScaleSI; with ScaleSI 0.001, 2.5
                    // becomes 2500.
                    value = new IfcLengthMeasure(dValue / db.ScaleSI);
                }
                else
                {
                    double d;
                    if (double.TryParse(fieldValue.ToString(), out d))
                        value = new IfcLengthMeasure(d / db.ScaleSI);
                }
            }
            else if (string.Compare(units, "feet", true) == 0)
            {
                if (fieldValue is double)
                {
                    double dValue = (double)fieldValue;
                    // Feet go to metres and are then divided by ScaleSI; with FeetToMetre 0.3048 and
                    // ScaleSI 1, 10 becomes 3.048.
                    value = new IfcLengthMeasure(dValue * IfcUnitAssignment.FeetToMetre / db.ScaleSI);
                }
                else
                {
                    double d;
                    if (double.TryParse(fieldValue.ToString(), out d))
                        value = new IfcLengthMeasure(d * IfcUnitAssignment.FeetToMetre / db.ScaleSI);
                }
            }
            // Catches unknown units and failed parses, so every non-null field value yields a
            // property.
            if (value == null)
                value = new IfcLabel(fieldValue.ToString());
            PropertyCivil3D p = new PropertyCivil3D(source, propertyName, propertySetName, value);
            if (unit != null)
                p.mUnit = unit;
            return p;
        }
        internal IfcSimplePropertyTemplate convertToTemplate(DatabaseIfc db)
        {
            // The template gets the property name and, when a single value exists, that value's
            // IFC class name as its primary measure type. List-only properties set none.
            IfcSimplePropertyTemplate ipt = new IfcSimplePropertyTemplate(db, PropertyName);
            if (mValue != null)
                ipt.PrimaryMeasureType = mValue.StepClassName;
            return ipt;
        }
        internal static void CreateCorridorEntityProperties(CorridorEntityPropertyDefinitions elementProperties, List<CodeSetStyleItemWrapper> codeSetStyleItems)
        {
            // Hash sets keep each pay item and each classification once across all style items.
            HashSet<string> payItems = new HashSet<string>();
            HashSet<string> classifications = new HashSet<string>();
            foreach (CodeSetStyleItemWrapper cssiw in codeSetStyleItems)
            {
                // A failure reading PayItems or Classification is caught by an empty catch, which
                // skips that field of the item and continues with the rest.
                try
                {
                    string[] items = cssiw.mCodeSetStyleItem.PayItems;
                    if (items != null && items.Length > 0)
                    {
                        foreach (string pi in items)
                            payItems.Add(pi);
                    }
                }
                catch
                {
                }
                try
                {
                    string classification = cssiw.mCodeSetStyleItem.Classification;
                    if (!string.IsNullOrEmpty(classification))
                        classifications.Add(classification);
                }
                catch
                {
                }
            }
            // Each list property is set only when at least one entry was found.
            if (payItems.Count > 0)
            {
                List<IfcLabel> pis = payItems.Select(x => new IfcLabel(x)).ToList();
                elementProperties.SetCorridorShapeInformationProperty("PayItem", pis);
            }
            if (classifications.Count > 0)
            {
                List<IfcLabel> cs = classifications.Select(x => new IfcLabel(x)).ToList();
                elementProperties.SetCorridorShapeInformationProperty("ClassificationCode", cs);
            }
        }
    }
}
