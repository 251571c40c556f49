/*
 * Collects an exported element's properties, keyed by property name, and its attribute overrides.
 * Users can add to or replace these through a CSV file placed beside the IFC output.
 * ImportPropertiesFromCSV reads the header row into a PropertySourceCSVIndices and fills one
 * nomination per data row. Each row then goes to SetAttribute or AddOrReplaceProperty. After the
 * entries are collected, SetAttributes writes the stored attributes onto an IFC object, and
 * CreatePropertySets builds one IfcPropertySet per property set name. The corridor subclasses add
 * extra column positions and extra nomination fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;
using Microsoft.VisualBasic.FileIO;
using System.IO;


namespace Civil3D_IFC.Common
{
    public class PropertyDictionary
    {
        #region Private Fields
        /// <summary>
        /// Keyed by property name, not by property set. Each list can hold several entries with
        /// that name, for example from different sets or sources: Add appends to the list and
        /// AddOrReplace cuts it down to one entry.
        /// </summary>
        private Dictionary<string, List<PropertyCivil3D>> mProperties = new Dictionary<string, List<PropertyCivil3D>>();
        /// <summary>
        /// One value per attribute, so a later store for the same attribute overwrites the earlier
        /// one.
        /// </summary>
        internal Dictionary<ElementAttribute, string> mAttributes = new Dictionary<ElementAttribute, string>();
        #endregion

        internal PropertyDictionary()
        {
        }

        /// <summary>
        /// Builds new lists by passing every source entry through Add, so later changes to this
        /// copy's lists do not change the source's lists.
        /// </summary>
        internal PropertyDictionary(PropertyDictionary source)
        {
            AddRange(source);
        }

        #region Methods
        /// <summary>
        /// Returns without doing anything when the database has no file name or the CSV is absent.
        /// For a file name of C:\out\Road.ifc and objectType "Corridor", it looks for
        /// C:\out\Road_Corridor_IFC_Properties.csv.
        /// </summary>
        internal void ImportPropertiesFromCSV(ExportFactory factory, string objectType, DatabaseIfc db)
        {
            string filename = db.FileName;
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            string pathIfcFile = Path.GetDirectoryName(filename);
            string propertiesFilename = Path.GetFileNameWithoutExtension(filename) + "_" + objectType + "_IFC_Properties.csv";
            string fullPropertyFilename = Path.Combine(pathIfcFile, propertiesFilename);
            if (!File.Exists(fullPropertyFilename))
            {
                return;
            }

            try
            {
                // TextFieldParser splits each line into fields, so a quoted field may contain
                // commas.
                using var textFieldParser = new TextFieldParser(fullPropertyFilename)
                {
                    TextFieldType = FieldType.Delimited
                };

                textFieldParser.SetDelimiters(",");

                // The first line is always taken as the header. An empty file or a failing header
                // read ends in the outer catch, and nothing is imported.
                var indices = new PropertySourceCSVIndices(textFieldParser.ReadFields());

                while (!textFieldParser.EndOfData)
                {
                    // A line that the parser cannot read throws here, outside the per-row try, so
                    // the outer catch ends the import for all remaining rows.
                    var dataRow = textFieldParser.ReadFields();

                    // Per-row try: an exception while handling one row skips only that row.
                    try
                    {
                        var propertyDef = new PropertyAttributeNominationCorridor();
                        // The indices object is the base type, so only the base nomination fields
                        // are filled from the row.
                        indices.SetPropertyNomination(dataRow, propertyDef);

                        // Need to enforce providing either an attribute name OR a propertyset name+propertyName
                        // These nominations come from the <IFC file name>_<object type>_IFC_Properties.csv
                        // files that have been provided by the user
                        if (!string.IsNullOrEmpty(propertyDef.AttributeName))
                        {
                            // An attribute name takes precedence: a row that also names a property
                            // only sets the attribute. A row with neither name is ignored.
                            SetAttribute(propertyDef.AttributeName, propertyDef.Value);                            
                        }
                        else if (!string.IsNullOrEmpty(propertyDef.PropertyName))
                        {
                            AddOrReplaceProperty(propertyDef, db, factory);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses the name case-insensitively, so "globalid" maps to GlobalId. Names that do not
        /// parse are ignored without error.
        /// </summary>
        internal void SetAttribute(string attributeName, string value)
        {
            if (!string.IsNullOrEmpty(attributeName) && Enum.TryParse<ElementAttribute>(attributeName, true, out var att))
            {
                this.StoreAttribute(att, value);
            }
        }

        /// <summary>
        /// Replaces every existing entry with the same property name. Any exception is swallowed,
        /// so the dictionary stays as it was for that row.
        /// </summary>
        internal void AddOrReplaceProperty(PropertyAttributeNomination definition, DatabaseIfc db, ExportFactory factory)
        {
            if (string.IsNullOrEmpty(definition.PropertyName))
            {
                return;
            }

            try
            {
                PropertyCivil3D? prop = null;

                // Case-insensitive check. List values bypass createProperty and the ValueType
                // override.
                if (string.Compare(definition.PropertyType, "IfcPropertyListValue", true) == 0)
                {
                    // Splits on each character of the configured delimiter string. With delimiters
                    // ";|", the value "a;b|c" gives three IfcLabel items: a, b and c.
                    var values = definition.Value.Split(factory.Configuration.Export.PropertyListDelimiters.ToCharArray());
                    // This constructor takes the property name before the set name, while
                    // createProperty below takes the set name first.
                    prop = new PropertyCivil3D(PropertySource.UserDefined, definition.PropertyName, definition.PropertySetName, values.Select(x => new IfcLabel(x)));
                }
                else
                {
                    // The value string and unit are handed to createProperty, which decides the
                    // initial value type.
                    prop = PropertyCivil3D.createProperty(PropertySource.UserDefined,
                    definition.PropertySetName, definition.PropertyName, db, definition.Value, definition.PropertyUnit);

                    // ValueType comes from the "Property Value Type" column; without it the value
                    // keeps the type chosen by createProperty.
                    if (!string.IsNullOrEmpty(definition.ValueType))
                    {
                        prop.mValue = prop.Value(definition.ValueType);
                    }
                }

                if (prop != null)
                {
                    AddOrReplace(prop);
                }
            }
            catch { }
        }

        internal void Add(PropertyCivil3D property)
        {
            if (mProperties.TryGetValue(property.PropertyName, out var properties))
            {
                properties.Add(property);
            }
            else
            {
                mProperties[property.PropertyName] = new List<PropertyCivil3D>() { property };
            }
        }

        /// <summary>
        /// Any earlier entries with this name are dropped, whatever their property set. If "Width"
        /// exists in Pset_A and Pset_B, replacing it with a Pset_C entry leaves only the Pset_C
        /// entry.
        /// </summary>
        internal void AddOrReplace(PropertyCivil3D property)
        {
            if (mProperties.TryGetValue(property.PropertyName, out var properties))
            {
                properties.Clear();
                properties.Add(property);
            }
            else
            {
                mProperties[property.PropertyName] = new List<PropertyCivil3D>() { property };
            }
        }

        /// <summary>
        /// Properties are appended through Add, so entries with the same name accumulate.
        /// Attributes from the source overwrite this instance's values for the same attribute.
        /// </summary>
        internal void AddRange(PropertyDictionary source)
        {
            foreach (var list in source.mProperties.Values)
            {
                foreach (var item in list)
                {
                    Add(item);
                }
            }

            foreach (var attribute in source.mAttributes)
            {
                mAttributes[attribute.Key] = attribute.Value;
            }
        }

        /// <summary>
        /// Returns the stored list itself, so a caller that changes the list changes this
        /// dictionary.
        /// </summary>
        internal bool TryGetValue(string propertyName, out List<PropertyCivil3D> properties)
        {
            return mProperties.TryGetValue(propertyName, out properties);
        }

        internal void StoreAttribute(ElementAttribute attribute, string value)
        {
            mAttributes[attribute] = value;
        }

        /// <summary>
        /// Used to set IFC globaal ID, name, description, object type and tag
        /// These are set by the user via IFCProperties.csv files 
        /// </summary>
        /// <param name="objectIfc"></param>
        /// <param name="factory"></param>
        internal void SetAttributes(IfcObjectDefinition objectIfc, ExportFactory factory)
        {
            // Each attribute is applied independently. An attribute that does not fit the object's
            // type is skipped without error.
            foreach (var attribute in mAttributes)
            {
                ElementAttribute type = attribute.Key;
                string value = attribute.Value;

                if (type == ElementAttribute.GlobalId)
                {
                    // The global id goes through the factory rather than being set directly on the
                    // object.
                    factory.UpdateObjectIfcGlobalId(objectIfc, value);
                }
                else if (type == ElementAttribute.Name)
                {
                    objectIfc.Name = value;
                }
                else if (type == ElementAttribute.Description)
                {
                    objectIfc.Description = value;
                }
                else if (objectIfc is IfcObject @object)
                {
                    if (type   == ElementAttribute.ObjectType)
                    {
                        @object.ObjectType= value;
                    }
                    else if(@object is IfcElement element)
                    {
                        if(type == ElementAttribute.Tag)
                        {
                            element.Tag = value;
                        }
                    }
                }
                else if (objectIfc is IfcProject project)
                {
                    if (type == ElementAttribute.ObjectType)
                    {
                        project.ObjectType = value;
                    }
                }
            }
        }

        /// <summary>
        /// Flattens all name lists and groups the entries by property set name. Entries stored
        /// under different property names but in the same set end up in one IfcPropertySet. An
        /// empty dictionary returns an empty list.
        /// </summary>
        internal List<IfcPropertySet> CreatePropertySets(IfcObjectDefinition objectIfc, ExportFactory factory)
        {
            var db = objectIfc.Database;

            List<IfcPropertySet> propertySets = new List<IfcPropertySet>();
            var properties = mProperties.Values.SelectMany(x => x);
            var groups = properties.GroupBy(x => x.PropertySetName);
            foreach (var group in groups)
            {
                // Lazy sequence. Each entry's IFC property is created when the IfcPropertySet
                // constructor enumerates it.
                var elm = group.Select(x => x.PropertyIfc(db, factory));
                var pset = new IfcPropertySet(objectIfc, group.Key, elm);
                propertySets.Add(pset);
            }
            return propertySets;
        }
        #endregion

        #region Properties
        /// <summary>
        /// A new outer list, but each inner list is the live stored list.
        /// </summary>
        internal List<List<PropertyCivil3D>> Values => mProperties.Values.ToList();
        #endregion
    }

    /// <summary>
    /// Maps header names to column positions so that rows can be read by name, whatever the column
    /// order.
    /// </summary>
    internal class PropertySourceCSVIndices
    {
        #region Private fields
        /// <summary>
        /// Marks a column that was not found in the header. The later &gt;= 0 checks skip such
        /// columns.
        /// </summary>
        protected const int cNOT_INDEXED = -1;

        private int mPropertySetNameIndex = cNOT_INDEXED;
        private int mPropertyNameIndex = cNOT_INDEXED;
        private int mPropertyValueTypeIndex = cNOT_INDEXED;
        private int mAttributeNameIndex = cNOT_INDEXED;

        private int mPropertyTypeIndex = cNOT_INDEXED;
        private int mPropertyValueIndex = cNOT_INDEXED;
        private int mPropertyUnitIndex = cNOT_INDEXED;
        #endregion

        /// <summary>
        /// Headers are trimmed and compared case-insensitively. If a header appears twice, the last
        /// column wins. For the header "Property Name,Value", the name index is 0 and the value
        /// index is 1.
        /// </summary>
        internal PropertySourceCSVIndices(string[] headerData)
        {
            for (int i = 0; i < headerData.Length; i++)
            {
                string head = headerData[i].Trim();

                // Only the attribute column accepts two spellings. Every other header must match
                // its single text exactly, apart from case.
                if (string.Compare(head, "AttributeName", true) == 0 || string.Compare(head, "Attribute Name", true) == 0)
                {
                    mAttributeNameIndex = i;
                }
                else if (string.Compare(head, "PropertySet Name", true) == 0)
                {
                    mPropertySetNameIndex = i;
                }
                else if (string.Compare(head, "Property Name", true) == 0)
                {
                    mPropertyNameIndex = i;
                }
                else if (string.Compare(head, "Property Value Type", true) == 0)
                {
                    mPropertyValueTypeIndex = i;
                }
                else if (string.Compare(head, "PropertyType", true) == 0)
                {
                    mPropertyTypeIndex = i;
                }
                else if (string.Compare(head, "Value", true) == 0)
                {
                    mPropertyValueIndex = i;
                }
                else if (string.Compare(head, "PropertyUnit", true) == 0)
                {
                    mPropertyUnitIndex = i;
                }
            }
        }

        /// <summary>
        /// Provides some handling in case the input CSV file row (e.g. dataRow) doesn't have all the indices (e.g. much older CSV file formats)
        /// </summary>
        /// <param name="dataRow"></param>
        /// <param name="property"></param>
        internal virtual void SetPropertyNomination(string[] dataRow, PropertyAttributeNomination property)
        {
            // For a row shorter than a column's index, that field keeps its default "". A
            // two-field row with the value column at index 3 leaves Value empty.
            int indexMax = dataRow.Length;

            if (mPropertySetNameIndex >= 0  && mPropertySetNameIndex < indexMax)
            {
                property.PropertySetName = dataRow[mPropertySetNameIndex];
            }

            if (mPropertyNameIndex >= 0  && mPropertyNameIndex < indexMax)
            {
                property.PropertyName = dataRow[mPropertyNameIndex];
            }

            if (mPropertyValueTypeIndex >= 0  && mPropertyValueTypeIndex < indexMax)
            {
                property.ValueType = dataRow[mPropertyValueTypeIndex];
            }

            if (mAttributeNameIndex >= 0  && mAttributeNameIndex < indexMax)
            {
                property.AttributeName = dataRow[mAttributeNameIndex];
            }

            if (mPropertyTypeIndex >= 0  && mPropertyTypeIndex < indexMax)
            {
                property.PropertyType = dataRow[mPropertyTypeIndex];
            }

            if (mPropertyValueIndex >= 0  && mPropertyValueIndex < indexMax)
            {
                property.Value = dataRow[mPropertyValueIndex];
            }

            if (mPropertyUnitIndex >= 0  && mPropertyUnitIndex < indexMax)
            {
                property.PropertyUnit = dataRow[mPropertyUnitIndex];
            }
        }
    }

    /// <summary>
    /// Adds the positions of the corridor-specific columns on top of the base columns.
    /// </summary>
    internal class PropertySourceCorridorCSVIndices : PropertySourceCSVIndices
    {
        #region Private fields
        private int mCorridorNameIndex = cNOT_INDEXED;
        private int mBaselineNameIndex = cNOT_INDEXED;
        private int mBaselineRegionNameIndex = cNOT_INDEXED;
        private int mSubassemblyNameIndex = cNOT_INDEXED;
        private int mShapeCodeIndex = cNOT_INDEXED;
        private int mLinkCodeIndex = cNOT_INDEXED;
        private int mPointCodeIndex = cNOT_INDEXED;
        #endregion

        internal PropertySourceCorridorCSVIndices(string[] headerData): base(headerData)
        {
            for (int i = 0; i < headerData.Length; i++)
            {
                // Unlike the base constructor, these headers are not trimmed, so a header with
                // surrounding spaces does not match.
                string head = headerData[i];


                if (string.Compare(head, "Corridor Name", true) == 0)
                {
                    mCorridorNameIndex = i;
                }
                else if (string.Compare(head, "Baseline Name", true) == 0)
                {
                    mBaselineNameIndex = i;
                }
                else if (string.Compare(head, "BaselineRegion Name", true) == 0)
                {
                    mBaselineRegionNameIndex = i;
                }
                else if (string.Compare(head, "SubAssembly Name", true) == 0)
                {
                    mSubassemblyNameIndex = i;
                }
                else if (string.Compare(head, "Shape Code", true) == 0)
                {
                    mShapeCodeIndex = i;
                }
                else if (string.Compare(head, "Link Code", true) == 0)
                {
                    mLinkCodeIndex = i;
                }
                else if (string.Compare(head, "Point Code", true) == 0)
                {
                    mPointCodeIndex = i;
                }
            }
        }

        /// <summary>
        /// The base fields are filled first. The corridor fields are filled only when the
        /// nomination is a PropertyAttributeNominationCorridor. Other nomination types get the base
        /// fields alone.
        /// </summary>
        internal override void SetPropertyNomination(string[] dataRow, PropertyAttributeNomination property)
        {
            base.SetPropertyNomination(dataRow, property);

            if (property is PropertyAttributeNominationCorridor nominationCorridor)
            {
                int indexMax = dataRow.Length;

                if (mCorridorNameIndex >= 0 && mCorridorNameIndex < indexMax)
                {
                    nominationCorridor.CorridorName = dataRow[mCorridorNameIndex];
                }

                if (mBaselineNameIndex >= 0 && mBaselineNameIndex < indexMax)
                {
                    nominationCorridor.BaselineName = dataRow[mBaselineNameIndex];
                }

                if (mBaselineRegionNameIndex >= 0 && mBaselineRegionNameIndex < indexMax)
                {
                    nominationCorridor.BaselineRegionName = dataRow[mBaselineRegionNameIndex];
                }

                if (mSubassemblyNameIndex >= 0 && mSubassemblyNameIndex < indexMax)
                {
                    nominationCorridor.SubassemblyName = dataRow[mSubassemblyNameIndex];
                }

                if (mShapeCodeIndex >= 0 && mShapeCodeIndex < indexMax)
                {
                    nominationCorridor.ShapeCode = dataRow[mShapeCodeIndex];
                }

                if (mLinkCodeIndex >= 0 && mLinkCodeIndex < indexMax)
                {
                    nominationCorridor.LinkCode = dataRow[mLinkCodeIndex];
                }

                if (mPointCodeIndex >= 0 && mPointCodeIndex < indexMax)
                {
                    nominationCorridor.PointCode = dataRow[mPointCodeIndex];
                }
            }
        }
    }

    /// <summary>
    /// Necessary to split out between PropertyAttributeNominationCorridor and PropertyAttributeNomination and also provide additional attributes
    /// </summary>
    internal class PropertyAttributeNomination
    {
        /// <summary>
        /// Every field defaults to "", so the callers' IsNullOrEmpty checks treat a missing column
        /// the same as an empty cell.
        /// </summary>
        internal string PropertySetName { get; set; } = "";
        internal string PropertyName { get; set; } = "";
        internal string AttributeName { get; set; } = "";
        internal string PropertyType { get; set; } = "";
        internal string Value { get; set; } = "";
        internal string ValueType { get; set; } = "";
        internal string PropertyUnit { get; set; } = "";
    }

    /// <summary>
    /// Carries the corridor, baseline, region, subassembly and code columns of a row, next to the
    /// base fields.
    /// </summary>
    internal class PropertyAttributeNominationCorridor : PropertyAttributeNomination
    {              
        internal string CorridorName { get; set; } = "";
        internal string BaselineName { get; set; } = "";
        internal string BaselineRegionName { get; set; } = "";
        internal string SubassemblyName { get; set; } = "";
        internal string ShapeCode { get; set; } = "";
        internal string LinkCode { get; set; } = "";
        internal string PointCode { get; set; } = "";
    }
}
