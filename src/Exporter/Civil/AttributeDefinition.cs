/*
 * Holds one attribute edit as a name and a string value, and applies it to an IFC object when
 * UpdateObject is called. A switch on the stored name picks the target attribute. GlobalId goes
 * through the export factory, and Name, Description and ObjectType are set on any IfcObject. The
 * other four attributes need a particular IFC subtype, and the string must parse for the
 * enum-valued ones. If the object is not of that subtype or the text does not parse, the object is
 * left unchanged and nothing is reported.
 */
using System;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Object to contain a specification to edit a property of an IFC item
    /// </summary>
    class AttributeDefinition
    {
        /// <summary>
        /// GlobalId, Name, Description and ObjectType apply to every IfcObject. LongName needs an
        /// IfcSpatialElement, CompositionType an IfcSpatialStructureElement, UsageType an
        /// IfcFacilityPart and Tag an IfcElement.
        /// </summary>
        internal enum AttributeName
        {
            GlobalId,
            Name,
            Description,
            ObjectType,
            LongName,
            CompositionType,
            UsageType,
            Tag
        };


        private AttributeName mAttributeName;
        /// <summary>
        /// For CompositionType and UsageType this text is read as an enum member name, matched
        /// without regard to case. For every other attribute it is assigned as it stands.
        /// </summary>
        private string mValue;

        internal AttributeDefinition(AttributeName name, string value)
        {
            mAttributeName = name;
            mValue = value;
        }

        /// <summary>
        /// Update the passed in Abstract based object to reflect the edit provided by the name/value pair
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="exportFactory"></param>
        internal void UpdateObject(IfcObject obj, ExportFactory exportFactory)
        {
            try
            {
                switch (mAttributeName)
                {
                    case AttributeName.GlobalId:
                        {
                            // The id is passed to exportFactory.UpdateObjectIfcGlobalId instead of
                            // being assigned to obj here.
                            exportFactory.UpdateObjectIfcGlobalId(obj, mValue);
                        }
                        break;
                    case AttributeName.Name:
                        {
                            obj.Name = mValue;
                        }
                        break;
                    case AttributeName.Description:
                        {
                            obj.Description = mValue;
                        }
                        break;
                    case AttributeName.ObjectType:
                        {
                            obj.ObjectType = mValue;
                        }
                        break;
                    case AttributeName.LongName:
                        {
                            // When obj is not a spatial element, the as-cast yields null and the
                            // edit is skipped.
                            IfcSpatialElement spatial = obj as IfcSpatialElement;
                            if (spatial != null)
                            {
                                spatial.LongName = mValue;
                            }
                        }
                        break;
                    case AttributeName.CompositionType:
                        {
                            IfcSpatialStructureElement spatial = obj as IfcSpatialStructureElement;
                            if (spatial != null)
                            {
                                IfcElementCompositionEnum eEnum;
                                // Matching ignores case, so "partial" selects PARTIAL. Text naming
                                // no member leaves CompositionType as it was.
                                if (Enum.TryParse(mValue, true, out eEnum))
                                {
                                    spatial.CompositionType = eEnum;
                                }
                            }
                        }
                        break;
                    case AttributeName.UsageType:
                        {
                            // Only IfcFacilityPart carries UsageType, so any other object is
                            // skipped.
                            IfcFacilityPart spatial = obj as IfcFacilityPart;
                            if (spatial != null)
                            {
                                IfcFacilityUsageEnum eEnum;
                                if (Enum.TryParse(mValue, true, out eEnum))
                                {
                                    spatial.UsageType = eEnum;
                                }
                            }
                        }
                        break;
                    case AttributeName.Tag:
                        {
                            // Tag is written only when obj is an IfcElement.
                            IfcElement spatial = obj as IfcElement;
                            if (spatial != null)
                            {
                                spatial.Tag = mValue;
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Driving a GUID id or TAG that has invalid characters can induce an exception.
                // Eat the error to ensure export completes without garbagge GUID or TAG values.
            }
        }
    }
}
