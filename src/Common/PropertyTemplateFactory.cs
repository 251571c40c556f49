/*
 * Builds a new IFC4 design-transfer database and project, then fills it with property set
 * templates taken from the open drawing. The sources are taken in a fixed order: drawing summary
 * and custom properties, reflected .NET properties and part data of civil objects, point
 * user-defined classifications, and property set definitions. Every set passes through
 * CreateOrFindPropertySetTemplate, which keys sets by name, so sources that use the same set name
 * merge into one template. Every property passes through AddTemplateToPropertySet, which replaces
 * a same-named property and records a CSV row under the new template's GlobalId.
 * ConvertToIfcTemplates then disposes empty sets and writes a header and one row for each
 * surviving property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using Db = Autodesk.AutoCAD.DatabaseServices.Database;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using CivilDocument = Autodesk.Civil.ApplicationServices.CivilDocument;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using DataType = Autodesk.Aec.PropertyData.DataType;
using BuiltInType = Autodesk.Aec.BuiltInType;
using CategoryAttribute = System.ComponentModel.CategoryAttribute;

namespace Civil3D_IFC.Common
{
    public class PropertyTemplateFactory
    {
        /// <summary>
        /// Set templates keyed by set name. Every source looks its set up here, so a name always
        /// maps to the first template created for it within this factory.
        /// </summary>
        private Dictionary<string, IfcPropertySetTemplate> mPropertySetTemplates = new Dictionary<string, IfcPropertySetTemplate>();
        /// <summary>
        /// CSV row fields keyed by property template GlobalId. When a property is replaced, the old
        /// template's row stays here but is never written, because only templates still held by a
        /// set are looked up.
        /// </summary>
        private Dictionary<string, List<string>> mCSVLines = new Dictionary<string, List<string>>();
        /// <summary>
        /// Full names of property types that reflection never turns into templates.
        /// </summary>
        private HashSet<string> mIgnoredPropertyTypes = new HashSet<string>(new List<string>() { "System.Object", "System.IntPtr" });

        /// <summary>
        /// Cache from a type's FullName to the public, readable, non-indexed properties that type
        /// itself declares and that survive the filters. It persists for the factory's lifetime.
        /// </summary>
        private Dictionary<string,List<PropertyInfo>> mTypeProperties = new Dictionary<string,List<PropertyInfo>>();
        /// <summary>
        /// Entries use the form "ShortTypeName:PropertyName", matching the key built in
        /// IdentifyProperties. The set is internal, so callers can add entries before properties
        /// are identified.
        /// </summary>
        internal HashSet<string> mIgnoredPropertyDescriptors = new HashSet<string>();

        internal PropertyTemplateFactory()
        {
            mIgnoredPropertyDescriptors.Add("Entity:IsReferencedSourceExisting");
            mIgnoredPropertyDescriptors.Add("CivilEntity:IsReferencedSourceExisting");
            mIgnoredPropertyDescriptors.Add("Curve:Area");
            mIgnoredPropertyDescriptors.Add("Curve:StartParam");
            mIgnoredPropertyDescriptors.Add("Curve:EndParam");
        }

        internal IfcProject ConvertToIfcTemplates(Document document, CivilDocument civilDocument, Transaction transaction, 
            ref List<string> csvLines)
        {
            // Templates are created in a fresh database and are not added to any existing export
            // model.
            DatabaseIfc db = new DatabaseIfc(ModelView.Ifc4DesignTransfer);
            Civil3DUtils.ConfigureIFCDatabase(db);
            string drawingPath = BaseFactory.DrawingPath(document);
            // The project takes the drawing's file name without its extension as its name.
            IfcProject project = new IfcProject(db, Path.GetFileNameWithoutExtension(drawingPath));
            // Drawing properties and property set definitions are read from the active document's
            // database.
            Db database = AcApp.DocumentManager.MdiActiveDocument.Database;
            // This order matters. A later source that adds a property with an existing name to the
            // same set replaces it, so property set definitions override user-defined point
            // properties, which override object properties.
            ExtractDrawingPropertyTemplates(project, database);
            ExtractObjectTemplates(project, civilDocument, document, transaction);

            // Each point user-defined classification becomes a set named after the classification,
            // holding one template per UDP.
            foreach (UDPClassification udpc in civilDocument.PointUDPClassifications)
            {
                IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, udpc.Name);
                foreach (UDP udp in udpc.UDPs)
                {
                    string name = udp.Name;
                    IfcSimplePropertyTemplate propertyTemplate = new IfcSimplePropertyTemplate(db, name);
                    // The measure type comes from the UDP subtype. A UDP of any other subtype gets
                    // a template with no measure type.
                    if (udp is UDPString)
                        propertyTemplate.PrimaryMeasureType = "IfcLabel";
                    else if (udp is UDPBoolean)
                        propertyTemplate.PrimaryMeasureType = "IfcBoolean";
                    else if (udp is UDPInteger)
                        propertyTemplate.PrimaryMeasureType = "IfcInteger";
                    else if (udp is UDPDouble udpdouble)
                    {
                        // Doubles default to IfcReal and are refined only for distance or area
                        // data, for example a Distance double becomes IfcLengthMeasure.
                        propertyTemplate.PrimaryMeasureType = "IfcReal";
                        if (udpdouble.DataType == AttributeTypeInfoDoubleDataType.Distance)
                            propertyTemplate.PrimaryMeasureType = "IfcLengthMeasure";
                        else if (udpdouble.DataType == AttributeTypeInfoDoubleDataType.Area)
                            propertyTemplate.PrimaryMeasureType = "IfcAreaMeasure";
                    }
                    else if (udp is UDPEnumeration udpenum)
                    {
                        // Enumerations are marked as enumerated values. Enumerators are attached
                        // only when the UDP returns at least one value, so an empty or null list
                        // leaves the template without them.
                        propertyTemplate.TemplateType = IfcSimplePropertyTemplateTypeEnum.P_ENUMERATEDVALUE;
                        string[] enumValues = udpenum.GetEnumValues();
                        if (enumValues != null && enumValues.Length > 0)
                        {
                            List<IfcLabel> list = enumValues.Select(x => new IfcLabel(x)).ToList();
                            propertyTemplate.Enumerators = new IfcPropertyEnumeration(db, udpenum.Name, list.Cast<IfcValue>());
                        }
                    }
                    AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.UserDefined);
                }
            }

            // Each property set definition in use is opened read-only through the caller's
            // transaction, so that transaction must still be open.
            DictionaryPropertySetDefinitions definitions = new DictionaryPropertySetDefinitions(database);
            foreach (string name in definitions.NamesInUse)
            {
                PropertySetDefinition propertySetDefinition =
                    (transaction.GetObject(definitions.GetAt(name), OpenMode.ForRead) as PropertySetDefinition);
                IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, propertySetDefinition.Name);
                // An empty description leaves whatever description the set already has, for
                // example from an earlier source with the same name.
                if (!string.IsNullOrEmpty(propertySetDefinition.Description))
                {
                    propertySetTemplate.Description = propertySetDefinition.Description;
                }

                foreach (PropertyDefinition propertyDefinition in propertySetDefinition.Definitions)
                {
                    // Hidden properties and those whose names start with "Ifc::" are skipped.
                    if (!propertyDefinition.IsVisible || propertyDefinition.Name.StartsWith("Ifc::"))
                        continue;

                    IfcSimplePropertyTemplate propertyTemplate = convertToTemplate(db, propertyDefinition);
                    AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.PropertySet);
                }
            }

            // The header's six columns match the six fields that AddTemplateToPropertySet records.
            csvLines.Add("IfcPropertySet Name,IfcProperty Name,Active,Source,Group,Civil 3D Name");

            foreach (IfcPropertySetTemplate propertySetTemplate in mPropertySetTemplates.Values)
            {
                // A set with no properties is disposed and left out of the CSV, for example
                // Custom_Properties when the drawing has no custom keys. It still remains in
                // mPropertySetTemplates.
                if (propertySetTemplate.HasPropertyTemplates.Count == 0)
                {
                    propertySetTemplate.Dispose(true);
                    continue;
                }

                foreach (IfcPropertyTemplate propertyTemplate in propertySetTemplate.HasPropertyTemplates.Values)
                {
                    // Only property templates that have a recorded row are written, one line each,
                    // grouped by set in dictionary order.
                    if (mCSVLines.TryGetValue(propertyTemplate.GlobalId, out List<string> list))
                    {
                        // Inner quotes are doubled and fields containing a comma or a quote are
                        // quoted; a"b,c becomes "a""b,c".
                        string csvLine = string.Join(
                            ",",
                            list
                                .Select(x => x.Replace("\"", "\"\""))
                                .Select(x => x.IndexOf(',') >= 0 || x.IndexOf('"') >= 0 ? "\"" + x + "\"" : x)
                            );
                        csvLines.Add(csvLine);
                    }
                }
            }

            return project;
        }

        private void ExtractDrawingPropertyTemplates(IfcProject project, Db database)
        {
            DatabaseIfc db = project.Database;
            // The Summary set starts with six label properties taken from the drawing's summary
            // information. Its applicable entity is changed from the IfcElement default to
            // IfcProject.
            IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, "Summary");
            propertySetTemplate.ApplicableEntity = "IfcProject";

            IfcSimplePropertyTemplate propertyTemplate = new IfcSimplePropertyTemplate(db, "Title");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            propertyTemplate = new IfcSimplePropertyTemplate(db, "Subject");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            propertyTemplate = new IfcSimplePropertyTemplate(db, "Author");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            propertyTemplate = new IfcSimplePropertyTemplate(db, "Keywords");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            propertyTemplate = new IfcSimplePropertyTemplate(db, "Comments");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            propertyTemplate = new IfcSimplePropertyTemplate(db, "HyperlinkBase");
            propertyTemplate.PrimaryMeasureType = "IfcLabel";
            AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);

            // Each key of the custom property table becomes one label template. Values are not
            // read here, only names.
            DatabaseSummaryInfoBuilder dsib = new DatabaseSummaryInfoBuilder(database.SummaryInfo);
            System.Collections.IDictionary keyPairs = dsib.CustomPropertyTable;

            propertySetTemplate = CreateOrFindPropertySetTemplate(project, "Custom_Properties");
            propertySetTemplate.ApplicableEntity = "IfcProject";

            foreach (string key in keyPairs.Keys)
            {
                propertyTemplate = new IfcSimplePropertyTemplate(db, key);
                propertyTemplate.PrimaryMeasureType = "IfcLabel";
                AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.DrawingProperties);
            }
        }

        private void ExtractObjectTemplates(IfcProject project, CivilDocument civilDocument, Document document, Transaction transaction)
        {
            OpenMode mode = OpenMode.ForRead;
            // Objects are collected read-only, so this pass only reads the drawing.
            Exporter.CivilObjectCollections civilCollections = new Exporter.CivilObjectCollections(civilDocument, document, transaction, mode);

            // Points, surfaces, gravity network structures and pipes, then pressure fittings,
            // pipes and appurtenances are visited in that order. Because of the per-type cache,
            // the first entity of each runtime type decides which reflected properties get
            // templates.
            foreach (CogoPoint cogoPoint in civilCollections.mCogoPoints)
            {
                IdentifyPropertyTemplates(project, cogoPoint);
            }
            foreach (Surface surface in civilCollections.mSurfaces)
            {
                IdentifyPropertyTemplates(project, surface);
            }
            foreach (PipeNetworkWrapper pipeNetwork in civilCollections.mPipeNetworks.Values)
            {
                foreach (Structure structure in pipeNetwork.mStructures)
                {
                    IdentifyPropertyTemplates(project, structure);
                }
                foreach (Pipe pipe in pipeNetwork.mPipes)
                {
                    IdentifyPropertyTemplates(project, pipe);
                }
            }
            foreach (PressurePipeNetworkWrapper pressurepipeNetwork in civilCollections.mPressurePipeNetworks.Values)
            {
                foreach (PressureFitting fitting in pressurepipeNetwork.mFittings)
                {
                    IdentifyPropertyTemplates(project, fitting);
                }
                foreach (PressurePipe pipe in pressurepipeNetwork.mPipes)
                {
                    IdentifyPropertyTemplates(project, pipe);
                }
                foreach (PressureAppurtenance appurtenance in pressurepipeNetwork.mAppurtenances)
                {
                    IdentifyPropertyTemplates(project, appurtenance);
                }
            }
        }

        private void AddTemplateToPropertySet(IfcPropertySetTemplate propertySetTemplate, IfcPropertyTemplate propertyTemplate, PropertySource source)
        {
            // An existing property with the same name is disposed before the new one is added, so
            // the last source wins within a set.
            if (propertySetTemplate.HasPropertyTemplates.TryGetValue(propertyTemplate.Name, out IfcPropertyTemplate ift))
            {
                ift.Dispose(false);
            }

            propertySetTemplate.AddPropertyTemplate(propertyTemplate);

            // Row fields: set name, property name, active flag, source, group and Civil 3D name.
            // The group repeats the set name and the Civil 3D name repeats the property name.
            var list = new List<string>()
            {
                propertySetTemplate.Name,
                propertyTemplate.Name,
                "TRUE",
                source.ToString(),
                propertySetTemplate.Name,
                propertyTemplate.Name
            };
            // Keyed by the new template's GlobalId, which is the key that ConvertToIfcTemplates
            // looks up.
            mCSVLines[propertyTemplate.GlobalId] = list;
        }

        private IfcSimplePropertyTemplate convertToTemplate(DatabaseIfc db, PropertyDefinition propertyDefinition)
        {
            // The first mapping uses only the data type. Other data types, such as text, get no
            // measure type from this step.
            IfcSimplePropertyTemplate propertyTemplate = new IfcSimplePropertyTemplate(db, propertyDefinition.Name);

            // basic types are only telling us the "host basis unit" which is not of any use
            if (propertyDefinition.DataType == DataType.Integer)
                propertyTemplate.PrimaryMeasureType = "IfcInteger";
            else if (propertyDefinition.DataType == DataType.Real)
                propertyTemplate.PrimaryMeasureType = "IfcReal";
            else if (propertyDefinition.DataType == DataType.TrueFalse)
                propertyTemplate.PrimaryMeasureType = "IfcBoolean";

            // if the property is of unit type then we can be more specific
            try
            {
                // A unit type overrides the data-type mapping. For example, a Real with a Distance
                // unit becomes IfcLengthMeasure, Currency becomes IfcReal, and any unlisted unit
                // type falls back to IfcReal. If accessing the unit type throws, the data-type
                // result is kept.
                UnitType unitType = propertyDefinition.UnitType;
                if (unitType != null)
                {
                    if (unitType.Type == BuiltInType.Currency)
                        propertyTemplate.PrimaryMeasureType = "IfcReal";
                    else if (unitType.Type == BuiltInType.Mass)
                        propertyTemplate.PrimaryMeasureType = "IfcMassMeasure";
                    else if (unitType.Type == BuiltInType.Distance)
                        propertyTemplate.PrimaryMeasureType = "IfcLengthMeasure";
                    else if (unitType.Type == BuiltInType.Time)
                        propertyTemplate.PrimaryMeasureType = "IfcTimeMeasure";
                    else if (unitType.Type == BuiltInType.Temperature)
                        propertyTemplate.PrimaryMeasureType = "IfcThermodynamicTemperatureMeasure";
                    else if (unitType.Type == BuiltInType.ElectricalCurrent)
                        propertyTemplate.PrimaryMeasureType = "IfcElectricCurrentMeasure";
                    else if (unitType.Type == BuiltInType.Angle)
                        propertyTemplate.PrimaryMeasureType = "IfcPlaneAngleMeasure";
                    else if (unitType.Type == BuiltInType.AngularVelocity)
                        propertyTemplate.PrimaryMeasureType = "IfcFrequencyMeasure";
                    else if (unitType.Type == BuiltInType.Force)
                        propertyTemplate.PrimaryMeasureType = "IfcForceMeasure";
                    else if (unitType.Type == BuiltInType.Energy)
                        propertyTemplate.PrimaryMeasureType = "IfcEnergyMeasure";
                    else if (unitType.Type == BuiltInType.Pressure)
                        propertyTemplate.PrimaryMeasureType = "IfcPressureMeasure";
                    else if (unitType.Type == BuiltInType.Power)
                        propertyTemplate.PrimaryMeasureType = "IfcPowerMeasure";
                    else if (unitType.Type == BuiltInType.Illumination)
                        propertyTemplate.PrimaryMeasureType = "IfcIlluminanceMeasure";
                    else if (unitType.Type == BuiltInType.Area)
                        propertyTemplate.PrimaryMeasureType = "IfcAreaMeasure";
                    else if (unitType.Type == BuiltInType.Volume)
                        propertyTemplate.PrimaryMeasureType = "IfcVolumeMeasure";
                    else if (unitType.Type == BuiltInType.Density)
                        propertyTemplate.PrimaryMeasureType = "IfcMassDensityMeasure";

                    else if (unitType.Type == BuiltInType.ForcePerUnitLength)
                        propertyTemplate.PrimaryMeasureType = "IfcLinearForceMeasure";
                    else if (unitType.Type == BuiltInType.PressurePerUnitLength)
                        propertyTemplate.PrimaryMeasureType = "IfcPlanarForceMeasure";
                    else if (unitType.Type == BuiltInType.LinearVelocity)
                        propertyTemplate.PrimaryMeasureType = "IfcLinearVelocityMeasure";
                    else if (unitType.Type == BuiltInType.VolumeFlow)
                        propertyTemplate.PrimaryMeasureType = "IfcVolumetricFlowRateMeasure";

                    else if (unitType.Type == BuiltInType.Moments)
                        propertyTemplate.PrimaryMeasureType = "IfcTorqueMeasure";
                    else if (unitType.Type == BuiltInType.PressurePerUnitLength)
                        propertyTemplate.PrimaryMeasureType = "IfcPlanarForceMeasure";

                    else if (unitType.Type == BuiltInType.Acceleration)
                        propertyTemplate.PrimaryMeasureType = "IfcAccelerationMeasure";


                    else
                        propertyTemplate.PrimaryMeasureType = "IfcReal";
                }
            }
            catch { }

            return propertyTemplate;
        }

        private IfcPropertySetTemplate CreateOrFindPropertySetTemplate(IfcProject project, string name)
        {
            if (mPropertySetTemplates.TryGetValue(name, out IfcPropertySetTemplate ips))
            {
                return ips;
            }

            // A new set defaults to IfcElement as its applicable entity and is declared on the
            // project. Callers may change the applicable entity afterwards, as the drawing sets
            // do.
            IfcPropertySetTemplate propertySetTemplate = new IfcPropertySetTemplate(project.Database, name);
            mPropertySetTemplates[name] = propertySetTemplate;
            propertySetTemplate.ApplicableEntity = "IfcElement";
            project.AddDeclared(propertySetTemplate);
            return propertySetTemplate;
        }

        internal void IdentifyPropertyTemplates(IfcProject project, Entity entity)
        {
            DatabaseIfc db = project.Database;
            // Part data fields all go into one "Part Data" set. A field for which createProperty
            // returns null, or whose access throws, is skipped on its own without stopping the
            // loop.
            if (entity is Part p) // PartData isn't a dictionary
            {
                PartDataField[] fields = p.PartData.GetAllDataFields();
                string propertySetName = "Part Data";
                IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, propertySetName);

                foreach (PartDataField field in fields)
                {
                    try
                    {
                        string description = field.Description;
                        object value = field.Value;
                        string unit = field.Units;

                        PropertyCivil3D property = PropertyCivil3D.createProperty(Common.PropertySource.PartData, propertySetName, description, db, value, unit);
                        if (property == null)
                            continue;

                        IfcSimplePropertyTemplate propertyTemplate = property.convertToTemplate(db);
                        AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.PartData);
                    }
                    catch { }
                }
            }
            else if (entity is PressurePart pp)
            {
                // Pressure parts can have null part data, in which case only the reflected
                // properties below are gathered. Each property id is read and converted with an
                // empty unit string.
                PressureNetworkPartData partData = pp.PartData;
                if (partData != null)
                {
                    string propertySetName = "Part Data";
                    IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, propertySetName);

                    uint[] propIds = partData.GetAllPropertyIds();

                    foreach (uint id in propIds)
                    {
                        PressurePartProperty partProperty = partData.GetProperty(id);
                        string description = partProperty.DisplayName;
                        object value = partProperty.Value;
                        string unit = ""; // the appropriate unit prefix is not known

                        PropertyCivil3D property = PropertyCivil3D.createProperty(Common.PropertySource.PartData, propertySetName, description, db, value, unit);
                        if (property == null)
                            continue;
                        IfcSimplePropertyTemplate propertyTemplate = property.convertToTemplate(db);
                        AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.PartData);
                    }
                }
            }

            // Reflection properties depend only on the runtime type, so each type is processed
            // once, and again for an entity with a style, whose StyleName an earlier entity without
            // one left out. IdentifyProperties fills the cache for the whole hierarchy.
            Type type = entity.GetType();
            // For example, the first Pipe fills the cache and the next Pipe returns here. The
            // exception is a civil entity with a non-null StyleId, which is reprocessed so that
            // StyleName can be added.
            if (mTypeProperties.ContainsKey(type.FullName) && !(entity is Autodesk.Civil.DatabaseServices.Entity ce && ce.StyleId != ObjectId.Null))
                return;

            // Part data handling above runs for every entity, but reflected properties run only
            // for the first entity of each type or for styled entities.
            var propertyInfos = IdentifyProperties(entity);

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                // Values are read from this entity. A property whose value is null here yields no
                // template for the type, because later entities of the same type are normally
                // skipped.
                PropertyCivil3D property = convert(entity, propertyInfo);
                if (property == null)
                    continue;
                IfcPropertySetTemplate propertySetTemplate = CreateOrFindPropertySetTemplate(project, property.PropertySetName);
                // Unlike part data, reflected properties never replace an existing template in the
                // set. This keeps the first one and creates no CSV row for the duplicate.
                if (propertySetTemplate.HasPropertyTemplates.ContainsKey(property.PropertyName))
                    continue;

                IfcSimplePropertyTemplate propertyTemplate = property.convertToTemplate(db);
                AddTemplateToPropertySet(propertySetTemplate, propertyTemplate, PropertySource.General);
            }
        }

        internal List<PropertyInfo> IdentifyProperties(Entity entity)
        {
            List<Type> types = new List<Type>();
            // Walks from the runtime type up to System.Object, most derived first.
            for (Type type = entity.GetType(); type != null; type = type.BaseType)
            {
                types.Add(type);
            }

            HashSet<string> names = new HashSet<string>();
            HashSet<string> ignored_names = new HashSet<string>();
            ignored_names.Add("IsEditable");
            // StyleName is excluded per call, not in the cache, so a styled entity of a cached
            // type still gets it.
            if (entity is Autodesk.Civil.DatabaseServices.Entity ce && ce.StyleId == ObjectId.Null)
            {
                ignored_names.Add("StyleName");
            }

            List<PropertyInfo> list = new List<PropertyInfo>();

            foreach (Type type in types)
            {
                string name = type.Name;
                string typeName = type.FullName;

                List<PropertyInfo> propertyInfos = new List<PropertyInfo>();
                // The list assigned above is replaced by either the cached list or a new one.
                if (!mTypeProperties.TryGetValue(typeName, out propertyInfos))
                {
                    propertyInfos = new List<PropertyInfo>();
                    // DeclaredOnly means each level contributes only its own properties. The walk
                    // over base types supplies the inherited ones.
                    var piArray = type.GetProperties(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public);
                    foreach (PropertyInfo propertyInfo in piArray)
                    {
                        try
                        {
                            // filter for readable properties
                            if (!propertyInfo.CanRead)
                                continue;

                            // filter any index properties
                            ParameterInfo[] indexParameters = propertyInfo.GetIndexParameters();
                            if (indexParameters != null && indexParameters.Length > 0)
                                continue;

                            Type propertyType = propertyInfo.PropertyType;
                            if (propertyType == null)
                                continue;
                                
                            // filter for cad specific Autodesk types
                            if (propertyType.FullName.StartsWith("Autodesk."))
                                continue;

                            // filter for the identified properties
                            string key = name + ":" + propertyInfo.Name;
                            if (mIgnoredPropertyDescriptors.Contains(key))
                                continue;

                            if (mIgnoredPropertyTypes.Contains(propertyType.FullName))
                                continue;

                            propertyInfos.Add(propertyInfo);
                        }
                        catch { }
                    }
                    // Types are cached even when no property survives, so they are not reflected
                    // again.
                    mTypeProperties[typeName] = propertyInfos;
                }

                
                // Names are sorted within each level. Because levels run most derived first, the
                // derived declaration wins when a base type declares the same name, and the names
                // set drops the base one.
                foreach (PropertyInfo propertyInfo in propertyInfos.OrderBy(x => x.Name))
                {
                    if (ignored_names.Contains(propertyInfo.Name))
                        continue;
                    if (names.Add(propertyInfo.Name))
                        list.Add(propertyInfo);
                }
            }

            return list;
        }

        internal PropertyCivil3D convert(Entity entity, PropertyInfo propertyInfo)
        {
            try
            {
                string propertySetName = "";
                // The set name comes from the property's own Category attribute, not an inherited
                // one. A missing or empty category puts the property in "Properties".
                object[] objArray = propertyInfo.GetCustomAttributes(typeof(CategoryAttribute), false);
                if (objArray != null && objArray.Length != 0)
                {
                    CategoryAttribute categoryAttribute = objArray[0] as CategoryAttribute;
                    if (categoryAttribute != null)
                        propertySetName = categoryAttribute.Category;
                }
                string propertyName = propertyInfo.Name;

                if (string.IsNullOrEmpty(propertySetName))
                    propertySetName = "Properties";

                // A getter that throws is caught and yields null, as does a null value.
                object propertyValue = propertyInfo.GetValue(entity);
                if (propertyValue != null)
                {
                    IfcValue value = null;
                    // Integral types become IfcInteger and float or double become IfcReal. A ulong
                    // above long.MaxValue wraps to a negative number when cast to long in an
                    // unchecked context. Anything else, such as enums or strings, becomes an
                    // IfcLabel of its ToString text.
                    if (propertyValue is bool b)
                        value = new IfcBoolean(b);
                    else if (propertyValue is short s)
                        value = new IfcInteger(s);
                    else if (propertyValue is ushort us)
                        value = new IfcInteger(us);
                    else if (propertyValue is int i)
                        value = new IfcInteger(i);
                    else if (propertyValue is uint ui)
                        value = new IfcInteger((long)ui);
                    else if (propertyValue is long l)
                        value = new IfcInteger(l);
                    else if (propertyValue is ulong ul)
                        value = new IfcInteger((long)ul);
                    else if (propertyValue is float f)
                        value = new IfcReal(f);
                    else if (propertyValue is double d)
                        value = new IfcReal(d);
                    else
                        value = new IfcLabel(propertyValue.ToString());

                    // Reflected properties are always tagged with the General source.
                    return new PropertyCivil3D(PropertySource.General, propertyName, propertySetName, value);
                }
            }
            catch (System.Exception) { }

            return null;
        }
    }
}
