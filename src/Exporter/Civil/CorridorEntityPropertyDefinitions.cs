/*
 * Collects corridor identification properties and copies them into an element's property list.
 * Each public setter names a property set (Corridor Identity, Corridor Model Information or
 * Corridor Shape Information) and passes a single value or a list to one of two private
 * SetProperty overloads. Both overloads build a PropertyCivil3D tagged with that set name and
 * store it in mCorridorIdentityProperties. UpdateProperties appends all three dictionaries to the
 * target's mProperties.
 */
using System.Collections.Generic;

using Civil3D_IFC.Common;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Container object designated to drive corridor identification information to an IFC element
    /// </summary>
    class CorridorEntityPropertyDefinitions
    {
        /// <summary>
        /// Three dictionaries are kept. The copy constructor and UpdateProperties handle all three,
        /// while SetProperty writes only to this one.
        /// </summary>
        private PropertyDictionary mCorridorIdentityProperties = new PropertyDictionary();
        private PropertyDictionary mCorridorModelInformationProperties = new PropertyDictionary();
        private PropertyDictionary mCorridorShapeInformationProperties = new PropertyDictionary();

        internal CorridorEntityPropertyDefinitions()
        {
        }

        /// <summary>
        /// Builds new PropertyDictionary objects from the source's three dictionaries instead of
        /// sharing the source's instances.
        /// </summary>
        internal CorridorEntityPropertyDefinitions(CorridorEntityPropertyDefinitions source)
        {
            mCorridorIdentityProperties = new PropertyDictionary(source.mCorridorIdentityProperties);
            mCorridorModelInformationProperties = new PropertyDictionary(source.mCorridorModelInformationProperties);
            mCorridorShapeInformationProperties = new PropertyDictionary(source.mCorridorShapeInformationProperties);
        }

        // Public members

        /// <summary>
        /// Given an IFC element driver all the container members to their target
        /// </summary>
        /// <param name="objectProperties"></param>
        internal void UpdateProperties(ObjectProperties objectProperties)
        {
            // A null target is ignored, so nothing is appended.
            if (objectProperties != null)
            {
                // Appends in a fixed order: identity, then model information, then shape
                // information.
                objectProperties.mProperties.AddRange(mCorridorIdentityProperties);
                objectProperties.mProperties.AddRange(mCorridorModelInformationProperties);
                objectProperties.mProperties.AddRange(mCorridorShapeInformationProperties);
            }
        }

        internal void SetCorridorIdentityProperty(string name, IfcValue value)
        {
            SetProperty("Corridor Identity", name, value);
        }

        internal void SetCorridorIdentityProperty(string name, IEnumerable<IfcValue> listValues)
        {
            SetProperty("Corridor Identity", name, listValues);
        }

        internal void SetCorridorModelInformationProperty(string name, IfcValue value)
        {
            SetProperty("Corridor Model Information", name, value);
        }

        internal void SetCorridorModelInformationProperty(string name, IEnumerable<IfcValue> listValues)
        {
            SetProperty("Corridor Model Information", name, listValues);
        }

        internal void SetCorridorShapeInformationProperty(string name, IfcValue value)
        {
            SetProperty("Corridor Shape Information", name, value);
        }

        internal void SetCorridorShapeInformationProperty(string name, IEnumerable<IfcValue> listValues)
        {
            SetProperty("Corridor Shape Information", name, listValues);
        }

        // Private members

        private void SetProperty(string psetName, string name, IfcValue value)
        {
            // The set name travels on the property itself. Whichever setter is called, the
            // property lands in mCorridorIdentityProperties with source General.
            PropertyCivil3D property = new PropertyCivil3D(PropertySource.General, name, psetName, value);
            mCorridorIdentityProperties.AddOrReplace(property);
        }

        private void SetProperty(string psetName, string name, IEnumerable<IfcValue> listValues)
        {
            // Same as the single-value overload, but the property holds a list of values.
            PropertyCivil3D property = new PropertyCivil3D(PropertySource.General, name, psetName, listValues);
            mCorridorIdentityProperties.AddOrReplace(property);
        }
    }
}
