using System;
using System.Collections.Generic;
using GeometryGym.Ifc;
using Civil3D_IFC.Common;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Placeholder to inserting a PSET into an IFC Element with a collection of properties
    /// </summary>
    abstract class PropertyTemplateWrapper
    {
        private IfcProperty mProperty;
        internal string mName;

        internal PropertyTemplateWrapper(string name)
        {
            mName = name;
        }
    }

    /// <summary>
    /// Placeholder to inserting a IFC single value property
    /// </summary>
    class PropertySingleValueTemplateWrapper : PropertyTemplateWrapper
    {
        private string mValueType;
        private string mValue;

        /// <summary>
        /// The value type is a type name as text. An empty type makes the property a plain label.
        /// </summary>
        internal PropertySingleValueTemplateWrapper(string name, string valueType, string value) : base(name)
        {
            mValueType = valueType;
            mValue = value;
        }

        /// <summary>
        /// Returns null when a typed value cannot be built, and callers drop that property.
        /// </summary>
        internal IfcPropertySingleValue establishProperty(DatabaseIfc db)
        {
            if (string.IsNullOrEmpty(mValueType))
            {
                // String case is the easy fallback
                return new IfcPropertySingleValue(db, mName, new IfcLabel(mValue));
            }

            try
            {
                // Converts the text to the IFC value type named by mValueType. Any failure during
                // conversion falls through to the null return.
                IfcValue value = PropertyCivil3D.createProperty(PropertySource.UserDefined, "", mName, db, mValue, "").Value(mValueType);
                return new IfcPropertySingleValue(db, mName, value);
            }
            catch
            {
                // Driving a PSET value that has insufficient context is problematic
            }

            return null;
        }
    }

    /// <summary>
    /// Container class to hold the collection of properties to make up a PSET
    /// </summary>
    class PropertySetTemplateWrapper
    {
        internal string mPropertySetName = "";

        private Dictionary<string, PropertySingleValueTemplateWrapper> mProperties = new Dictionary<string, PropertySingleValueTemplateWrapper>();

        internal PropertySetTemplateWrapper(string propertySetName)
        {
            mPropertySetName = propertySetName;
        }

        /// <summary>
        /// Keyed by property name, so adding a second template with the same name replaces the
        /// first.
        /// </summary>
        internal void addPropertyTemplate(PropertySingleValueTemplateWrapper propertyWrapper)
        {
            mProperties[propertyWrapper.mName] = propertyWrapper;
        }

        /// <summary>
        /// Properties whose values fail to convert are left out. If none remain, no property set is
        /// created or changed.
        /// </summary>
        internal void GenerateProperties(IfcObject obj)
        {
            // New properties are created in the same IFC database as the object, so they can be
            // attached to it.
            DatabaseIfc db = obj.Database;
            List<IfcPropertySingleValue> propertyList = new List<IfcPropertySingleValue>();

            foreach (PropertySingleValueTemplateWrapper wrapper in mProperties.Values)
            {
                IfcPropertySingleValue prop = wrapper.establishProperty(db);
                if (prop != null)
                {
                    propertyList.Add(prop);
                }
            }

            if (propertyList.Count > 0)
            {
                // Safety check to detect if the property set is already present for the element
                IfcPropertySet matchingPSet = obj.FindPropertySet(mPropertySetName) as IfcPropertySet;
                if (matchingPSet == null)
                {
                    // The PSET dictionary is empty, just drive a new PSET out and move on
                    new IfcPropertySet(obj, mPropertySetName, propertyList);
                }
                else
                {
                    // A PSET is already present, drive the new properties into the pre-existing definition
                    foreach (IfcPropertySingleValue property in propertyList)
                    {
                        matchingPSet.AddProperty(property);
                    }
                }
            }
        }
    }
}
