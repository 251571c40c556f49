/*
 * Copies author details into an IFC database. Person fields go to the factory's person,
 * organization fields to the factory's organization, and the authorization text to the database
 * itself, each only when non-empty, so the existing values stay otherwise.
 */
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;
using System.Security.Principal;

namespace Civil3D_IFC
{
    public class AuthorAttributes
    {
        public string Identification = "";
        public string FamilyName = "";
        public string GivenName = "";

        public string OrganizationIdentification = "";
        public string OrganizationName = "";
        public string OrganizationEmail = "";

        public string Authorization = "";

        public void SetDatabase( DatabaseIfc db)
        {
            if (!string.IsNullOrEmpty(Identification))
                db.Factory.Person.Identification = Identification;
            if (!string.IsNullOrEmpty(FamilyName))
                db.Factory.Person.FamilyName = FamilyName;
            if (!string.IsNullOrEmpty(GivenName))
                db.Factory.Person.GivenName = GivenName;

            if (!string.IsNullOrEmpty(OrganizationIdentification))
                db.Factory.Organization.Identification = OrganizationIdentification;
            if (!string.IsNullOrEmpty(OrganizationName))
                db.Factory.Organization.Name = OrganizationName;
            if (!string.IsNullOrEmpty(OrganizationEmail))
            {
                // A new telecom address is appended on every call, so applying the same settings
                // twice gives the organization two email addresses.
                var address = new IfcTelecomAddress(db);
                address.ElectronicMailAddresses.Add(OrganizationEmail);
                db.Factory.Organization.Addresses.Add(address);
            }

                if(!string.IsNullOrEmpty(Authorization))
                db.Authorization = Authorization;
        }
    }
}
