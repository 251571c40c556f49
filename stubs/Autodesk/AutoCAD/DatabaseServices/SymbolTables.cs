// Stand-in for the CAD host's API: symbol tables (blocks, layers), their records and the dictionary object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A table whose records are the objects it owns (OwnerId == the table).</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal IEnumerable<SymbolTableRecord> Records => Database?.OwnedBy(ObjectId).OfType<SymbolTableRecord>() ?? Enumerable.Empty<SymbolTableRecord>();
        public ObjectId Add(SymbolTableRecord record) => Database.AddObject(record, ObjectId);
        public bool Has(string name) => Records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string name] => Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        [JsonProperty] public string Name { get; set; } = "";
    }

    public class BlockTable : SymbolTable { }

    public class LayerTable : SymbolTable { }

    /// <summary>A block definition; its entities are the objects it owns. Model space is the block "*Model_Space".</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        public BlockTableRecord() { }
        public bool IsAnonymous => Name.StartsWith("*") && !Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) && !Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

        public ObjectId AppendEntity(Entity entity) => Database.AddObject(entity, ObjectId);

        internal IEnumerable<Entity> Entities => Database?.OwnedBy(ObjectId).OfType<Entity>() ?? Enumerable.Empty<Entity>();
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { }
        [JsonProperty] public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        [JsonProperty] public Transparency Transparency { get; set; }
        [JsonProperty] public bool IsFrozen { get; set; }
        [JsonProperty] public bool IsOff { get; set; }
    }

    /// <summary>A dictionary of named objects (entries: name → ObjectId). The drawing's root one has no owner.</summary>
    public class DBDictionary : DBObject, IEnumerable<KeyValuePair<string, ObjectId>>
    {
        [JsonProperty] internal Dictionary<string, ObjectId> Entries = new Dictionary<string, ObjectId>();
        public DBDictionary() { }
        public int Count => Entries.Count;
        /// <summary>The entry's key as stored (names compare without case).</summary>
        string Key(string name) => name == null ? null : Entries.ContainsKey(name) ? name : Entries.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => Key(name) != null;
        public ObjectId GetAt(string name) => Key(name) is string k ? Entries[k] : ObjectId.Null;
        /// <summary>Sets the entry; a new object (no id yet) is added to the database owned by this dictionary.</summary>
        public ObjectId SetAt(string name, DBObject value)
        {
            if (value.ObjectId.IsNull) Database.AddObject(value, ObjectId);
            Entries[Key(name) ?? name] = value.ObjectId;
            return value.ObjectId;
        }
        public IEnumerator<KeyValuePair<string, ObjectId>> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
