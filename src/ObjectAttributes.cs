/*
 * Attribute holders whose generic constraints follow the IFC hierarchy. A base for any object
 * definition holds GlobalId, Name and Description; a layer for objects adds ObjectType; one for
 * spatial elements adds LongName; and concrete holders cover the project and a facility. Each Set
 * calls its base first and writes only non-empty fields. The project and facility setters fall
 * back to drawing custom properties when GlobalId or Name is empty. The facility setter writes its
 * address as a postal address or as a property set, depending on the model's schema release.
 */
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;
using System;

namespace Civil3D_IFC
{
    public abstract class ObjectDefinitionAttribtues<T> where T : IfcObjectDefinition
    {
        //https://standards.buildingsmart.org/IFC/RELEASE/IFC4/ADD2_TC1/HTML/core/ifckernel/schema/Ifcobjectdefinition.htm

        public string GlobalId = "";

        public string Name = "";

        public string Description = "";
        protected virtual void Set(T obj, ExportFactory factory)
        {

            // The id is applied through the factory rather than set on obj directly.
            if (!string.IsNullOrEmpty(GlobalId))
                factory.UpdateObjectIfcGlobalId(obj, GlobalId);

            if (!string.IsNullOrEmpty(Name))
                obj.Name = Name;
            if (!string.IsNullOrEmpty(Description))
                obj.Description = Description;
        }

    }
    public abstract class ObjectAttributes<T> : ObjectDefinitionAttribtues<T> where T : IfcObject
    {
        public string ObjectType = "";

        protected override void Set(T obj, ExportFactory exportFactory)
        {
            base.Set(obj, exportFactory);//BaseType
            if (!string.IsNullOrEmpty(ObjectType))
                obj.ObjectType = ObjectType;
        }
    }
    /// <summary>
    /// Derives from the object-definition base, not ObjectAttributes, so it declares and sets
    /// ObjectType itself.
    /// </summary>
    public class ProjectAttributes : ObjectDefinitionAttribtues<IfcProject>
    {
        public string ObjectType = "";
        public string LongName = "";
        public string Phase = "";

        internal void SetProject(IfcProject project, AutoCADDrawingCustomProperties drawingProperties, ExportFactory factory)
        {
            //https://standards.buildingsmart.org/IFC/RELEASE/IFC4/ADD2_TC1/HTML/core/ifckernel/schema/ifcproject.htm
            base.Set(project, factory);//BaseType
            // Without a configured id, the drawing property IfcProject_GlobalId is read, with a
            // freshly encoded GUID as its default.
            if (string.IsNullOrEmpty(GlobalId))
            {
                string guid = drawingProperties.GetCustomPropertyOrSetDefault("IfcProject_GlobalId", ParserIfc.EncodeGuid(Guid.NewGuid())).Trim();
                // Only a 22-character value, the length of an encoded IFC GUID, is applied; a
                // 36-character hyphenated GUID is ignored and the project keeps its current id.
                if (guid.Length == 22)
                    factory.UpdateObjectIfcGlobalId(project, guid);
            }
            if (string.IsNullOrEmpty(Name))
            {
                string value = drawingProperties.GetCustomPropertyOrSetDefault("IfcProject_ShortName", "Unknown");
                project.Name = value;
            }
            if (!string.IsNullOrEmpty(ObjectType))
                project.ObjectType = ObjectType;
            if (!string.IsNullOrEmpty(LongName))
                project.LongName = LongName;
            if (!string.IsNullOrEmpty(Phase))
                project.Phase = Phase;

        }
    }

    public abstract class SpatialAttributes<T> : ObjectAttributes<T> where T : IfcSpatialElement
    {
        public string LongName = "";
        protected override void Set(T obj, ExportFactory exportFactory)
        {
            base.Set(obj, exportFactory);
            if (!string.IsNullOrEmpty(LongName))
                obj.LongName = LongName;
        }
    }
    public class FacilityAttributes : SpatialAttributes<IfcSpatialElement>
    {
        public string IfcExportAs = "";
        public Address FacilityAddress = new Address();
        internal void SetFacility(IfcSpatialElement facility, AutoCADDrawingCustomProperties drawingProperties, ExportFactory factory)
        {
            base.Set(facility, factory);//BaseType
            if (string.IsNullOrEmpty(GlobalId))
            {
                string guid = drawingProperties.GetCustomPropertyOrSetDefault("IfcFacility_GlobalId", ParserIfc.EncodeGuid(Guid.NewGuid())).Trim();
                if (guid.Length == 22)
                    factory.UpdateObjectIfcGlobalId(facility, guid);
            }
            if (string.IsNullOrEmpty(Name))
            {
                string value = drawingProperties.GetCustomPropertyOrSetDefault("IfcFacility_Name", "UnknownName");
                facility.Name = value;
            }
            if (FacilityAddress != null)
            {
                // Only an IfcSite takes an address; other spatial elements get none.
                if(facility is IfcSite site)
                {
                    // Releases before IFC4, such as IFC2X3, get a postal address entity; later
                    // releases drop any existing site address and put the address into a
                    // Pset_Address on the site instead.
                    if (site.Database.Release < ReleaseVersion.IFC4)
                        FacilityAddress.SetPostalAddress(site);
                    else
                    {
                        if (site.SiteAddress != null)
                            site.SiteAddress.Dispose(true);

                        Pset_Address pset = new Pset_Address(site);
                        FacilityAddress.SetPropertySet(pset);
                    }

                }
            }
        }
    }
}
