/*
 * Ties a named AEC property set definition in the drawing to the values one kind of IFC data
 * writes onto objects. A subclass supplies CreateProperties, which builds the property definitions
 * only when the set definition is first created, and SetProperties, which fills a set on an
 * object. Initialize must run first, since it fills the ObjectId that
 * BaseFactory.SetExtendedProperties uses to attach the set. The protected helpers read and write
 * properties by name and swallow any failure. ExtendedPropertiesFileIfc records facts about the
 * source IFC file once, then stamps them on each set it is given.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Civil3D_IFC.Common
{
    public abstract class ExtendedPropertiesIFC 
    {
        protected abstract void CreateProperties(Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition pset);
        internal abstract void SetProperties(GeometryGym.Ifc.IfcObject obj,
            Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, BaseFactory factory);
        /// <summary>
        /// Gives new set and property definitions their database defaults.
        /// </summary>
        private Database mDatabase { get; }

        internal string Name { get; private set; }
        internal string Description { get; private set; }
        /// <summary>
        /// Holds a default id until Initialize reads it from the definitions dictionary.
        /// </summary>
        internal Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId { get; private set; }
        protected ExtendedPropertiesIFC(string name, string description, Database database)
        {
            mDatabase = database;
            Name = name;
            Description = description;
        }
        /// <summary>
        /// A definition is made only when none exists under Name. An existing one is reused as it
        /// is, without calling CreateProperties, so properties it lacks are not added. A new one is
        /// given its description and properties, stored in the dictionary, and registered with the
        /// transaction so it commits or aborts with it.
        /// </summary>
        protected void Initialize(DictionaryPropertySetDefinitions definitions, Transaction transaction)
        {
            Database db = mDatabase;
            if (!definitions.Has(Name, transaction))
            {
                Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition definition= CreatePropertySet(db, Description);
                CreateProperties(definition);
                definitions.AddNewRecord(Name, definition);
                transaction.AddNewlyCreatedDBObject(definition, true);
            }
            ObjectId = definitions.GetAt(Name);
        }
        /// <summary>
        /// Applies the database's standard settings and defaults before setting the description.
        /// </summary>
        private Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition CreatePropertySet(Database db, string description)
        {
            Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition propDef = new Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition();
            propDef.SetToStandard(db);
            propDef.SubSetDatabaseDefaults(db);
            propDef.Description = description;
            return propDef;
        }
        /// <summary>
        /// A null defaultData leaves the definition's own default in place. The new definition is
        /// added to pset, and is returned so the caller can adjust it.
        /// </summary>
        protected PropertyDefinition CreatePropertyDefinition(string name, Autodesk.Aec.PropertyData.DataType propertyType, object defaultData,
            Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition pset)
        {
            Database db = mDatabase;
            Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition propertyDef = new Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition();
            propertyDef.SetToStandard(db);
            propertyDef.SubSetDatabaseDefaults(db);
            propertyDef.Name = name;
            propertyDef.DataType = propertyType;
            if (defaultData != null)
                propertyDef.DefaultData = defaultData;
            pset.Definitions.Add(propertyDef);
            return propertyDef;
        }
        /// <summary>
        /// Each setter maps the name to a property id and writes only when it is non-negative. Any
        /// exception is swallowed, so an unknown name or rejected value leaves the set unchanged.
        /// </summary>
        protected void SetPropertyString(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string name, string value)
        {
            try
            {
                int index = pset.PropertyNameToId(name);
                if (index >= 0)
                    pset.SetAt(index, value);
            }
            catch { }
        }
        protected void SetPropertyBoolean(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string name, bool value)
        {
            try
            {
                int index = pset.PropertyNameToId(name);
                if (index >= 0)
                    pset.SetAt(index, value);
            }
            catch { }
        }
        protected void SetPropertyInteger(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string name, int value)
        {
            try
            {
                int index = pset.PropertyNameToId(name);
                if (index >= 0)
                    pset.SetAt(index, value);
            }
            catch { }
        }
        protected void SetPropertyDouble(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string name, double value)
        {
            try
            {
                int index = pset.PropertyNameToId(name);
                if (index >= 0)
                    pset.SetAt(index, value);
            }
            catch { }
        }
        /// <summary>
        /// Values are joined with ';', for example ["a","b"] gives "a;b"; a null list throws inside
        /// the try and nothing is written.
        /// </summary>
        protected void SetPropertyDelimitedStrings(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string name, List<string> values)
        {
            try
            {
                int index = pset.PropertyNameToId(name);
                string combined = string.Join(";", values);
                if (index >= 0)
                    pset.SetAt(index, combined);
            }
            catch { }
        }
        /// <summary>
        /// Never returns null. A 22-character value, the length of an IFC GlobalId, is returned as
        /// one id. Any other value is split on ';' and only parts of exactly 22 characters are
        /// kept: for example "x;" followed by one 22-character id gives a list of one. A missing
        /// property, a null value or any exception gives an empty list.
        /// </summary>
        protected static List<string> TryGetGlobalIds(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string propertyName)
        {
            try
            {
                int index = pset.PropertyNameToId(propertyName);
                if (index >= 0)
                {
                    object value = pset.GetAt(index);
                    if (value != null)
                    {
                        string text = value.ToString();
                        if (text.Length == 22)
                            return new List<string> { text };
                        string[] ids = text.Split(';');
                        List<string> list = new List<string>();
                        foreach (string gid in ids)
                        {
                            if (gid.Length == 22)
                                list.Add(gid);
                        }
                        return list;
                    }
                }
            }
            catch { }
            return new List<string>();
        }
        /// <summary>
        /// Gives null unless the value's text is exactly 22 characters long; a missing property or
        /// any exception also gives null.
        /// </summary>
        protected static string TryGetGlobalId(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string propertyName)
        {
            try
            {
                int index = pset.PropertyNameToId(propertyName);
                if (index >= 0)
                {
                    object value = pset.GetAt(index);
                    if (value != null)
                    {
                        string globalId = value.ToString();
                        if (globalId.Length == 22)
                            return globalId;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns the text of any non-null value; a missing property or any exception gives null.
        /// </summary>
        protected static string TryGetString(Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, string propertyName)
        {
            try
            {
                int index = pset.PropertyNameToId(propertyName);
                if (index >= 0)
                {
                    object value = pset.GetAt(index);
                    if (value != null)
                        return value.ToString();
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Writes the "Source IFC File" set, whose five text properties describe the IFC file and when
    /// it was read.
    /// </summary>
    internal class ExtendedPropertiesFileIfc : ExtendedPropertiesIFC
    {
        private const string mNamePset = "Source IFC File";
        private const string mName_IfcFileName = "IFC::File Name";
        private const string mName_IfcFilePath = "IFC::File Path";
        private const string mName_IfcImportDateEvent = "IFC::Import Date Event";
        private const string mName_IfcFileCreationTime = "IFC::Creation Date";
        private const string mName_IfcFileOriginatingSystem = "IFC::Originating System";
        private string mSourceFileName = "";
        private string mSourceFilePath = "";
        private string mEventTimeStamp = "";
        private string mFileCreationTime = "";
        private string mFileOriginatingSystem = "";

        /// <summary>
        /// Initialize runs first so the set definition exists. The import time is taken once here,
        /// so every object stamped by one instance gets the same value. The source path is split
        /// into file name and folder, a creation time of DateTime.MinValue is left empty, and the
        /// originating system is copied as given.
        /// </summary>
        internal ExtendedPropertiesFileIfc(GeometryGym.Ifc.DatabaseIfc db, Database database, DictionaryPropertySetDefinitions definitions, Transaction transaction) 
            : base(mNamePset, "Ifc File Properties", database)
        {
            Initialize(definitions, transaction);
            mEventTimeStamp = GeometryGym.Ifc.IfcDateTime.FormatSTEP(DateTime.Now);
            if (!string.IsNullOrEmpty(db.SourceFilePath))
            {
                mSourceFileName = Path.GetFileName(db.SourceFilePath);
                mSourceFilePath = Path.GetDirectoryName(db.SourceFilePath);
            }
            if (db.OriginatingFileInformation != null)
            {
                if (db.OriginatingFileInformation.TimeStamp != DateTime.MinValue)
                    mFileCreationTime = GeometryGym.Ifc.IfcDateTime.FormatSTEP(db.OriginatingFileInformation.TimeStamp);
                mFileOriginatingSystem = db.OriginatingFileInformation.OriginatingSystem;
            }
        }
        /// <summary>
        /// Every property is Text with an empty default, so dates are stored as STEP-formatted
        /// strings.
        /// </summary>
        protected override void CreateProperties(Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition pset)
        {
            CreatePropertyDefinition(mName_IfcFileName, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
            CreatePropertyDefinition(mName_IfcFilePath, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
            CreatePropertyDefinition(mName_IfcFileCreationTime, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
            CreatePropertyDefinition(mName_IfcFileOriginatingSystem, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
            CreatePropertyDefinition(mName_IfcImportDateEvent, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
        }
        /// <summary>
        /// The import time is always written. The other four properties are written only when
        /// known, so a set keeps its earlier values for anything this file lacks.
        /// </summary>
        internal override void SetProperties(GeometryGym.Ifc.IfcObject obj, Autodesk.Aec.PropertyData.DatabaseServices.PropertySet pset, BaseFactory factory)
        {
            SetPropertyString(pset, mName_IfcImportDateEvent, mEventTimeStamp);
            if (!string.IsNullOrEmpty(mSourceFilePath))
                SetPropertyString(pset, mName_IfcFilePath, mSourceFilePath);
            if (!string.IsNullOrEmpty(mSourceFileName))
                SetPropertyString(pset, mName_IfcFileName, mSourceFileName);
            if (!string.IsNullOrEmpty(mFileCreationTime))
                SetPropertyString(pset, mName_IfcFileCreationTime, mFileCreationTime);
            if (!string.IsNullOrEmpty(mFileOriginatingSystem))
                SetPropertyString(pset, mName_IfcFileOriginatingSystem, mFileOriginatingSystem);
        }
    }
}
