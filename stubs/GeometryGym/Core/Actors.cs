// Replacement of the IFC library: actors, addresses, owner history, classification and material.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public interface IfcClassificationReferenceSelect { }
	public interface IfcClassificationSelect { }
	public interface IfcMaterialSelect { }

	[StepAttributes("Identification", "FamilyName", "GivenName", "MiddleNames", "PrefixTitles", "SuffixTitles", "Roles", "Addresses")]
	public class IfcPerson : BaseClassIfc
	{
		protected IfcPerson() { }
		public IfcPerson(DatabaseIfc db) : base(db) { }
		public string Identification { get; set; }
		public string FamilyName { get; set; }
		public string GivenName { get; set; }
		private List<string> MiddleNames { get; } = new List<string>();
		private List<string> PrefixTitles { get; } = new List<string>();
		private List<string> SuffixTitles { get; } = new List<string>();
		private List<BaseClassIfc> Roles { get; } = new List<BaseClassIfc>();
		public LIST<IfcAddress> Addresses { get; } = new LIST<IfcAddress>();
	}

	[StepAttributes("Identification", "Name", "Description", "Roles", "Addresses")]
	public class IfcOrganization : BaseClassIfc
	{
		protected IfcOrganization() { }
		public IfcOrganization(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Identification { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		private List<BaseClassIfc> Roles { get; } = new List<BaseClassIfc>();
		public LIST<IfcAddress> Addresses { get; } = new LIST<IfcAddress>();
	}

	[StepAttributes("ThePerson", "TheOrganization", "Roles")]
	public class IfcPersonAndOrganization : BaseClassIfc
	{
		protected IfcPersonAndOrganization() { }
		public IfcPersonAndOrganization(IfcPerson person, IfcOrganization organization) : base(person.Database) { ThePerson = person; TheOrganization = organization; }
		public IfcPerson ThePerson { get; set; }
		public IfcOrganization TheOrganization { get; set; }
		private List<BaseClassIfc> Roles { get; } = new List<BaseClassIfc>();
	}

	[StepAttributes("ApplicationDeveloper", "Version", "ApplicationFullName", "ApplicationIdentifier")]
	public class IfcApplication : BaseClassIfc
	{
		protected IfcApplication() { }
		public static IfcApplication Construct(IfcOrganization developer, string version, string fullName, string identifier)
		{
			return new IfcApplication { ApplicationDeveloper = developer, Version = version, ApplicationFullName = fullName, ApplicationIdentifier = identifier }.Registered(developer.Database);
		}
		private IfcApplication Registered(DatabaseIfc db) { db?.Register(this); return this; }
		public IfcOrganization ApplicationDeveloper { get; set; }
		public string Version { get; set; }
		public string ApplicationFullName { get; set; }
		public string ApplicationIdentifier { get; set; }
	}

	[StepAttributes("OwningUser", "OwningApplication", "State", "ChangeAction", "LastModifiedDate", "LastModifyingUser", "LastModifyingApplication", "CreationDate")]
	public class IfcOwnerHistory : BaseClassIfc
	{
		protected IfcOwnerHistory() { }
		internal IfcOwnerHistory(IfcPersonAndOrganization user, IfcApplication application) : base(user.Database)
		{
			OwningUser = user;
			OwningApplication = application;
			CreationDate = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
		}
		public IfcPersonAndOrganization OwningUser { get; set; }
		public IfcApplication OwningApplication { get; set; }
		private object State { get; set; }
		public IfcChangeActionEnum ChangeAction { get; set; } = IfcChangeActionEnum.NOTDEFINED;
		public int? LastModifiedDate { get; set; }
		public IfcPersonAndOrganization LastModifyingUser { get; set; }
		public IfcApplication LastModifyingApplication { get; set; }
		public int CreationDate { get; set; }
	}

	[StepAttributes("Purpose", "Description", "UserDefinedPurpose")]
	public abstract class IfcAddress : BaseClassIfc
	{
		protected IfcAddress() { }
		protected IfcAddress(DatabaseIfc db) : base(db) { }
		public IfcAddressTypeEnum Purpose { get; set; } = IfcAddressTypeEnum.NULL;
		public string Description { get; set; }
		public string UserDefinedPurpose { get; set; }
	}

	[StepAttributes("InternalLocation", "AddressLines", "PostalBox", "Town", "Region", "PostalCode", "Country")]
	public class IfcPostalAddress : IfcAddress
	{
		protected IfcPostalAddress() { }
		public IfcPostalAddress(DatabaseIfc db) : base(db) { }
		public string InternalLocation { get; set; }
		public List<string> AddressLines { get; } = new List<string>();
		public string PostalBox { get; set; }
		public string Town { get; set; }
		public string Region { get; set; }
		public string PostalCode { get; set; }
		public string Country { get; set; }
	}

	[StepAttributes("TelephoneNumbers", "FacsimileNumbers", "PagerNumber", "ElectronicMailAddresses", "WWWHomePageURL", "MessagingIDs")]
	public class IfcTelecomAddress : IfcAddress
	{
		protected IfcTelecomAddress() { }
		public IfcTelecomAddress(DatabaseIfc db) : base(db) { }
		public LIST<string> TelephoneNumbers { get; } = new LIST<string>();
		private LIST<string> FacsimileNumbers { get; } = new LIST<string>();
		public string PagerNumber { get; set; }
		public LIST<string> ElectronicMailAddresses { get; } = new LIST<string>();
		public string WWWHomePageURL { get; set; }
		private LIST<string> MessagingIDs { get; } = new LIST<string>();
	}

	[StepAttributes]
	public abstract class IfcExternalInformation : BaseClassIfc
	{
		protected IfcExternalInformation() { }
		protected IfcExternalInformation(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Source", "Edition", "EditionDate", "Name", "Description", "Specification", "ReferenceTokens")]
	public class IfcClassification : IfcExternalInformation, IfcClassificationReferenceSelect, IfcClassificationSelect
	{
		protected IfcClassification() { }
		public IfcClassification(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Source { get; set; }
		public string Edition { get; set; }
		public string EditionDate { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Specification { get; set; }
		public List<string> ReferenceTokens { get; } = new List<string>();
		public SET<IfcClassificationReference> HasReferences { get; } = new SET<IfcClassificationReference>();
		public SET<IfcRelAssociatesClassification> ClassificationForObjects { get; } = new SET<IfcRelAssociatesClassification>();
	}

	[StepAttributes("Location", "Identification", "Name")]
	public abstract class IfcExternalReference : BaseClassIfc
	{
		protected IfcExternalReference() { }
		protected IfcExternalReference(DatabaseIfc db) : base(db) { }
		public string Location { get; set; }
		public string Identification { get; set; }
		public string Name { get; set; }
	}

	[StepAttributes("ReferencedSource", "Description", "Sort")]
	public class IfcClassificationReference : IfcExternalReference, IfcClassificationReferenceSelect, IfcClassificationSelect
	{
		private IfcClassificationReferenceSelect mSource;
		protected IfcClassificationReference() { }
		public IfcClassificationReference(IfcClassificationReferenceSelect referencedSource) : base(((BaseClassIfc)referencedSource).Database) { ReferencedSource = referencedSource; }
		public IfcClassificationReferenceSelect ReferencedSource
		{
			get => mSource;
			set
			{
				if (mSource is IfcClassification oc) oc.HasReferences.Remove(this); else if (mSource is IfcClassificationReference or) or.HasReferences.Remove(this);
				mSource = value;
				if (value is IfcClassification nc) nc.HasReferences.Add(this); else if (value is IfcClassificationReference nr) nr.HasReferences.Add(this);
			}
		}
		public string Description { get; set; }
		public string Sort { get; set; }
		public SET<IfcClassificationReference> HasReferences { get; } = new SET<IfcClassificationReference>();
		public SET<IfcRelAssociatesClassification> ClassificationRefForObjects { get; } = new SET<IfcRelAssociatesClassification>();
		// Searches the references below this one; with prefixHierarchy the identifications of the levels are joined with '.'.
		public IfcClassificationReference FindItem(string identification, bool prefixHierarchy) => FindItem(identification, prefixHierarchy, "");
		private IfcClassificationReference FindItem(string identification, bool prefixHierarchy, string prefix)
		{
			foreach (IfcClassificationReference r in HasReferences)
			{
				string id = prefixHierarchy && prefix.Length > 0 ? prefix + "." + r.Identification : r.Identification;
				if (string.Equals(id, identification)) return r;
				IfcClassificationReference found = r.FindItem(identification, prefixHierarchy, prefixHierarchy ? id ?? "" : "");
				if (found != null) return found;
			}
			return null;
		}
		public void Associate(IfcDefinitionSelect related)
		{
			var rel = ClassificationRefForObjects.FirstOrDefault();
			if (rel == null) new IfcRelAssociatesClassification(this, related); else rel.RelatedObjects.Add(related);
		}
	}

	[StepAttributes]
	public abstract class IfcMaterialDefinition : BaseClassIfc, IfcMaterialSelect
	{
		protected IfcMaterialDefinition() { }
		protected IfcMaterialDefinition(DatabaseIfc db) : base(db) { }
		public SET<IfcRelAssociatesMaterial> AssociatedTo { get; } = new SET<IfcRelAssociatesMaterial>();
		public void Associate(IfcDefinitionSelect related)
		{
			var rel = AssociatedTo.FirstOrDefault();
			if (rel == null) new IfcRelAssociatesMaterial(this, related); else rel.RelatedObjects.Add(related);
		}
	}

	[StepAttributes("Name", "Description", "Category")]
	public class IfcMaterial : IfcMaterialDefinition
	{
		protected IfcMaterial() { }
		public IfcMaterial(DatabaseIfc db, string name) : base(db) { Name = name; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Category { get; set; }
	}
}
