/*
 * Builds and converts a JSON-backed mapping of property-set templates for IFC export. ReviseConfig
 * scans the drawing's property set definitions and merges each one into PropertySetTemplates: it
 * adds missing sets and properties, refreshes descriptions and measure types, and keeps entries
 * already present. The template classes can be built from GeometryGym IFC templates and turned
 * back into them through convertToIfc, with units carried as SIUnit or ConversionBasedUnit
 * objects. UnitConverter restores the right unit subclass from the Type field written into the
 * JSON.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Civil3D_IFC.Common;
using GeometryGym.Ifc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Fills in the hooks of the hierarchical configuration base: the JSON file name, a
    /// description, and a revision pass that merges drawing property sets into the stored
    /// templates.
    /// </summary>
    public class InfraIfcExportPropertyMapping : IfcInfraConfigurationHierarchical
    {
        /// <summary>
        /// Serialized list of set templates. ReviseConfig matches entries by exact, case-sensitive
        /// name and only ever adds to this list.
        /// </summary>
        public List<PropertySetTemplate> PropertySetTemplates { get; set; } = new List<PropertySetTemplate>();
        public InfraIfcExportPropertyMapping() : base() { }
        /// <summary>
        /// The given path is registered as a candidate source before Initialize runs, so
        /// initialization can draw on it.
        /// </summary>
        public InfraIfcExportPropertyMapping(string filepath, bool silentInitialization) : base()
        {
            mCandidateSourceFilePaths.Add(filepath);
            Initialize(silentInitialization);
        }
        /// <summary>
        /// Delegates to the static lookup, so instance and static callers share the same generic
        /// worker typed to this class.
        /// </summary>
        internal override IfcInfraConfigurationHierarchical? EstablishFromFile(string drawingFilePath, string ifcFilePath, bool silentInitialization)
        {
            return IdentifyConfig(drawingFilePath, ifcFilePath, silentInitialization);
        }
        public static InfraIfcExportPropertyMapping? IdentifyConfig(string drawingFilePath, string ifcFilePath, bool silentInitialization)
        {
            return IdentifyConfigWorker<InfraIfcExportPropertyMapping>(drawingFilePath, ifcFilePath, silentInitialization);
        }
        public static void WriteToFile(string initialDirectory, CivilDocument doc, Transaction transaction)
        {
            WriteConfigToFile<InfraIfcExportPropertyMapping>(initialDirectory, doc, transaction);
        }
        internal override string FileName()
        {
            return "IfcInfraExportPropertyMapping.json";
        }
        internal override string Description()
        {
            return "Property Mapping";
        }

        /// <summary>
        /// No follow-up work is done after the mapping is populated from a source file.
        /// </summary>
        internal override void PostPopulationCallback(string sourceFilePath)
        {
        }
        /// <summary>
        /// Merges rather than replaces: sets and properties already in the mapping are kept even if
        /// the drawing no longer defines them, and for a visible property only its description and
        /// measure type are refreshed. For example, a new visible Real property whose unit type is
        /// Distance starts as IfcLabel, becomes IfcReal from its data type, then IfcLengthMeasure
        /// from its unit, because the unit check runs last.
        /// </summary>
        internal override void ReviseConfig(IfcInfraConfigurationHierarchical basisConfig, CivilDocument doc, Transaction transaction)
        {
            // Definitions are read from the active document's database through the given
            // transaction.
            var allPropDbDefinitions = new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database);
            foreach (string name in allPropDbDefinitions.NamesInUse)
            {
                var propertySetDefinition = transaction.GetObject(allPropDbDefinitions.GetAt(name), OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;

                // Takes the first template whose name equals the definition's name exactly; a
                // missing one is created with IfcElement as its applicable entity.
                var foundPropDefinition = PropertySetTemplates.Where(x => string.Compare(x.Name, propertySetDefinition.Name) == 0).FirstOrDefault();
                if (foundPropDefinition == null)
                {
                    foundPropDefinition = new PropertySetTemplate(propertySetDefinition.Name);
                    foundPropDefinition.ApplicableEntities = "IfcElement";
                    PropertySetTemplates.Add(foundPropDefinition);
                }

                // An empty source description leaves any stored description untouched.
                if (!string.IsNullOrEmpty(propertySetDefinition.Description))
                    foundPropDefinition.Description = propertySetDefinition.Description;

                foreach (Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition prop in propertySetDefinition.Definitions)
                {
                    // Hidden properties are skipped entirely, so they neither get a template nor
                    // update an existing one.
                    if (!prop.IsVisible)
                        continue;
                    string propertyName = prop.Name;
                    SimplePropertyTemplate? foundSimpleProp = foundPropDefinition.PropertyTemplates.Where(x => string.Compare(x.Name, propertyName) == 0).FirstOrDefault();
                    if (foundSimpleProp == null)
                    {
                        // New properties default to IfcLabel until the data type or unit below
                        // refines it.
                        foundSimpleProp = new(propertyName, "IfcLabel");
                        foundPropDefinition.PropertyTemplates.Add(foundSimpleProp);
                    }

                    if (!string.IsNullOrEmpty(prop.Description))
                        foundSimpleProp.Description = prop.Description;

                    // Data types other than these three leave the measure type as it was, which is
                    // IfcLabel for a new property.
                    if (prop.DataType == Autodesk.Aec.PropertyData.DataType.Integer)
                        foundSimpleProp.PrimaryMeasureType = "IfcInteger";
                    else if (prop.DataType == Autodesk.Aec.PropertyData.DataType.Real)
                        foundSimpleProp.PrimaryMeasureType = "IfcReal";
                    else if (prop.DataType == Autodesk.Aec.PropertyData.DataType.TrueFalse)
                        foundSimpleProp.PrimaryMeasureType = "IfcBoolean";

                    //For some reason the property definition db object sometimes passes and sometime throws
                    try
                    {
                        // Any exception while reading the unit type is swallowed, so the property
                        // keeps the measure type set from its data type; unit types not listed
                        // below also leave it unchanged.
                        Autodesk.Aec.DatabaseServices.UnitType? pUnitType = prop.UnitType;
                        if (pUnitType != null)
                        {
                            if (pUnitType.Type == Autodesk.Aec.BuiltInType.Acceleration)
                                foundSimpleProp.PrimaryMeasureType = "IfcAccelerationMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Angle)
                                foundSimpleProp.PrimaryMeasureType = "IfcPlaneAngleMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Area)
                                foundSimpleProp.PrimaryMeasureType = "IfcAreaMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Pressure)
                                foundSimpleProp.PrimaryMeasureType = "IfcPressureMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Density)
                                foundSimpleProp.PrimaryMeasureType = "IfcMassDensityMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Electrical)
                                foundSimpleProp.PrimaryMeasureType = "IfcElectricCurrentMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Distance)
                                foundSimpleProp.PrimaryMeasureType = "IfcLengthMeasure";
                            else if (pUnitType.Type == Autodesk.Aec.BuiltInType.Volume)
                                foundSimpleProp.PrimaryMeasureType = "IfcVolumeMeasure";

                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh database with the IFC4X3 not-assigned model view, and units
        /// produced while converting are created through its factory.
        /// </summary>
        internal List<IfcPropertySetTemplate> convertToIfcTemplates()
        {
            DatabaseIfc db = new DatabaseIfc(ModelView.Ifc4X3NotAssigned);

            return this.PropertySetTemplates.ConvertAll(x => x.convertToIfc(db));

        }

    }

    /// <summary>
    /// One property set template as stored in JSON, convertible to and from a GeometryGym
    /// IfcPropertySetTemplate.
    /// </summary>
    public class PropertySetTemplate
    {
        public string Description { get; set; }
        public string Name { get; set; } = "";

        /// <summary>
        /// Written to JSON by enum name; defaults to occurrence driven.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public IfcPropertySetTemplateTypeEnum TemplateType { get; set; } = IfcPropertySetTemplateTypeEnum.PSET_OCCURRENCEDRIVEN;
        private string mApplicableEntities = "IfcElement";
        public string ApplicableEntities 
        {
            get { return mApplicableEntities; } 
            set { mApplicableEntities = value; } 
        }
        /// <summary>
        /// Getter-only, so JSON deserialization fills this existing list instead of replacing it.
        /// </summary>
        public List<SimplePropertyTemplate> PropertyTemplates { get; } = new List<SimplePropertyTemplate>();
        public PropertySetTemplate() { }
        public PropertySetTemplate(string name)
        {
            Name = name;
        }
        public PropertySetTemplate(string name, IEnumerable<SimplePropertyTemplate> properties)
        {
            Name = name;
            PropertyTemplates.AddRange(properties);
        }
        /// <summary>
        /// Only simple property templates are copied; other template kinds in HasPropertyTemplates
        /// are dropped.
        /// </summary>
        public PropertySetTemplate(IfcPropertySetTemplate ifcPropertySet) : this()
        {
            Name = ifcPropertySet.Name;
            this.Description = ifcPropertySet.Description;
            this.TemplateType = ifcPropertySet.TemplateType;
            this.ApplicableEntities = ifcPropertySet.ApplicableEntity;
            foreach (var ifcPropertyTemplate in ifcPropertySet.HasPropertyTemplates.Values.OfType<IfcSimplePropertyTemplate>())
            {
                PropertyTemplates.Add(new SimplePropertyTemplate(ifcPropertyTemplate));
            }
        }

        /// <summary>
        /// Builds the simple templates first, then the set around them, copying the description,
        /// template type and applicable entity across.
        /// </summary>
        public IfcPropertySetTemplate convertToIfc(DatabaseIfc db)
        {
         
            List<IfcSimplePropertyTemplate> ifcSimpleTemplates = PropertyTemplates.ConvertAll(x => x.convertToIfc(db));
            var ifcPropertyTemplate = new IfcPropertySetTemplate(Name, ifcSimpleTemplates);
            ifcPropertyTemplate.Description = Description;
            ifcPropertyTemplate.TemplateType = TemplateType;
            ifcPropertyTemplate.ApplicableEntity = this.ApplicableEntities;

            return ifcPropertyTemplate;
        }
        public bool ShouldSerializeSourceTemplateType()
        {
            return TemplateType != IfcPropertySetTemplateTypeEnum.NOTDEFINED;
        }
    }

    /// <summary>
    /// One property inside a set: its name, description, IFC measure type name and an optional
    /// unit.
    /// </summary>
    public class SimplePropertyTemplate
    {
        public string Name { get; set; }= "";

        public string Description { get; set; } = "";
        public string PrimaryMeasureType { get; set; } = "";
        /// <summary>
        /// Read back through UnitConverter, which picks the concrete unit class from the JSON Type
        /// field.
        /// </summary>
        [JsonConverter(typeof(UnitConverter))]
        public Unit ?PropertyUnit { get; set; }
 
        public SimplePropertyTemplate() { }
        public SimplePropertyTemplate(string name)
        {
            Name = name;
        }
        public SimplePropertyTemplate(string name, string primaryMeasureType)
        {
            Name = name;
            PrimaryMeasureType = primaryMeasureType;
        }
        /// <summary>
        /// Copies an IFC simple template. An SI unit is carried across by type, prefix and name; a
        /// conversion-based unit is kept only when its name parses to a CommonUnitName member such
        /// as foot. Any other unit leaves PropertyUnit null.
        /// </summary>
        public SimplePropertyTemplate(IfcSimplePropertyTemplate simplePropertyTemplate) : this()
        {
            Name = simplePropertyTemplate.Name;
            Description = simplePropertyTemplate.Description;
            PrimaryMeasureType = simplePropertyTemplate.PrimaryMeasureType;
            if (simplePropertyTemplate.PrimaryUnit!=null)
            {
                if (simplePropertyTemplate.PrimaryUnit is IfcSIUnit siUnit)
                {
                    PropertyUnit = new SIUnit(siUnit.UnitType, siUnit.Prefix, siUnit.Name);
                }
                else if (simplePropertyTemplate.PrimaryUnit is IfcConversionBasedUnit convUnit)
                {
                    if (Enum.TryParse(convUnit.Name, out IfcConversionBasedUnit.CommonUnitName convUnitName))
                    {
                        PropertyUnit = new ConversionBasedUnit(convUnitName);
                    }
                }
            }
        }
        /// <summary>
        /// A unit, when present, is created through the given database's factory; without one the
        /// IFC template carries no primary unit.
        /// </summary>
        public IfcSimplePropertyTemplate convertToIfc(DatabaseIfc db)
        {
            IfcSimplePropertyTemplate ifcSimpleTemplate = new IfcSimplePropertyTemplate(null, Name);
            ifcSimpleTemplate.Description = Description;
            ifcSimpleTemplate.PrimaryMeasureType = PrimaryMeasureType;
            if (PropertyUnit != null)
            {
                ifcSimpleTemplate.PrimaryUnit = PropertyUnit.IfcUnit(db);
            }
            return ifcSimpleTemplate;
        }
    }

    /// <summary>
    /// Base for units stored in JSON. Type is a read-only discriminator that is written with each
    /// unit and lets UnitConverter choose the subclass on reading.
    /// </summary>
    public abstract class Unit
    {
        public abstract string Type { get; }
        internal abstract IfcUnit IfcUnit(DatabaseIfc db); 
    }

    public class ConversionBasedUnit : Unit
    {
        public override string Type { get; } = "ConversionBasedUnit";
        [JsonConverter(typeof(StringEnumConverter))]
        public IfcConversionBasedUnit.CommonUnitName NamedUnit { get; set; }

        /// <summary>
        /// Parameterless construction, used when reading JSON, defaults to foot until a NamedUnit
        /// value overwrites it.
        /// </summary>
        public ConversionBasedUnit()
        {
            NamedUnit = IfcConversionBasedUnit.CommonUnitName.foot;
        }
        public ConversionBasedUnit(IfcConversionBasedUnit.CommonUnitName name)
        {
            NamedUnit = name;
        }

        internal override IfcUnit IfcUnit(DatabaseIfc db)
        {
            return db.Factory.ConversionUnit(NamedUnit);
        }
    }

    /// <summary>
    /// SI unit defaulting to a length unit in metres; Prefix has no initializer, so it takes the
    /// enum's default value.
    /// </summary>
    public class SIUnit : Unit
    {
        public override string Type { get; } = "SIUnit";
        [JsonConverter(typeof(StringEnumConverter))]
        public IfcUnitEnum UnitType { get; set; } = IfcUnitEnum.LENGTHUNIT;
        [JsonConverter(typeof(StringEnumConverter))]
        public IfcSIPrefix Prefix { get; set; } 
        [JsonConverter(typeof(StringEnumConverter))]
        public IfcSIUnitName Name { get; set; } = IfcSIUnitName.METRE;

 
        public SIUnit() { }
        public SIUnit(IfcUnitEnum unitType, IfcSIPrefix prefix, IfcSIUnitName name)
        {
            UnitType = unitType;
            Prefix = prefix;
            Name = name;
        }
        internal override IfcUnit IfcUnit(DatabaseIfc db)
        {
            return db.Factory.SIUnit(this.UnitType, this.Prefix, this.Name);
        }
    }

    /// <summary>
    /// Deserializes the abstract Unit by reading its Type field first; writing is left to the
    /// default serializer.
    /// </summary>
    public class UnitConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches only the abstract base exactly, so the ToObject calls for SIUnit and
            // ConversionBasedUnit below do not re-enter this converter.
            return objectType == typeof(Unit);
        }

        /// <summary>
        /// The Type value is compared case-insensitively, so siunit also selects SIUnit; any other
        /// value yields a null unit.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var item = JObject.Load(reader);
            var type = item["Type"].Value<string>();
            if (string.Compare(type, "SIUnit", true) == 0)
            {
                return item.ToObject<SIUnit>(serializer);
            }
            else if (string.Compare(type, "ConversionBasedUnit",true) == 0)
            {
                return item.ToObject<ConversionBasedUnit>(serializer);
            }
            return null;
        }

        /// <summary>
        /// Returning false makes Newtonsoft serialize units normally, which writes the Type
        /// property used on reading.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
        }
    }
}
