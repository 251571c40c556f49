// Replacement of the IFC library: root, object, context and product classes with their relationship inverses.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcDefinitionSelect { }
	public interface IfcProductSelect { }
	public interface IfcSpatialReferenceSelect { }

	[StepAttributes("GlobalId", "OwnerHistory", "Name", "Description")]
	public abstract class IfcRoot : BaseClassIfc
	{
		private string mGlobalId = "";
		protected IfcRoot() { }
		protected IfcRoot(DatabaseIfc db) : base(db)
		{
			GlobalId = ParserIfc.EncodeGuid(System.Guid.NewGuid());
			if (db != null && db.Factory.Options.GenerateOwnerHistory) OwnerHistory = db.Factory.OwnerHistory;
		}
		public string GlobalId
		{
			get => mGlobalId;
			set
			{
				if (Database != null)
				{
					if (mGlobalId != null && Database.mGlobalIds.TryGetValue(mGlobalId, out IfcRoot r) && r == this) Database.mGlobalIds.Remove(mGlobalId);
					if (!string.IsNullOrEmpty(value)) Database.mGlobalIds[value] = this;
				}
				mGlobalId = value;
			}
		}
		public System.Guid Guid { get => ParserIfc.DecodeGlobalID(GlobalId); set => GlobalId = ParserIfc.EncodeGuid(value); }
		public IfcOwnerHistory OwnerHistory { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
	}

	[StepAttributes]
	public abstract class IfcObjectDefinition : IfcRoot, IfcDefinitionSelect
	{
		protected IfcObjectDefinition() { }
		protected IfcObjectDefinition(DatabaseIfc db) : base(db) { }
		public SET<IfcRelAggregates> IsDecomposedBy { get; } = new SET<IfcRelAggregates>();
		public IfcRelAggregates Decomposes { get; internal set; }
		public SET<IfcRelNests> IsNestedBy { get; } = new SET<IfcRelNests>();
		public IfcRelNests Nests { get; internal set; }
		public SET<IfcRelAssigns> HasAssignments { get; } = new SET<IfcRelAssigns>();
		public SET<IfcRelAssociates> HasAssociations { get; } = new SET<IfcRelAssociates>();
		public SET<IfcRelDeclares> HasContext { get; } = new SET<IfcRelDeclares>();
		public SET<IfcRelDefinesByProperties> IsDefinedBy { get; } = new SET<IfcRelDefinesByProperties>();

		internal void Detach()
		{
			Decomposes?.RelatedObjects.Remove(this);
			if (this is IfcProduct p) p.ContainedInStructure?.RelatedElements.Remove(p);
		}
		public void AddAggregated(IfcObjectDefinition o)
		{
			if (o == null || o == this || (o.Decomposes != null && o.Decomposes.RelatingObject == this && !(o is IfcProduct pp && pp.ContainedInStructure != null))) return;
			o.Detach();
			IfcRelAggregates rel = IsDecomposedBy.FirstOrDefault();
			if (rel == null) new IfcRelAggregates(this, new[] { o });
			else rel.RelatedObjects.Add(o);
		}
		public void AddNested(IfcObjectDefinition o)
		{
			if (o == null || o == this) return;
			IfcRelNests rel = IsNestedBy.FirstOrDefault();
			if (rel == null) new IfcRelNests(this, o);
			else { o.Nests?.RelatedObjects.Remove(o); rel.RelatedObjects.Add(o); }
		}
		public virtual string GetPredefinedType()
		{
			var pi = GetType().GetProperty("PredefinedType");
			object v = pi?.GetValue(this);
			if (v == null) return null;
			string s = v.ToString();
			if (s == "USERDEFINED")
			{
				string ot = (this as IfcObject)?.ObjectType ?? (this as IfcElementType)?.ElementType;
				if (!string.IsNullOrEmpty(ot)) return ot;
			}
			return s;
		}
		// Entities of type T found in this entity's decomposition (nesting, aggregation) or its references.
		public List<T> Extract<T>() where T : BaseClassIfc
		{
			var result = new List<T>();
			var seen = new HashSet<BaseClassIfc>();
			var queue = new Queue<BaseClassIfc>();
			queue.Enqueue(this);
			seen.Add(this);
			while (queue.Count > 0)
			{
				BaseClassIfc e = queue.Dequeue();
				if (e is T t) result.Add(t);
				IEnumerable<BaseClassIfc> next = e is IfcObjectDefinition od ? od.IsNestedBy.SelectMany(r => r.RelatedObjects).Concat(od.IsDecomposedBy.SelectMany(r => r.RelatedObjects)).Cast<BaseClassIfc>() : StepSerializer.References(e);
				foreach (BaseClassIfc n in next) if (n != null && seen.Add(n)) queue.Enqueue(n);
			}
			return result;
		}
	}

	[StepAttributes("ObjectType")]
	public abstract class IfcObject : IfcObjectDefinition
	{
		protected IfcObject() { }
		protected IfcObject(DatabaseIfc db) : base(db) { }
		public string ObjectType { get; set; }
		public SET<IfcRelDefinesByType> IsTypedBy { get; } = new SET<IfcRelDefinesByType>();
		public IfcTypeObject RelatingType() => IsTypedBy.FirstOrDefault()?.RelatingType;
		public void setRelatingType(IfcTypeObject type)
		{
			foreach (var r in IsTypedBy.ToList()) r.RelatedObjects.Remove(this);
			if (type == null) return;
			if (type.Types != null) type.Types.RelatedObjects.Add(this);
			else new IfcRelDefinesByType(this, type);
		}
		public string GetPredefinedType(bool checkRelatingType)
		{
			string s = GetPredefinedType();
			if (checkRelatingType && (s == null || s == "NOTDEFINED" || s == "USERDEFINED" && string.IsNullOrEmpty(ObjectType)))
			{
				string t = RelatingType()?.GetPredefinedType();
				if (t != null && t != "NOTDEFINED") return t;
			}
			return s;
		}
		public IfcPropertySetDefinition FindPropertySet(string name)
		{
			var pset = IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).FirstOrDefault(p => p.Name == name);
			return pset ?? RelatingType()?.HasPropertySets.FirstOrDefault(p => p.Name == name);
		}
		public IfcProperty FindProperty(string name, bool includeRelatedType)
		{
			foreach (IfcPropertySet ps in IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).OfType<IfcPropertySet>())
			{
				IfcProperty p = ps.FindProperty(name);
				if (p != null) return p;
			}
			if (includeRelatedType && RelatingType() is IfcTypeObject t)
				foreach (IfcPropertySet ps in t.HasPropertySets.OfType<IfcPropertySet>())
				{
					IfcProperty p = ps.FindProperty(name);
					if (p != null) return p;
				}
			return null;
		}
	}

	[StepAttributes("ObjectType", "LongName", "Phase", "RepresentationContexts", "UnitsInContext")]
	public abstract class IfcContext : IfcObjectDefinition
	{
		protected IfcContext() { }
		protected IfcContext(DatabaseIfc db) : base(db) { }
		public string ObjectType { get; set; }
		public string LongName { get; set; }
		public string Phase { get; set; }
		public SET<IfcRepresentationContext> RepresentationContexts { get; } = new SET<IfcRepresentationContext>();
		public IfcUnitAssignment UnitsInContext { get; set; }
		public SET<IfcRelDeclares> Declares { get; } = new SET<IfcRelDeclares>();
		public IfcRelDeclares AddDeclared(IfcDefinitionSelect definition)
		{
			IfcRelDeclares rel = Declares.FirstOrDefault();
			if (rel == null) rel = new IfcRelDeclares(this, definition);
			else rel.RelatedDefinitions.Add(definition);
			return rel;
		}
	}

	[StepAttributes]
	public class IfcProject : IfcContext
	{
		protected IfcProject() { }
		public IfcProject(DatabaseIfc db, string name) : base(db)
		{
			Name = name;
			db.Project = this;
			db.Factory.AttachContexts(this);
		}
		public IfcSpatialStructureElement RootElement()
		{
			var parts = IsDecomposedBy.SelectMany(r => r.RelatedObjects).OfType<IfcSpatialStructureElement>().ToList();
			return parts.OfType<IfcSite>().FirstOrDefault() ?? parts.FirstOrDefault();
		}
	}

	[StepAttributes("ObjectPlacement", "Representation")]
	public abstract class IfcProduct : IfcObject, IfcProductSelect, IfcSpatialReferenceSelect
	{
		private IfcProductDefinitionShape mRepresentation;
		protected IfcProduct() { }
		protected IfcProduct(DatabaseIfc db) : base(db) { }
		protected IfcProduct(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host.Database)
		{
			if (host is IfcProduct hp) hp.AddElement(this);
			else host.AddAggregated(this);
			if (placement != null) ObjectPlacement = placement;
			if (representation != null) Representation = representation;
		}
		public IfcObjectPlacement ObjectPlacement { get; set; }
		public IfcProductDefinitionShape Representation
		{
			get => mRepresentation;
			set
			{
				if (mRepresentation == value) return;
				IfcProductDefinitionShape old = mRepresentation;
				mRepresentation = value;
				old?.ShapeOfProduct.Remove(this);
				if (value != null)
				{
					value.ShapeOfProduct.Add(this);
					if (ObjectPlacement == null && Database != null && !Database.mReading)
					{
						IfcObjectPlacement hostPlacement = HostProduct()?.ObjectPlacement;
						ObjectPlacement = hostPlacement == null ? new IfcLocalPlacement(Database.Factory.XYPlanePlacement) : new IfcLocalPlacement(hostPlacement, Database.Factory.XYPlanePlacement);
					}
				}
			}
		}
		internal IfcProduct HostProduct() => ContainedInStructure?.RelatingStructure ?? Decomposes?.RelatingObject as IfcProduct ?? Nests?.RelatingObject as IfcProduct;
		public IfcRelContainedInSpatialStructure ContainedInStructure { get; internal set; }
		public SET<IfcRelPositions> PositionedRelativeTo { get; } = new SET<IfcRelPositions>();
		public SET<IfcRelAssignsToProduct> ReferencedBy { get; } = new SET<IfcRelAssignsToProduct>();
		public SET<IfcRelReferencedInSpatialStructure> ReferencedInStructures { get; } = new SET<IfcRelReferencedInSpatialStructure>();

		public virtual void AddElement(IfcProduct product)
		{
			if (product == null || product == this) return;
			if (this is IfcSpatialElement se && !(product is IfcSpatialElement))
			{
				if (product.ContainedInStructure?.RelatingStructure == se && product.Decomposes == null) return;
				product.Detach();
				IfcRelContainedInSpatialStructure rel = se.ContainsElements.FirstOrDefault();
				if (rel == null) new IfcRelContainedInSpatialStructure(se, product);
				else rel.RelatedElements.Add(product);
			}
			else AddAggregated(product);
		}
	}

	[StepAttributes("Tag")]
	public abstract class IfcElement : IfcProduct
	{
		protected IfcElement() { }
		protected IfcElement(DatabaseIfc db) : base(db) { }
		protected IfcElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public string Tag { get; set; }
	}

	[StepAttributes("LongName")]
	public abstract class IfcSpatialElement : IfcProduct
	{
		protected IfcSpatialElement() { }
		protected IfcSpatialElement(DatabaseIfc db) : base(db) { }
		protected IfcSpatialElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public string LongName { get; set; }
		public SET<IfcRelContainedInSpatialStructure> ContainsElements { get; } = new SET<IfcRelContainedInSpatialStructure>();
		public SET<IfcRelReferencedInSpatialStructure> ReferencesElements { get; } = new SET<IfcRelReferencedInSpatialStructure>();
		public void ReferenceElement(IfcSpatialReferenceSelect element)
		{
			IfcRelReferencedInSpatialStructure rel = ReferencesElements.FirstOrDefault();
			if (rel == null) new IfcRelReferencedInSpatialStructure(element, this);
			else rel.RelatedElements.Add(element);
		}
	}

	[StepAttributes("CompositionType")]
	public abstract class IfcSpatialStructureElement : IfcSpatialElement
	{
		protected IfcSpatialStructureElement() { }
		protected IfcSpatialStructureElement(DatabaseIfc db) : base(db) { }
		protected IfcSpatialStructureElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcElementCompositionEnum? CompositionType { get; set; }
	}

	[StepAttributes("RefLatitude", "RefLongitude", "RefElevation", "LandTitleNumber", "SiteAddress")]
	public class IfcSite : IfcSpatialStructureElement
	{
		protected IfcSite() { }
		public IfcSite(DatabaseIfc db, string name) : base(db) { Name = name; CompositionType = IfcElementCompositionEnum.ELEMENT; }
		public IfcSite(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { CompositionType = IfcElementCompositionEnum.ELEMENT; }
		/// <summary>
		/// Latitude and longitude are private lists of integers in this stub, so other code can
		/// neither read nor set them; the library's IfcSite exposes both publicly.
		/// </summary>
		private List<int> RefLatitude { get; set; }
		private List<int> RefLongitude { get; set; }
		public double RefElevation { get; set; } = double.NaN;
		public string LandTitleNumber { get; set; }
		public IfcPostalAddress SiteAddress { get; set; }
	}

	[StepAttributes("ElevationOfRefHeight", "ElevationOfTerrain", "BuildingAddress")]
	public class IfcBuilding : IfcFacility
	{
		protected IfcBuilding() { }
		public IfcBuilding(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public double ElevationOfRefHeight { get; set; } = double.NaN;
		public double ElevationOfTerrain { get; set; } = double.NaN;
		public IfcPostalAddress BuildingAddress { get; set; }
	}

	[StepAttributes("Elevation")]
	public class IfcBuildingStorey : IfcSpatialStructureElement
	{
		protected IfcBuildingStorey() { }
		public IfcBuildingStorey(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public double Elevation { get; set; } = double.NaN;
	}

	[StepAttributes]
	public class IfcFacility : IfcSpatialStructureElement
	{
		protected IfcFacility() { }
		protected IfcFacility(DatabaseIfc db) : base(db) { }
		public IfcFacility(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}

	[StepAttributes("PredefinedType")]
	public class IfcBridge : IfcFacility
	{
		protected IfcBridge() { }
		public IfcBridge(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcBridgeTypeEnum PredefinedType { get; set; } = IfcBridgeTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRoad : IfcFacility
	{
		protected IfcRoad() { }
		public IfcRoad(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcRoadTypeEnum PredefinedType { get; set; } = IfcRoadTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRailway : IfcFacility
	{
		protected IfcRailway() { }
		public IfcRailway(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcRailwayTypeEnum PredefinedType { get; set; } = IfcRailwayTypeEnum.NOTDEFINED;
	}

	[StepAttributes("UsageType")]
	public abstract class IfcFacilityPart : IfcSpatialStructureElement
	{
		protected IfcFacilityPart() { }
		protected IfcFacilityPart(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcFacilityUsageEnum UsageType { get; set; } = IfcFacilityUsageEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcFacilityPartCommon : IfcFacilityPart
	{
		protected IfcFacilityPartCommon() { }
		public IfcFacilityPartCommon(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcFacilityPartCommonTypeEnum PredefinedType { get; set; } = IfcFacilityPartCommonTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRoadPart : IfcFacilityPart
	{
		protected IfcRoadPart() { }
		public IfcRoadPart(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcRoadPartTypeEnum PredefinedType { get; set; } = IfcRoadPartTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRailwayPart : IfcFacilityPart
	{
		protected IfcRailwayPart() { }
		public IfcRailwayPart(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcRailwayPartTypeEnum PredefinedType { get; set; } = IfcRailwayPartTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcBridgePart : IfcFacilityPart
	{
		protected IfcBridgePart() { }
		public IfcBridgePart(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcBridgePartTypeEnum PredefinedType { get; set; } = IfcBridgePartTypeEnum.NOTDEFINED;
	}

	[StepAttributes("PredefinedType", "ElevationWithFlooring")]
	public class IfcSpace : IfcSpatialStructureElement
	{
		protected IfcSpace() { }
		public IfcSpace(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcSpaceTypeEnum PredefinedType { get; set; } = IfcSpaceTypeEnum.NOTDEFINED;
		public double ElevationWithFlooring { get; set; } = double.NaN;
	}

	[StepAttributes]
	public abstract class IfcExternalSpatialStructureElement : IfcSpatialElement
	{
		protected IfcExternalSpatialStructureElement() { }
		protected IfcExternalSpatialStructureElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcExternalSpatialElement : IfcExternalSpatialStructureElement
	{
		protected IfcExternalSpatialElement() { }
		public IfcExternalSpatialElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcExternalSpatialElementTypeEnum PredefinedType { get; set; } = IfcExternalSpatialElementTypeEnum.NOTDEFINED;
	}

	[StepAttributes("PredefinedType")]
	public class IfcAnnotation : IfcProduct
	{
		protected IfcAnnotation() { }
		public IfcAnnotation(DatabaseIfc db) : base(db) { }
		public IfcAnnotation(IfcProduct host) : base(host.Database) { host.AddElement(this); }
		public IfcAnnotation(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcAnnotationTypeEnum PredefinedType { get; set; } = IfcAnnotationTypeEnum.NOTDEFINED;
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => attribute != "PredefinedType" || release >= ReleaseVersion.IFC4X3_RC1;
	}

	[StepAttributes("PlacementRelTo")]
	public abstract class IfcObjectPlacement : BaseClassIfc
	{
		protected IfcObjectPlacement() { }
		protected IfcObjectPlacement(DatabaseIfc db) : base(db) { }
		public IfcObjectPlacement PlacementRelTo { get; set; }
	}
}
