// Replacement of the IFC library: type objects and their construction by class name.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes("ApplicableOccurrence", "HasPropertySets")]
	public class IfcTypeObject : IfcObjectDefinition
	{
		protected IfcTypeObject() { Init(); }
		public IfcTypeObject(DatabaseIfc db, string name) : base(db) { Init(); Name = name; }
		private void Init()
		{
			HasPropertySets.OnAdd = p => p.DefinesType.Add(this);
			HasPropertySets.OnRemove = p => p.DefinesType.Remove(this);
		}
		public string ApplicableOccurrence { get; set; }
		public SET<IfcPropertySetDefinition> HasPropertySets { get; } = new SET<IfcPropertySetDefinition>();
		public IfcRelDefinesByType Types { get; internal set; }
	}

	[StepAttributes("RepresentationMaps", "Tag")]
	public class IfcTypeProduct : IfcTypeObject, IfcProductSelect
	{
		protected IfcTypeProduct() { }
		public IfcTypeProduct(DatabaseIfc db, string name) : base(db, name) { }
		public LIST<IfcRepresentationMap> RepresentationMaps { get; } = new LIST<IfcRepresentationMap>();
		public string Tag { get; set; }

		public static IfcTypeProduct ConstructType(DatabaseIfc db, string className, string name)
		{
			if (string.IsNullOrEmpty(className)) return null;
			string predefined = null, cls = className;
			int dot = className.IndexOf('.');
			if (dot > 0) { cls = className.Substring(0, dot); predefined = className.Substring(dot + 1); }
			Type t = BaseClassIfc.GetType(cls);
			if (t == null && !cls.EndsWith("Type", StringComparison.OrdinalIgnoreCase)) t = BaseClassIfc.GetType(cls + "Type");
			if (t == null || t.IsAbstract || !typeof(IfcTypeProduct).IsAssignableFrom(t)) return null;
			if (db.Release < ReleaseVersion.IFC4X3_RC1 && t == typeof(IfcBuiltElementType)) t = typeof(IfcBuildingElementProxyType);
			var ci = t.GetConstructor(new[] { typeof(DatabaseIfc), typeof(string) });
			if (ci == null) return null;
			var result = (IfcTypeProduct)ci.Invoke(new object[] { db, name });
			if (predefined != null) FactoryIfc.SetPredefinedType(result, predefined);
			return result;
		}
	}

	[StepAttributes("ElementType")]
	public abstract class IfcElementType : IfcTypeProduct
	{
		protected IfcElementType() { }
		protected IfcElementType(DatabaseIfc db, string name) : base(db, name) { }
		public string ElementType { get; set; }
	}
}
