// Stand-in for the CAD host's API: property data (property set definitions in the drawing's dictionary, property sets attached to objects, their values).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Integer, Real, Text, TrueFalse, AutoIncrement, AlphaIncrement, List, Graphic }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    /// <summary>One property of a property set definition (persisted inside its definition).</summary>
    public class PropertyDefinition
    {
        public PropertyDefinition() { }
        [JsonProperty] public int Id { get; internal set; }
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
        [JsonProperty] public DataType DataType { get; set; } = DataType.Text;
        [JsonProperty] object mDefaultData;
        [JsonProperty] public bool IsVisible { get; set; } = true;
        /// <summary>An automatic property takes its value from the object's public property of this name.</summary>
        [JsonProperty] public string AutomaticSource { get; set; } = "";
        [JsonProperty] public ObjectId FormatId { get; set; }
        [JsonProperty] public ObjectId ListDefinitionId { get; set; }
        [JsonProperty] public UnitType UnitType { get; set; }

        public object DefaultData { get => Coerce(mDefaultData, DataType); set => mDefaultData = value; }
        public bool Automatic => !string.IsNullOrEmpty(AutomaticSource);

        public void SetToStandard(Database db)
        {
            DataType = DataType.Text; mDefaultData = null; IsVisible = true; AutomaticSource = ""; UnitType = null;
            FormatId = ObjectId.Null; ListDefinitionId = ObjectId.Null;
        }
        public void SubSetDatabaseDefaults(Database db) { }

        /// <summary>The value of an automatic property for the object (its public property named AutomaticSource).</summary>
        public object Value(DBObject obj, ObjectIdCollection ids)
        {
            if (!Automatic || obj == null) return null;
            if (string.Equals(AutomaticSource, "Handle", StringComparison.OrdinalIgnoreCase)) return obj.Handle.ToString();
            var p = obj.GetType().GetProperty(AutomaticSource);
            return p == null ? null : Coerce(p.GetValue(obj), DataType);
        }

        /// <summary>A value converted to the data type (values read from a drawing file come back as long/double/string).</summary>
        internal static object Coerce(object value, DataType type)
        {
            if (value == null) return null;
            switch (type)
            {
                case DataType.Integer:
                case DataType.AutoIncrement: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case DataType.Real: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DataType.TrueFalse: return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public class PropertyDefinitionCollection : ItemList<PropertyDefinition>
    {
        internal PropertyDefinitionCollection(List<PropertyDefinition> items) : base(items) { }
        /// <summary>Adds a property; it gets the next free id.</summary>
        public int Add(PropertyDefinition definition)
        {
            definition.Id = Items.Count == 0 ? 1 : Items.Max(d => d.Id) + 1;
            Items.Add(definition);
            return Items.Count - 1;
        }
    }

    /// <summary>A property set definition: its properties and the classes it applies to.</summary>
    public class PropertySetDefinition : DBObject
    {
        public PropertySetDefinition() { }
        [JsonProperty] public string Name { get; internal set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
        [JsonProperty] public bool AppliesToAll { get; set; } = true;
        [JsonProperty] List<string> mAppliesToFilter = new List<string>();
        [JsonProperty] List<PropertyDefinition> mDefinitions = new List<PropertyDefinition>();

        public PropertyDefinitionCollection Definitions => new PropertyDefinitionCollection(mDefinitions);

        public void SetToStandard(Database db) { AppliesToAll = true; mAppliesToFilter.Clear(); }
        public void SubSetDatabaseDefaults(Database db) { }

        /// <summary>True when the definition applies to the object (all objects, or its class or a base class is in the filter).</summary>
        internal bool AppliesTo(DBObject obj)
        {
            if (AppliesToAll || mAppliesToFilter.Count == 0) return true;
            for (var t = obj.GetType(); t != null; t = t.BaseType)
                if (mAppliesToFilter.Any(f => string.Equals(f, t.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(f, "Aec" + t.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(f, "AcDb" + t.Name, StringComparison.OrdinalIgnoreCase)))
                    return true;
            return false;
        }

        internal PropertyDefinition Find(int id) => mDefinitions.FirstOrDefault(d => d.Id == id);
        internal PropertyDefinition Find(string name) => mDefinitions.FirstOrDefault(d => d.Name == name) ?? mDefinitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The property set definitions of a drawing, kept in its named-objects dictionary.</summary>
    public class DictionaryPropertySetDefinitions
    {
        internal const string DictionaryName = "AEC_PROPERTY_SET_DEFS";
        readonly Database mDatabase;
        public DictionaryPropertySetDefinitions(Database db) { mDatabase = db; }

        /// <summary>The definitions of the drawing: those in the dictionary and any other definition object in it.</summary>
        IEnumerable<PropertySetDefinition> Definitions => mDatabase.ObjectsOf<PropertySetDefinition>();

        DBDictionary Dictionary(bool create)
        {
            var nod = mDatabase.Find(mDatabase.NamedObjectsDictionaryId) as DBDictionary;
            if (nod == null) return null;
            var dict = mDatabase.Find(nod.GetAt(DictionaryName)) as DBDictionary;
            if ((dict == null || dict.IsErased) && create)
            {
                dict = new DBDictionary();
                nod.SetAt(DictionaryName, dict);
            }
            return dict;
        }

        public bool Has(string name, Transaction transaction) => !GetAt(name).IsNull;

        public ObjectId GetAt(string name)
        {
            var dict = Dictionary(false);
            if (dict != null && dict.Contains(name) && mDatabase.Find(dict.GetAt(name)) is PropertySetDefinition d && !d.IsErased) return d.ObjectId;
            return Definitions.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        }

        /// <summary>Adds the definition to the drawing under the name.</summary>
        public ObjectId AddNewRecord(string name, DBObject newRecord)
        {
            if (newRecord is PropertySetDefinition def) def.Name = name;
            return Dictionary(true).SetAt(name, newRecord);
        }

        public StringCollection NamesInUse
        {
            get
            {
                var s = new StringCollection();
                foreach (var d in Definitions) if (!s.Contains(d.Name)) s.Add(d.Name);
                return s;
            }
        }

        public ObjectIdCollection Records => new ObjectIdCollection(Definitions);
    }

    /// <summary>A property set attached to an object (owned by it): its definition and the values by property name.</summary>
    public class PropertySet : DBObject
    {
        public PropertySet() { }
        [JsonProperty] public ObjectId PropertySetDefinition { get; internal set; }
        [JsonProperty] Dictionary<string, object> mValues = new Dictionary<string, object>();

        internal PropertySetDefinition Definition => Database?.Find(PropertySetDefinition) as PropertySetDefinition;
        public string PropertySetDefinitionName => Definition?.Name ?? "";

        /// <summary>The id of the property of that name, -1 when the definition has none.</summary>
        public int PropertyNameToId(string name) => Definition?.Find(name)?.Id ?? -1;

        /// <summary>The value of a property (its default until set; automatic properties come from the object).</summary>
        public object GetAt(int id)
        {
            var def = Definition?.Find(id);
            if (def == null) return null;
            if (def.Automatic) return def.Value(Database?.Find(OwnerId), null);
            return mValues.TryGetValue(def.Name, out var v) ? PropertyDefinition.Coerce(v, def.DataType) : def.DefaultData;
        }

        /// <summary>Sets a property's value, converted to its data type (a value that does not convert throws).</summary>
        public void SetAt(int id, object value)
        {
            var def = Definition?.Find(id) ?? throw new ArgumentException("No property with id " + id);
            if (def.Automatic) throw new InvalidOperationException("Property " + def.Name + " is automatic");
            mValues[def.Name] = PropertyDefinition.Coerce(value, def.DataType);
        }

        public PropertySetDataCollection PropertySetData =>
            new PropertySetDataCollection((Definition?.Definitions ?? Enumerable.Empty<PropertyDefinition>()).Select(d => new PropertySetData(d.Id, d.Name)).ToList());
    }

    public class PropertySetData
    {
        internal PropertySetData(int id, string name) { Id = id; FieldBucketId = name; }
        public int Id { get; }
        public string FieldBucketId { get; }
    }

    public class PropertySetDataCollection : ItemList<PropertySetData>
    {
        internal PropertySetDataCollection(List<PropertySetData> items) : base(items) { }
    }

    /// <summary>Attaching property sets to objects and finding them again.</summary>
    public static class PropertyDataServices
    {
        static IEnumerable<PropertySet> SetsOf(DBObject obj) =>
            obj?.Database == null ? Enumerable.Empty<PropertySet>() : obj.Database.OwnedBy(obj.ObjectId).OfType<PropertySet>();

        /// <summary>Attaches a property set of the definition to the object (nothing when it already has one).</summary>
        public static void AddPropertySet(DBObject obj, ObjectId propertySetDefinitionId)
        {
            var db = obj.Database ?? throw new InvalidOperationException("The object is not in a drawing");
            var def = db.Find(propertySetDefinitionId) as PropertySetDefinition ?? throw new ArgumentException("Not a property set definition");
            if (SetsOf(obj).Any(s => s.PropertySetDefinition == propertySetDefinitionId)) return;
            if (!def.AppliesTo(obj)) throw new InvalidOperationException("Property set definition " + def.Name + " does not apply to " + obj.GetType().Name);
            var set = new PropertySet { PropertySetDefinition = propertySetDefinitionId };
            db.AddObject(set, obj.ObjectId);
        }

        public static ObjectIdCollection GetPropertySets(DBObject obj) => new ObjectIdCollection(SetsOf(obj));

    }

    /// <summary>A list of allowed values of a list property; its items are the ListItem objects it owns.</summary>
    public class ListDefinition : DBObject
    {
        public ListDefinition() { }
        [JsonProperty] public string Name { get; set; } = "";
        public ObjectIdCollection GetListItems() => new ObjectIdCollection(Database.OwnedBy(ObjectId).OfType<ListItem>());
    }

    public class ListItem : DBObject
    {
        public ListItem() { }
        [JsonProperty] public string Name { get; set; } = "";
    }

    /// <summary>How a property's value is formatted: its unit kind and scale.</summary>
    public class PropertyDataFormat : DBObject
    {
        public PropertyDataFormat() { }
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public BuiltInType BuiltinType { get; set; } = BuiltInType.Distance;
        [JsonProperty] public double Scale { get; set; } = 1.0;
    }
}
