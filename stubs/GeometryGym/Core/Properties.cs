// Replacement of the IFC library: property sets, properties, quantities and property templates.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes]
	public abstract class IfcPropertyDefinition : IfcRoot, IfcDefinitionSelect
	{
		protected IfcPropertyDefinition() { }
		protected IfcPropertyDefinition(DatabaseIfc db) : base(db) { }
		public SET<IfcRelAssociates> HasAssociations { get; } = new SET<IfcRelAssociates>();
	}

	[StepAttributes]
	public abstract class IfcPropertySetDefinition : IfcPropertyDefinition
	{
		protected IfcPropertySetDefinition() { }
		protected IfcPropertySetDefinition(DatabaseIfc db) : base(db) { }
		public SET<IfcRelDefinesByProperties> DefinesOccurrence { get; } = new SET<IfcRelDefinesByProperties>();
		public SET<IfcTypeObject> DefinesType { get; } = new SET<IfcTypeObject>();
		public void RelateObjectDefinition(IfcObjectDefinition related)
		{
			if (related == null) return;
			if (related is IfcTypeObject t) { t.HasPropertySets.Add(this); return; }
			IfcRelDefinesByProperties rel = DefinesOccurrence.FirstOrDefault();
			if (rel == null) new IfcRelDefinesByProperties(related, this);
			else rel.RelatedObjects.Add(related);
		}
		internal void Adopt(BaseClassIfc item)
		{
			if (item != null && item.Database == null && Database != null) StepSerializer.Adopt(Database, item);
		}
	}

	[StepAttributes("HasProperties")]
	public class IfcPropertySet : IfcPropertySetDefinition
	{
		protected IfcPropertySet() { }
		public IfcPropertySet(IfcObjectDefinition related, string name, IEnumerable<IfcProperty> properties) : base(related.Database)
		{
			Name = name;
			foreach (IfcProperty p in properties) AddProperty(p);
			RelateObjectDefinition(related);
		}
		public IfcPropertySet(IfcObjectDefinition related, string name, IfcProperty property) : this(related, name, new[] { property }) { }
		public IfcPropertySet(IfcObjectDefinition related, string name, params IfcProperty[] properties) : this(related, name, (IEnumerable<IfcProperty>)properties) { }
		public IfcPropertySet(string name, IEnumerable<IfcProperty> properties) : base(properties.Select(p => p.Database).FirstOrDefault(d => d != null))
		{
			Name = name;
			foreach (IfcProperty p in properties) AddProperty(p);
		}
		public Dictionary<string, IfcProperty> HasProperties { get; } = new Dictionary<string, IfcProperty>();
		public IfcProperty FindProperty(string name) => name != null && HasProperties.TryGetValue(name, out IfcProperty p) ? p : null;
		public T AddProperty<T>(T property) where T : IfcProperty
		{
			if (property == null) return null;
			Adopt(property);
			if (HasProperties.TryGetValue(property.Name ?? "", out IfcProperty old) && old != property) old.PartOfPset.Remove(this);
			HasProperties[property.Name ?? ""] = property;
			property.PartOfPset.Add(this);
			return property;
		}
		public IfcPropertySingleValue AddProperty(IfcPropertySingleValue property) => AddProperty<IfcPropertySingleValue>(property);
		internal void RemoveProperty(string name)
		{
			if (HasProperties.TryGetValue(name, out IfcProperty o)) { HasProperties.Remove(name); o.PartOfPset.Remove(this); }
		}
		internal void SetValue(string name, IfcValue value)
		{
			if (value == null) { RemoveProperty(name); return; }
			if (FindProperty(name) is IfcPropertySingleValue sv) sv.NominalValue = value;
			else AddProperty(new IfcPropertySingleValue(Database, name, value));
		}
	}

	public class Pset_Address : IfcPropertySet
	{
		public Pset_Address(IfcSite site) : base(site, "Pset_Address", new IfcProperty[0]) { }
		public override string StepClassName => "IfcPropertySet";
		public IfcAddressTypeEnum Purpose
		{
			set
			{
				RemoveProperty("Purpose");
				if (value != IfcAddressTypeEnum.NULL) AddProperty(new IfcPropertyEnumeratedValue(Database, "Purpose", new IfcLabel(value.ToString())));
			}
		}
		public string UserDefinedPurpose { set => SetValue("UserDefinedPurpose", value == null ? null : new IfcLabel(value)); }
		public string InternalLocation { set => SetValue("InternalLocation", value == null ? null : new IfcLabel(value)); }
		public string PostalBox { set => SetValue("PostalBox", value == null ? null : new IfcLabel(value)); }
		public string Town { set => SetValue("Town", value == null ? null : new IfcLabel(value)); }
		public string Region { set => SetValue("Region", value == null ? null : new IfcLabel(value)); }
		public string PostalCode { set => SetValue("PostalCode", value == null ? null : new IfcLabel(value)); }
		public string Country { set => SetValue("Country", value == null ? null : new IfcLabel(value)); }
		public string WWWHomePageURL { set => SetValue("WWWHomePageURL", value == null ? null : new IfcURIReference(value)); }
		public IfcPropertyListValue<IfcLabel> AddressLines { set => SetList("AddressLines", value); }
		public IfcPropertyListValue<IfcLabel> TelephoneNumbers { set => SetList("TelephoneNumbers", value); }
		public IfcPropertyListValue<IfcLabel> ElectronicMailAddresses { set => SetList("ElectronicMailAddresses", value); }
		private void SetList(string name, IfcPropertyListValue<IfcLabel> list)
		{
			RemoveProperty(name);
			if (list == null) return;
			list.Name = name;
			AddProperty(list);
		}
	}

	public class Pset_Stationing : IfcPropertySet
	{
		public Pset_Stationing(IfcReferent referent) : base(referent, "Pset_Stationing", new IfcProperty[0]) { }
		public override string StepClassName => "IfcPropertySet";
		public double Station { set => SetValue("Station", double.IsNaN(value) ? null : new IfcLengthMeasure(value)); }
		public double IncomingStation { set => SetValue("IncomingStation", double.IsNaN(value) ? null : new IfcLengthMeasure(value)); }
		public bool HasIncreasingStation { set => SetValue("HasIncreasingStation", new IfcBoolean(value)); }
	}

	[StepAttributes]
	public abstract class IfcQuantitySet : IfcPropertySetDefinition
	{
		protected IfcQuantitySet() { }
		protected IfcQuantitySet(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("MethodOfMeasurement", "Quantities")]
	public class IfcElementQuantity : IfcQuantitySet
	{
		protected IfcElementQuantity() { }
		public IfcElementQuantity(string name, IEnumerable<IfcPhysicalQuantity> quantities) : base(quantities.Select(q => q.Database).FirstOrDefault(d => d != null))
		{
			Name = name;
			foreach (var q in quantities) { Adopt(q); Quantities.Add(q); }
		}
		public string MethodOfMeasurement { get; set; }
		public SET<IfcPhysicalQuantity> Quantities { get; } = new SET<IfcPhysicalQuantity>();
	}

	[StepAttributes]
	public abstract class IfcPropertyAbstraction : BaseClassIfc
	{
		protected IfcPropertyAbstraction() { }
		protected IfcPropertyAbstraction(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Name", "Specification")]
	public abstract class IfcProperty : IfcPropertyAbstraction
	{
		protected IfcProperty() { }
		protected IfcProperty(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Name { get; set; }
		public string Specification { get; set; }
		public SET<IfcPropertySet> PartOfPset { get; } = new SET<IfcPropertySet>();
	}

	[StepAttributes]
	public abstract class IfcSimpleProperty : IfcProperty
	{
		protected IfcSimpleProperty() { }
		protected IfcSimpleProperty(DatabaseIfc db, string name) : base(db, name) { }
	}

	[StepAttributes("NominalValue", "Unit")]
	public class IfcPropertySingleValue : IfcSimpleProperty
	{
		protected IfcPropertySingleValue() { }
		public IfcPropertySingleValue(DatabaseIfc db, string name, IfcValue value) : base(db, name) { NominalValue = value; }
		public IfcPropertySingleValue(DatabaseIfc db, string name, bool value) : base(db, name) { NominalValue = new IfcBoolean(value); }
		public IfcValue NominalValue { get; set; }
		public IfcUnit Unit { get; set; }
	}

	[StepAttributes("EnumerationValues", "EnumerationReference")]
	public class IfcPropertyEnumeratedValue : IfcSimpleProperty
	{
		protected IfcPropertyEnumeratedValue() { }
		public IfcPropertyEnumeratedValue(DatabaseIfc db, string name, IfcValue value) : base(db, name) { EnumerationValues.Add(value); }
		public LIST<IfcValue> EnumerationValues { get; } = new LIST<IfcValue>();
		public IfcPropertyEnumeration EnumerationReference { get; set; }
	}

	[StepAttributes("ListValues", "Unit")]
	public class IfcPropertyListValue : IfcSimpleProperty
	{
		protected IfcPropertyListValue() { }
		public IfcPropertyListValue(DatabaseIfc db, string name, IEnumerable<IfcValue> values) : base(db, name) { ListValues.AddRange(values); }
		public LIST<IfcValue> ListValues { get; } = new LIST<IfcValue>();
		public IfcUnit Unit { get; set; }
		public override string StepClassName => "IfcPropertyListValue";
	}
	public class IfcPropertyListValue<T> : IfcPropertyListValue where T : IfcValue
	{
		public IfcPropertyListValue(DatabaseIfc db, string name, IEnumerable<T> values) : base(db, name, values.Cast<IfcValue>()) { }
	}

	[StepAttributes("Name", "EnumerationValues", "Unit")]
	public class IfcPropertyEnumeration : IfcPropertyAbstraction
	{
		protected IfcPropertyEnumeration() { }
		public IfcPropertyEnumeration(DatabaseIfc db, string name, IEnumerable<IfcValue> values) : base(db) { Name = name; EnumerationValues.AddRange(values); }
		public string Name { get; set; }
		public LIST<IfcValue> EnumerationValues { get; } = new LIST<IfcValue>();
		public IfcUnit Unit { get; set; }
	}

	[StepAttributes("Name", "Description")]
	public abstract class IfcPhysicalQuantity : BaseClassIfc
	{
		protected IfcPhysicalQuantity() { }
		protected IfcPhysicalQuantity(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Name { get; set; }
		public string Description { get; set; }
	}
	[StepAttributes("Unit")]
	public abstract class IfcPhysicalSimpleQuantity : IfcPhysicalQuantity
	{
		protected IfcPhysicalSimpleQuantity() { }
		protected IfcPhysicalSimpleQuantity(DatabaseIfc db, string name) : base(db, name) { }
		public IfcNamedUnit Unit { get; set; }
	}
	[StepAttributes("VolumeValue", "Formula")]
	public class IfcQuantityVolume : IfcPhysicalSimpleQuantity
	{
		protected IfcQuantityVolume() { }
		public IfcQuantityVolume(DatabaseIfc db, string name, double volume) : base(db, name) { VolumeValue = volume; }
		public double VolumeValue { get; set; }
		public string Formula { get; set; }
	}

	[StepAttributes]
	public abstract class IfcPropertyTemplateDefinition : IfcPropertyDefinition
	{
		protected IfcPropertyTemplateDefinition() { }
		protected IfcPropertyTemplateDefinition(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("TemplateType", "ApplicableEntity", "HasPropertyTemplates")]
	public class IfcPropertySetTemplate : IfcPropertyTemplateDefinition
	{
		protected IfcPropertySetTemplate() { }
		public IfcPropertySetTemplate(DatabaseIfc db, string name) : base(db) { Name = name; }
		public IfcPropertySetTemplate(string name, IEnumerable<IfcPropertyTemplate> templates) : base(templates.Select(t => t.Database).FirstOrDefault(d => d != null))
		{
			Name = name;
			foreach (var t in templates) AddPropertyTemplate(t);
		}
		public IfcPropertySetTemplateTypeEnum TemplateType { get; set; } = IfcPropertySetTemplateTypeEnum.NOTDEFINED;
		public string ApplicableEntity { get; set; }
		public Dictionary<string, IfcPropertyTemplate> HasPropertyTemplates { get; } = new Dictionary<string, IfcPropertyTemplate>();
		public void AddPropertyTemplate(IfcPropertyTemplate template)
		{
			if (template == null) return;
			if (template.Database == null && Database != null) StepSerializer.Adopt(Database, template);
			HasPropertyTemplates[template.Name ?? ""] = template;
		}
		// ApplicableEntity holds "IfcClass[/PREDEFINEDTYPE]" items separated by commas; subclasses apply too.
		public bool IsApplicable(IfcObjectDefinition obj)
		{
			if (obj == null) return false;
			if (string.IsNullOrWhiteSpace(ApplicableEntity)) return true;
			foreach (string item in ApplicableEntity.Split(','))
			{
				string s = item.Trim();
				if (s.Length == 0) continue;
				string cls = s, predefined = null;
				int slash = s.IndexOf('/');
				if (slash > 0) { cls = s.Substring(0, slash).Trim(); predefined = s.Substring(slash + 1).Trim(); }
				Type t = BaseClassIfc.GetType(cls);
				if (t == null)
				{
					string stepName = obj.StepClassName;
					if (!string.Equals(stepName, cls, StringComparison.OrdinalIgnoreCase)) continue;
				}
				else if (!t.IsInstanceOfType(obj)) continue;
				if (string.IsNullOrEmpty(predefined)) return true;
				string p = obj is IfcObject o ? o.GetPredefinedType(true) : obj.GetPredefinedType();
				if (string.Equals(p, predefined, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}
	}

	[StepAttributes]
	public abstract class IfcPropertyTemplate : IfcPropertyTemplateDefinition
	{
		protected IfcPropertyTemplate() { }
		protected IfcPropertyTemplate(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("TemplateType", "PrimaryMeasureType", "SecondaryMeasureType", "Enumerators", "PrimaryUnit", "SecondaryUnit", "Expression", "AccessState")]
	public class IfcSimplePropertyTemplate : IfcPropertyTemplate
	{
		protected IfcSimplePropertyTemplate() { }
		public IfcSimplePropertyTemplate(DatabaseIfc db, string name) : base(db) { Name = name; }
		public IfcSimplePropertyTemplateTypeEnum TemplateType { get; set; } = IfcSimplePropertyTemplateTypeEnum.P_SINGLEVALUE;
		public string PrimaryMeasureType { get; set; }
		public string SecondaryMeasureType { get; set; }
		public IfcPropertyEnumeration Enumerators { get; set; }
		public IfcUnit PrimaryUnit { get; set; }
		public IfcUnit SecondaryUnit { get; set; }
		public string Expression { get; set; }
		private object AccessState { get; set; }
	}
}
