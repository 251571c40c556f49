/*
 * Holds a site address as plain strings and string lists and writes it into an IFC model in one of
 * two shapes. SetPostalAddress builds a postal address entity in the site's database and attaches
 * it to the site. SetPropertySet copies the same fields, plus telephone, email and web values,
 * into an address property set. Empty strings and empty lists count as absent and are left unset
 * on the target. The purpose text is matched to the address type enumeration, falling back to a
 * user-defined purpose that carries the raw text.
 */
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC
{
    public class Address 
    {
        /// <summary>
        /// Free text: a name that matches an address type value is used as that value, and anything
        /// else becomes a user-defined purpose.
        /// </summary>
        public string Purpose = "";
        public string Description = "";
        public string InternalLocation = "";
        public List<string> AddressLines = new List<string>();
        public string PostalBox = "";
        public string Town = "";
        public string Region = "";
        public string PostalCode = "";
        public string Country = "";

        public List<string> TelephoneNumbers = new List<string>();
        public List<string> ElectronicMailAddresses = new List<string>();
        public string WWWHomePageURL = "";



        /// <summary>
        /// Creates the entity in site.Database so it belongs to the same model as the site, then
        /// assigns it as the site address.
        /// </summary>
        public void SetPostalAddress (IfcSite site)
        {
            //https://standards.buildingsmart.org/IFC/RELEASE/IFC4/ADD2_TC1/HTML/core/ifcactorresource/entities/ifcpostaladdress.htm
            //https://standards.buildingsmart.org/IFC/RELEASE/IFC2x3/TC1/HTML/ifcactorresource/lexical/ifcpostaladdress.htm
            site.SiteAddress = PostalAddress(site.Database);
        }
        private IfcPostalAddress PostalAddress(DatabaseIfc db)
        {
            IfcPostalAddress obj = new IfcPostalAddress(db);
            // Set by any location field; Purpose and Description do not count.
            bool hasLocation = false;
            if (!string.IsNullOrEmpty(Purpose))
            {
                // Enum.TryParse here is case-sensitive, so "OFFICE" becomes
                // IfcAddressTypeEnum.OFFICE, while "Office" or "Depot" becomes USERDEFINED with
                // UserDefinedPurpose holding the text.
                if (Enum.TryParse(Purpose, out IfcAddressTypeEnum t))
                    obj.Purpose = t;
                else
                {
                    obj.Purpose = IfcAddressTypeEnum.USERDEFINED;
                    obj.UserDefinedPurpose = Purpose;
                }
            }
            if (!string.IsNullOrEmpty(Description))
                obj.Description = Description;
            if (!string.IsNullOrEmpty(InternalLocation))
            {
                obj.InternalLocation = InternalLocation;
                hasLocation = true;
            }
            if (AddressLines.Count > 0)
            {
                obj.AddressLines.AddRange(AddressLines);
                hasLocation = true;
            }
            if (!string.IsNullOrEmpty(PostalBox))
            {
                obj.PostalBox = PostalBox;
                hasLocation = true;
            }
            if (!string.IsNullOrEmpty(Town))
            {
                obj.Town = Town;
                hasLocation = true;

            }
            if (!string.IsNullOrEmpty(Region))
            {
                obj.Region = Region;
                hasLocation = true;
            }
            if (!string.IsNullOrEmpty(PostalCode))
            {
                obj.PostalCode = PostalCode;
                hasLocation = true;
            }
            if (!string.IsNullOrEmpty(Country))
            {
                obj.Country = Country;
                hasLocation = true;
            }
            // With no location field given, Country is filled with "Unknown" so the address still
            // asserts at least one location attribute, as the IFC postal address requires.
            if (!hasLocation)
                obj.Country = "Unknown";

            return obj;
        }

        /// <summary>
        /// Builds a telecom address from the phone, email and web values, copying each list whole
        /// and skipping empty ones.
        /// </summary>
        private IfcTelecomAddress TelecomAddress (DatabaseIfc db)
        {
            //https://standards.buildingsmart.org/IFC/RELEASE/IFC4/ADD2_TC1/HTML/core/ifcactorresource/entities/ifctelecomaddress.htm
            //https://standards.buildingsmart.org/IFC/RELEASE/IFC2x3/TC1/HTML/ifcactorresource/lexical/ifctelecomaddress.htm
            IfcTelecomAddress obj = new IfcTelecomAddress(db);
            if (TelephoneNumbers.Count > 0)
                obj.TelephoneNumbers.AddRange(TelephoneNumbers);
            if (ElectronicMailAddresses.Count > 0)
                obj.ElectronicMailAddresses.AddRange(ElectronicMailAddresses);
            if (!string.IsNullOrEmpty(WWWHomePageURL))
                obj.WWWHomePageURL = WWWHomePageURL;
            return obj;
        }

        internal void SetPropertySet(Pset_Address pset)
        {
            if (!string.IsNullOrEmpty(Purpose))
            {
                if (Enum.TryParse(Purpose, out IfcAddressTypeEnum t))
                {
                    // A purpose of "NULL" parses but is not written, so the property set purpose
                    // stays unset.
                    if (t != IfcAddressTypeEnum.NULL)
                        pset.Purpose = t;
                }
                else
                {
                    pset.Purpose = IfcAddressTypeEnum.USERDEFINED;
                    pset.UserDefinedPurpose = Purpose;
                }
            }

            if (!string.IsNullOrEmpty(Description))
                pset.Description = Description;
            if (!string.IsNullOrEmpty(InternalLocation))
                pset.InternalLocation = InternalLocation;
            
            // List fields become list properties of labels, one label per entry in order; for
            // example, two address lines give a two-item AddressLines list.
            if (AddressLines.Count > 0)
                pset.AddressLines = new IfcPropertyListValue<IfcLabel>(pset.Database, "AddressLines", AddressLines.Select(x => new IfcLabel(x)));

            if (!string.IsNullOrEmpty(PostalBox))
                pset.PostalBox = PostalBox;
            if (!string.IsNullOrEmpty(Town))
                pset.Town = Town;
            if (!string.IsNullOrEmpty(Region))
                pset.Region = Region;
            if (!string.IsNullOrEmpty(PostalCode))
                pset.PostalCode = PostalCode;
            // Unlike the postal address, no "Unknown" country is supplied here, so an address with
            // no location fields yields a property set with none.
            if (!string.IsNullOrEmpty(Country))
                pset.Country = Country;

            if (TelephoneNumbers.Count > 0)
                pset.TelephoneNumbers = new IfcPropertyListValue<IfcLabel>(pset.Database, "TelephoneNumbers", TelephoneNumbers.Select(x => new IfcLabel(x)));
            if (TelephoneNumbers.Count > 0)
                pset.TelephoneNumbers = new IfcPropertyListValue<IfcLabel>(pset.Database, "TelephoneNumbers", TelephoneNumbers.Select(x => new IfcLabel(x)));
            if (ElectronicMailAddresses.Count > 0)
                pset.ElectronicMailAddresses = new IfcPropertyListValue<IfcLabel>(pset.Database, "ElectronicMailAddresses", ElectronicMailAddresses.Select(x => new IfcLabel(x)));
            if (!string.IsNullOrEmpty(WWWHomePageURL))
                pset.WWWHomePageURL = WWWHomePageURL;
        }
    }
}
