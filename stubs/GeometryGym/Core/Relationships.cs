// Replacement of the IFC library: relationship classes; each keeps the inverse attributes of both ends up to date.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes]
	public abstract class IfcRelationship : IfcRoot
	{
		protected IfcRelationship() { }
		protected IfcRelationship(DatabaseIfc db) : base(db) { }
	}
	[StepAttributes]
	public abstract class IfcRelDecomposes : IfcRelationship
	{
		protected IfcRelDecomposes() { }
		protected IfcRelDecomposes(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("RelatingObject", "RelatedObjects")]
	public class IfcRelAggregates : IfcRelDecomposes
	{
		private IfcObjectDefinition mRelatingObject;
		protected IfcRelAggregates() { Init(); }
		public IfcRelAggregates(IfcObjectDefinition relatingObject, IEnumerable<IfcObjectDefinition> relatedObjects) : base(relatingObject.Database)
		{
			Init();
			RelatingObject = relatingObject;
			RelatedObjects.AddRange(relatedObjects);
		}
		private void Init()
		{
			RelatedObjects.OnAdd = o => { if (o.Decomposes != null && o.Decomposes != this) o.Decomposes.RelatedObjects.Remove(o); o.Decomposes = this; };
			RelatedObjects.OnRemove = o => { if (o.Decomposes == this) o.Decomposes = null; };
		}
		public IfcObjectDefinition RelatingObject
		{
			get => mRelatingObject;
			set { mRelatingObject?.IsDecomposedBy.Remove(this); mRelatingObject = value; value?.IsDecomposedBy.Add(this); }
		}
		public SET<IfcObjectDefinition> RelatedObjects { get; } = new SET<IfcObjectDefinition>();
	}

	[StepAttributes("RelatingObject", "RelatedObjects")]
	public class IfcRelNests : IfcRelDecomposes
	{
		private IfcObjectDefinition mRelatingObject;
		protected IfcRelNests() { Init(); }
		public IfcRelNests(IfcObjectDefinition relatingObject, IEnumerable<IfcObjectDefinition> relatedObjects) : base(relatingObject.Database)
		{
			Init();
			RelatingObject = relatingObject;
			RelatedObjects.AddRange(relatedObjects);
		}
		public IfcRelNests(IfcObjectDefinition relatingObject, IfcObjectDefinition relatedObject) : this(relatingObject, new[] { relatedObject }) { }
		private void Init()
		{
			RelatedObjects.OnAdd = o => { if (o.Nests != null && o.Nests != this) o.Nests.RelatedObjects.Remove(o); o.Nests = this; };
			RelatedObjects.OnRemove = o => { if (o.Nests == this && !RelatedObjects.Contains(o)) o.Nests = null; };
		}
		public IfcObjectDefinition RelatingObject
		{
			get => mRelatingObject;
			set { mRelatingObject?.IsNestedBy.Remove(this); mRelatingObject = value; value?.IsNestedBy.Add(this); }
		}
		public LIST<IfcObjectDefinition> RelatedObjects { get; } = new LIST<IfcObjectDefinition>();
	}

	[StepAttributes]
	public abstract class IfcRelConnects : IfcRelationship
	{
		protected IfcRelConnects() { }
		protected IfcRelConnects(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("RelatedElements", "RelatingStructure")]
	public class IfcRelContainedInSpatialStructure : IfcRelConnects
	{
		private IfcSpatialElement mRelatingStructure;
		protected IfcRelContainedInSpatialStructure() { Init(); }
		public IfcRelContainedInSpatialStructure(IfcSpatialElement structure, IfcProduct element) : base(structure.Database)
		{
			Init();
			RelatingStructure = structure;
			RelatedElements.Add(element);
		}
		private void Init()
		{
			RelatedElements.OnAdd = p => { if (p.ContainedInStructure != null && p.ContainedInStructure != this) p.ContainedInStructure.RelatedElements.Remove(p); p.ContainedInStructure = this; };
			RelatedElements.OnRemove = p => { if (p.ContainedInStructure == this) p.ContainedInStructure = null; };
		}
		public SET<IfcProduct> RelatedElements { get; } = new SET<IfcProduct>();
		public IfcSpatialElement RelatingStructure
		{
			get => mRelatingStructure;
			set { mRelatingStructure?.ContainsElements.Remove(this); mRelatingStructure = value; value?.ContainsElements.Add(this); }
		}
	}

	[StepAttributes("RelatedElements", "RelatingStructure")]
	public class IfcRelReferencedInSpatialStructure : IfcRelConnects
	{
		private IfcSpatialElement mRelatingStructure;
		protected IfcRelReferencedInSpatialStructure() { Init(); }
		public IfcRelReferencedInSpatialStructure(IfcSpatialReferenceSelect element, IfcSpatialElement structure) : base(structure.Database)
		{
			Init();
			RelatingStructure = structure;
			RelatedElements.Add(element);
		}
		private void Init()
		{
			RelatedElements.OnAdd = e => (e as IfcProduct)?.ReferencedInStructures.Add(this);
			RelatedElements.OnRemove = e => (e as IfcProduct)?.ReferencedInStructures.Remove(this);
		}
		public SET<IfcSpatialReferenceSelect> RelatedElements { get; } = new SET<IfcSpatialReferenceSelect>();
		public IfcSpatialElement RelatingStructure
		{
			get => mRelatingStructure;
			set { mRelatingStructure?.ReferencesElements.Remove(this); mRelatingStructure = value; value?.ReferencesElements.Add(this); }
		}
	}

	[StepAttributes("RelatingPositioningElement", "RelatedProducts")]
	public class IfcRelPositions : IfcRelConnects
	{
		private IfcPositioningElement mRelating;
		protected IfcRelPositions() { Init(); }
		public IfcRelPositions(IfcPositioningElement positioningElement, params IfcProduct[] products) : base(positioningElement.Database)
		{
			Init();
			RelatingPositioningElement = positioningElement;
			RelatedProducts.AddRange(products);
		}
		private void Init()
		{
			RelatedProducts.OnAdd = p => p.PositionedRelativeTo.Add(this);
			RelatedProducts.OnRemove = p => p.PositionedRelativeTo.Remove(this);
		}
		public IfcPositioningElement RelatingPositioningElement
		{
			get => mRelating;
			set { mRelating?.Positions.Remove(this); mRelating = value; value?.Positions.Add(this); }
		}
		public SET<IfcProduct> RelatedProducts { get; } = new SET<IfcProduct>();
	}

	[StepAttributes("RelatingPort", "RelatedPort", "RealizingElement")]
	public class IfcRelConnectsPorts : IfcRelConnects
	{
		protected IfcRelConnectsPorts() { }
		/// <summary>
		/// The port properties here are plain setters that register nothing on the ports, so a
		/// port's ConnectedTo and ConnectedFrom stay empty in this stub, whereas the library's
		/// setters fill them.
		/// </summary>
		public IfcRelConnectsPorts(IfcPort relatingPort, IfcPort relatedPort) : base(relatingPort.Database)
		{
			RelatingPort = relatingPort;
			RelatedPort = relatedPort;
		}
		public IfcPort RelatingPort { get; set; }
		public IfcPort RelatedPort { get; set; }
		public IfcElement RealizingElement { get; set; }
	}

	[StepAttributes("RelatingPort", "RelatedElement")]
	public class IfcRelConnectsPortToElement : IfcRelConnects
	{
		protected IfcRelConnectsPortToElement() { }
		public IfcRelConnectsPortToElement(IfcPort port, IfcElement element) : base(port.Database) { RelatingPort = port; RelatedElement = element; }
		public IfcPort RelatingPort { get; set; }
		public IfcElement RelatedElement { get; set; }
	}

	[StepAttributes("RelatingSystem", "RelatedBuildings")]
	public class IfcRelServicesBuildings : IfcRelConnects
	{
		protected IfcRelServicesBuildings() { }
		public IfcRelServicesBuildings(IfcSystem system, IfcSpatialElement spatial) : base(system.Database) { RelatingSystem = system; RelatedBuildings.Add(spatial); }
		public IfcSystem RelatingSystem { get; set; }
		public SET<IfcSpatialElement> RelatedBuildings { get; } = new SET<IfcSpatialElement>();
	}

	[StepAttributes]
	public abstract class IfcRelDefines : IfcRelationship
	{
		protected IfcRelDefines() { }
		protected IfcRelDefines(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("RelatedObjects", "RelatingPropertyDefinitionSelect")]
	public class IfcRelDefinesByProperties : IfcRelDefines
	{
		protected IfcRelDefinesByProperties() { Init(); }
		public IfcRelDefinesByProperties(IfcObjectDefinition related, IfcPropertySetDefinition pset) : base(pset.Database ?? related.Database)
		{
			Init();
			RelatingPropertyDefinition.Add(pset);
			RelatedObjects.Add(related);
		}
		private void Init()
		{
			RelatedObjects.OnAdd = o => o.IsDefinedBy.Add(this);
			RelatedObjects.OnRemove = o => o.IsDefinedBy.Remove(this);
			RelatingPropertyDefinition.OnAdd = p => p.DefinesOccurrence.Add(this);
			RelatingPropertyDefinition.OnRemove = p => p.DefinesOccurrence.Remove(this);
		}
		public SET<IfcObjectDefinition> RelatedObjects { get; } = new SET<IfcObjectDefinition>();
		public SET<IfcPropertySetDefinition> RelatingPropertyDefinition { get; } = new SET<IfcPropertySetDefinition>();
		private object RelatingPropertyDefinitionSelect
		{
			get => RelatingPropertyDefinition.Count == 1 ? (object)RelatingPropertyDefinition.First() : new StepTyped("IFCPROPERTYSETDEFINITIONSET", RelatingPropertyDefinition.ToList());
			set
			{
				if (value is IfcPropertySetDefinition p) RelatingPropertyDefinition.Add(p);
				else if (value is StepTyped t && t.Value is System.Collections.IEnumerable l) foreach (var o in l.OfType<IfcPropertySetDefinition>()) RelatingPropertyDefinition.Add(o);
				else if (value is System.Collections.IEnumerable e) foreach (var o in e.OfType<IfcPropertySetDefinition>()) RelatingPropertyDefinition.Add(o);
			}
		}
	}

	[StepAttributes("RelatedObjects", "RelatingType")]
	public class IfcRelDefinesByType : IfcRelDefines
	{
		private IfcTypeObject mRelatingType;
		protected IfcRelDefinesByType() { Init(); }
		public IfcRelDefinesByType(IfcObject related, IfcTypeObject type) : base(type.Database)
		{
			Init();
			RelatingType = type;
			RelatedObjects.Add(related);
		}
		private void Init()
		{
			RelatedObjects.OnAdd = o => o.IsTypedBy.Add(this);
			RelatedObjects.OnRemove = o => o.IsTypedBy.Remove(this);
		}
		public SET<IfcObject> RelatedObjects { get; } = new SET<IfcObject>();
		public IfcTypeObject RelatingType
		{
			get => mRelatingType;
			set { if (mRelatingType?.Types == this) mRelatingType.Types = null; mRelatingType = value; if (value != null) value.Types = this; }
		}
	}

	[StepAttributes("RelatedObjects", "RelatedObjectsType")]
	public abstract class IfcRelAssigns : IfcRelationship
	{
		protected IfcRelAssigns() { Init(); }
		protected IfcRelAssigns(DatabaseIfc db, IEnumerable<IfcObjectDefinition> related) : base(db)
		{
			Init();
			RelatedObjects.AddRange(related);
		}
		private void Init()
		{
			RelatedObjects.OnAdd = o => o.HasAssignments.Add(this);
			RelatedObjects.OnRemove = o => o.HasAssignments.Remove(this);
		}
		public SET<IfcObjectDefinition> RelatedObjects { get; } = new SET<IfcObjectDefinition>();
		private object RelatedObjectsType { get; set; }
	}

	[StepAttributes("RelatingGroup")]
	public class IfcRelAssignsToGroup : IfcRelAssigns
	{
		private IfcGroup mGroup;
		protected IfcRelAssignsToGroup() { }
		public IfcRelAssignsToGroup(IEnumerable<IfcObjectDefinition> related, IfcGroup group) : base(group.Database, related) { RelatingGroup = group; }
		public IfcGroup RelatingGroup
		{
			get => mGroup;
			set { mGroup?.IsGroupedBy.Remove(this); mGroup = value; value?.IsGroupedBy.Add(this); }
		}
	}

	[StepAttributes("RelatingProduct")]
	public class IfcRelAssignsToProduct : IfcRelAssigns
	{
		private IfcProductSelect mProduct;
		protected IfcRelAssignsToProduct() { }
		public IfcRelAssignsToProduct(IEnumerable<IfcObjectDefinition> related, IfcProductSelect product) : base(((BaseClassIfc)product).Database, related) { RelatingProduct = product; }
		public IfcRelAssignsToProduct(IfcObjectDefinition related, IfcProductSelect product) : this(new[] { related }, product) { }
		public IfcProductSelect RelatingProduct
		{
			get => mProduct;
			set { (mProduct as IfcProduct)?.ReferencedBy.Remove(this); mProduct = value; (value as IfcProduct)?.ReferencedBy.Add(this); }
		}
	}

	[StepAttributes("RelatedObjects")]
	public abstract class IfcRelAssociates : IfcRelationship
	{
		protected IfcRelAssociates() { Init(); }
		protected IfcRelAssociates(DatabaseIfc db) : base(db) { Init(); }
		private void Init()
		{
			RelatedObjects.OnAdd = o => { if (o is IfcObjectDefinition od) od.HasAssociations.Add(this); else if (o is IfcPropertyDefinition pd) pd.HasAssociations.Add(this); };
			RelatedObjects.OnRemove = o => { if (o is IfcObjectDefinition od) od.HasAssociations.Remove(this); else if (o is IfcPropertyDefinition pd) pd.HasAssociations.Remove(this); };
		}
		public SET<IfcDefinitionSelect> RelatedObjects { get; } = new SET<IfcDefinitionSelect>();
	}

	[StepAttributes("RelatingClassification")]
	public class IfcRelAssociatesClassification : IfcRelAssociates
	{
		private IfcClassificationSelect mClassification;
		protected IfcRelAssociatesClassification() { }
		public IfcRelAssociatesClassification(IfcClassificationSelect classification, IfcDefinitionSelect related) : base(((BaseClassIfc)classification).Database)
		{
			RelatingClassification = classification;
			RelatedObjects.Add(related);
		}
		public IfcClassificationSelect RelatingClassification
		{
			get => mClassification;
			set
			{
				if (mClassification is IfcClassificationReference o) o.ClassificationRefForObjects.Remove(this); else if (mClassification is IfcClassification oc) oc.ClassificationForObjects.Remove(this);
				mClassification = value;
				if (value is IfcClassificationReference n) n.ClassificationRefForObjects.Add(this); else if (value is IfcClassification nc) nc.ClassificationForObjects.Add(this);
			}
		}
	}

	[StepAttributes("RelatingMaterial")]
	public class IfcRelAssociatesMaterial : IfcRelAssociates
	{
		private IfcMaterialSelect mMaterial;
		protected IfcRelAssociatesMaterial() { }
		public IfcRelAssociatesMaterial(IfcMaterialSelect material, IfcDefinitionSelect related) : base(((BaseClassIfc)material).Database)
		{
			RelatingMaterial = material;
			RelatedObjects.Add(related);
		}
		public IfcMaterialSelect RelatingMaterial
		{
			get => mMaterial;
			set { (mMaterial as IfcMaterialDefinition)?.AssociatedTo.Remove(this); mMaterial = value; (value as IfcMaterialDefinition)?.AssociatedTo.Add(this); }
		}
	}

	[StepAttributes("RelatingContext", "RelatedDefinitions")]
	public class IfcRelDeclares : IfcRelationship
	{
		private IfcContext mContext;
		protected IfcRelDeclares() { Init(); }
		public IfcRelDeclares(IfcContext context, IfcDefinitionSelect definition) : base(context.Database)
		{
			Init();
			RelatingContext = context;
			RelatedDefinitions.Add(definition);
		}
		private void Init()
		{
			RelatedDefinitions.OnAdd = o => (o as IfcObjectDefinition)?.HasContext.Add(this);
			RelatedDefinitions.OnRemove = o => (o as IfcObjectDefinition)?.HasContext.Remove(this);
		}
		public IfcContext RelatingContext
		{
			get => mContext;
			set { mContext?.Declares.Remove(this); mContext = value; value?.Declares.Add(this); }
		}
		public SET<IfcDefinitionSelect> RelatedDefinitions { get; } = new SET<IfcDefinitionSelect>();
	}

	[StepAttributes]
	public class IfcGroup : IfcObject, IfcSpatialReferenceSelect
	{
		protected IfcGroup() { }
		public IfcGroup(DatabaseIfc db, string name) : base(db) { Name = name; }
		public IfcGroup(IEnumerable<IfcObjectDefinition> objects) : base(objects.First().Database) { new IfcRelAssignsToGroup(objects, this); }
		public IfcGroup(IfcSpatialElement spatial, string name) : base(spatial.Database)
		{
			Name = name;
			if (Database.Release >= ReleaseVersion.IFC4X3) spatial.ReferenceElement(this);
			else if (this is IfcSystem s) new IfcRelServicesBuildings(s, spatial);
		}
		public SET<IfcRelAssignsToGroup> IsGroupedBy { get; } = new SET<IfcRelAssignsToGroup>();
		public void AddRelated(IfcObjectDefinition o)
		{
			if (o == null) return;
			IfcRelAssignsToGroup rel = IsGroupedBy.FirstOrDefault();
			if (rel == null) new IfcRelAssignsToGroup(new[] { o }, this);
			else rel.RelatedObjects.Add(o);
		}
		public void AddRelated(IEnumerable<IfcObjectDefinition> objects) { foreach (var o in objects) AddRelated(o); }
	}

	[StepAttributes]
	public class IfcSystem : IfcGroup
	{
		protected IfcSystem() { }
		public IfcSystem(IfcSpatialElement spatial, string name) : base(spatial, name) { }
	}

	[StepAttributes("LongName", "PredefinedType")]
	public class IfcDistributionSystem : IfcSystem
	{
		protected IfcDistributionSystem() { }
		public IfcDistributionSystem(IfcSpatialElement spatial, string name, IfcDistributionSystemEnum predefinedType = IfcDistributionSystemEnum.NOTDEFINED) : base(spatial, name) { PredefinedType = predefinedType; }
		public string LongName { get; set; }
		public IfcDistributionSystemEnum PredefinedType { get; set; } = IfcDistributionSystemEnum.NOTDEFINED;
	}
}
