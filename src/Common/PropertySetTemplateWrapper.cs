/*
 * Wraps an IFC property set template and keeps one wrapper per simple property template, keyed by
 * the template's name. SetStatus switches a wrapper's active flag by property name.
 * TryCreatePropertySet first checks that the template applies to the given object. It then asks
 * every wrapper to build a single-value property from the supplied dictionary and puts the results
 * into a property set named after the template.
 */
using System.Collections.Generic;
using System.Linq;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Common
{
    public class PropertySetTemplateWrapper
    {
        private IfcPropertySetTemplate mPropertySetTemplate;
        /// <summary>
        /// Keyed by the property template's Name, so a later template with the same name replaces
        /// the earlier wrapper when Absorb runs.
        /// </summary>
        internal Dictionary<string, SimplePropertyTemplateWrapper> mHasPropertyTemplates = new Dictionary<string, SimplePropertyTemplateWrapper>();
      
        public PropertySetTemplateWrapper(IfcPropertySetTemplate propertySetTemplate)
        {
            mPropertySetTemplate = propertySetTemplate;

            // Absorb is internal and can be called again to merge further templates into the same
            // dictionary.
            Absorb(propertySetTemplate);
        }

        internal void Absorb(IfcPropertySetTemplate propertySetTemplate)
        {
            // OfType keeps only simple property templates; any other kind of property template in
            // the set is passed over.
            foreach (IfcSimplePropertyTemplate spt in propertySetTemplate.HasPropertyTemplates.Values.OfType<IfcSimplePropertyTemplate>())
            {
                SimplePropertyTemplateWrapper spel = new SimplePropertyTemplateWrapper(spt);
                mHasPropertyTemplates[spt.Name] = spel;
            }
        }

        internal void SetStatus(string propertyName, bool active)
        {
            // A name with no wrapper is ignored, so the call has no effect for unknown properties.
            if (mHasPropertyTemplates.TryGetValue(propertyName, out SimplePropertyTemplateWrapper sptw))
            {
                sptw.mActive = active;
            }
        }

        public IfcPropertySet TryCreatePropertySet(IfcObjectDefinition objectIfc, PropertyDictionary properties)
        {
            // Returns null before building anything when the template does not apply to the
            // object.
            if (!mPropertySetTemplate.IsApplicable(objectIfc))
                return null;

            DatabaseIfc db = objectIfc.Database;

            List<IfcProperty> list = new List<IfcProperty>();
            foreach (SimplePropertyTemplateWrapper spt in mHasPropertyTemplates.Values)
            {
                IfcPropertySingleValue property = spt.CreateProperty(db, properties);
                if (property != null)
                    list.Add(property);
            }
            // No property set is created unless at least one wrapper produced a property. An empty
            // result returns null.
            if (list.Count > 0)
            {
                IfcPropertySet propertySet = new IfcPropertySet(objectIfc, mPropertySetTemplate.Name, list);
                propertySet.Description = mPropertySetTemplate.Description;
                return propertySet;
            }

            return null;
        }
    }
}
