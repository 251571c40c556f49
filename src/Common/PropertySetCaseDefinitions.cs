using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GeometryGym.Ifc;


namespace Civil3D_IFC.Common
{
    public class SimplePropertyTemplateWrapper
    {
        #region Private Fields
        internal IfcSimplePropertyTemplate mSimplePropertyTemplate;
        internal bool mActive = true;

        /// <summary>
        /// A PropertySourceDefinition is made up of a RegEx for a Civil3D source (including optional filter on the property group).
        /// The first PropertySourceDefinition whose RegEx matches a property's pattern provides the property.
        /// 
        /// If there are no PropertySourceDefinitions then we fall back to a full string match on the IFC name
        /// and use the first matching property
        /// </summary>
        internal List<PropertySourceDefinition> mCivil3DPropertySourceDefinitions = new List<PropertySourceDefinition>();
        #endregion

        public SimplePropertyTemplateWrapper(IfcSimplePropertyTemplate template)
        {
            mSimplePropertyTemplate = template;
        }

        /// <summary>
        /// Creates the required IfcProperty value for this instance of IfcSimpleProperty
        /// </summary>
        /// <param name="db"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        internal IfcPropertySingleValue? CreateProperty(DatabaseIfc db, PropertyDictionary properties)
        {
            if (!mActive)
            {
                return null;
            }

            var ifcPropertyName = mSimplePropertyTemplate.Name;
            PropertyCivil3D? civil3DProperty = null;

            // Simplest case, no PropertySourceDefinitions so we are just matching names
            if (mCivil3DPropertySourceDefinitions.Count == 0)
            {
                if (properties.TryGetValue(ifcPropertyName, out var matchingProperties))
                {
                    // If properties were found then just use the first one because we are not filtering by Civil 3D Source
                    civil3DProperty = matchingProperties.FirstOrDefault();
                }
            }

            // PropertySourceDefinitions don't align with the PropertyDictionary
            // A PropertySourceDefinition will have a source, group and possibly a Civil3D name override for the Property name
            // So need nested looping here:
            // (1) Outer loop - PropertySourceDefinitions
            // (2) Inner loop - All Civil 3D properties with given CivilPropertyName
            else
            {
                foreach (var propertySourceDefinition in mCivil3DPropertySourceDefinitions)
                {
                    // Definitions are tried in list order and the first one yielding a match wins,
                    // so earlier entries take priority over later ones for the same IFC property.
                    var civil3DPropertyName = string.IsNullOrEmpty(propertySourceDefinition.mCivil3dPropertyName) ?
                        ifcPropertyName : propertySourceDefinition.mCivil3dPropertyName;

                    if (properties.TryGetValue(civil3DPropertyName, out var matchingProperties))
                    {
                        // If we found properties then match the PropertySourceDefinition
                        foreach (var matchingProperty in matchingProperties)
                        {
                            // The regex is matched against the property's pattern, which is
                            // expected to have the "source;group" shape built in
                            // PropertySourceDefinition. IsMatch is not anchored, so a partial
                            // match anywhere in the pattern is enough.
                            if (propertySourceDefinition.mRegex.IsMatch(matchingProperty.mPattern))
                            {
                                civil3DProperty = matchingProperty;

                                break;
                            }
                        }
                    }

                    // The inner break only leaves the property loop, so this check is what stops
                    // later definitions from overriding an earlier match.
                    if (civil3DProperty != null)
                    {
                        break;
                    }
                }
            }

            if (civil3DProperty == null)
            {
                return null;
            }

            var specifiedType = mSimplePropertyTemplate.PrimaryMeasureType;
            // With no measure type on the template, the value is requested as IfcLabel, so untyped
            // properties are still exported as text.
            if (string.IsNullOrEmpty(specifiedType))
            {
                specifiedType = "IfcLabel";
            }

            var value = civil3DProperty.Value(specifiedType);
            // A property whose value cannot be produced as the requested type is left out, rather
            // than exported with an empty value.
            if (value == null)
            {
                return null;
            }

            var ifcProperty = new IfcPropertySingleValue(db, ifcPropertyName, value);

            if (mSimplePropertyTemplate.PrimaryUnit != null)
            {
                // The unit is duplicated into db rather than referenced, because the template's
                // unit can belong to a different database.
                ifcProperty.Unit = db.Factory.Duplicate(mSimplePropertyTemplate.PrimaryUnit);
            }

            return ifcProperty;
        }
    }

    /// <summary>
    /// Pairs a "source;group" regex with an optional Civil 3D property name that overrides the IFC
    /// name used for lookup.
    /// </summary>
    public class PropertySourceDefinition
    {
        internal Regex mRegex;
        internal string mCivil3dPropertyName = "";
        internal PropertySourceDefinition(string? civil3DSource, string? civil3DGroup, string civil3DPropertyName)
        {
            mCivil3dPropertyName = civil3DPropertyName;
            // An empty source or group becomes ".*". For example, a group-only definition with
            // group "Pipes" gives ".*;Pipes", which accepts any source.
            string usedCivil3dSource = string.IsNullOrEmpty(civil3DSource) ? ".*" : civil3DSource;
            string usedCivil3dGroup = string.IsNullOrEmpty(civil3DGroup) ? ".*" : civil3DGroup;
            string usedCivil3dPropertyPattern = usedCivil3dSource + ";" + usedCivil3dGroup;
            // Source and group are used as raw regex text and are not escaped. Characters such as
            // "." or "(" in a name act as regex syntax, and invalid syntax makes this constructor
            // throw.
            mRegex = new Regex(usedCivil3dPropertyPattern);
        }
    }
}
