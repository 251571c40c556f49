// Stand-in for the CAD host's API: the drawing file (plain JSON of the drawing's objects), written by Database.SaveAs and read by Database.Open.
//
// File format: one JSON object with the drawing's summary info (optional) and its objects, in handle order:
//   {
//     "Summary": { "Title": "Site", "CustomProperties": { "IfcProject_Name": "Demo" } },
//     "Objects": [
//       { "$type": "LayerTableRecord", "Handle": "20", "Name": "Road" },
//       { "$type": "Line", "Handle": "21", "mStart": [0, 0, 0], "mEnd": [10, 0, 0], "mLayer": "Road" }
//     ]
//   }
// - "$type" is the class's short name (its full name where the short name is ambiguous, e.g.
//   "Autodesk.Civil.DatabaseServices.Entity"); "Handle" is the object's handle in hex (optional: an object
//   without one gets the next free handle). Every other key is a member of the class that carries
//   [JsonProperty] (field or property, any visibility); members left out keep the class's defaults (SaveAs
//   leaves out values equal to a new object's).
// - References to objects (ObjectId) are handles in hex, also to objects later in the file; null is none.
//   "OwnerId" is the owner (block table record, table, dictionary or civil parent). An entity without owner
//   goes into model space; a block or layer record without owner goes into its table.
// - Point2d/Point3d/Vector2d/Vector3d are arrays of 2 or 3 numbers, Matrix3d 16 numbers (row major), enums
//   their names; a member or list item whose class differs from the declared one carries "$type".
// - What a new drawing always has (block table with "*Model_Space", layer table with layer "0", the
//   named-objects dictionary) is made when the file does not have it.
// - A file marked read-only opens as a read-only drawing. Besides geometry and civil data a drawing may hold: an
//   entity's "Visible" (false: hidden); a block reference's "mDynamicBlockTableRecord" (the dynamic block definition its
//   anonymous block was made from); a baseline's "OffsetBaselineList" (each a "Name" and a "RegionList" as the
//   baseline's own, points offset from the main baseline; their feature lines are computed as the main baseline's);
//   a profile PVI's "CurveLengthIn" and "CurveLengthOut" (an asymmetric parabola: lengths before and after the PVI).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

[assembly: InternalsVisibleTo("CoreConsole")]
[assembly: InternalsVisibleTo("Civil3D_IFC.Tests")]

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        public void SaveAs(string fileName, bool bakAndRename, DwgVersion version, SecurityParameters security) => SaveAs(fileName, version);

        /// <summary>Writes the drawing file and makes it the drawing's file.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            string path = Path.GetFullPath(fileName);
            var serializer = DrawingFile.CreateSerializer(this);
            var objects = new JArray();
            foreach (var obj in AllObjects.Where(IsLive))
            {
                var data = JObject.FromObject(obj, serializer);
                var item = new JObject { ["$type"] = DrawingFile.Binder.NameOf(obj.GetType()), ["Handle"] = obj.Handle.Value.ToString("X") };
                foreach (var p in data.Properties()) item.Add(p.Name, p.Value);
                objects.Add(item);
            }
            var root = new JObject { ["Summary"] = JObject.FromObject(SummaryInfoData ?? new DrawingInfo(), serializer), ["Objects"] = objects };
            File.WriteAllText(path, root.ToString(Formatting.Indented));
            Filename = path;
        }

        /// <summary>Not erased, and its owner (if in this drawing) not erased either.</summary>
        bool IsLive(DBObject o)
        {
            for (int depth = 0; o != null && depth < 64; depth++)
            {
                if (o.IsErased) return false;
                o = o.OwnerId.IsNull ? null : Find(o.OwnerId);
            }
            return true;
        }

        /// <summary>Reads a drawing file (see the top of this file).</summary>
        internal static Database Open(string path)
        {
            var db = new Database(false, true);
            var serializer = DrawingFile.CreateSerializer(db);
            JObject root;
            using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                root = JObject.Load(reader);
            if (root["Summary"] is JObject summary) db.SummaryInfoData = summary.ToObject<DrawingInfo>(serializer);

            // Objects with a handle first (so later ones get free handles), then the others; then their data.
            var items = (root["Objects"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var created = new List<(DBObject Obj, JObject Data)>();
            foreach (var pass in new[] { true, false })
            {
                foreach (var item in items)
                {
                    string handleText = (string)item["Handle"];
                    if (string.IsNullOrEmpty(handleText) == pass) continue;
                    string typeName = (string)item["$type"] ?? throw new InvalidDataException("Object without \"$type\" in " + path);
                    var type = DrawingFile.Binder.BindToType(null, typeName);
                    var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(type);
                    var obj = (DBObject)contract.DefaultCreator();
                    long handle = pass ? long.Parse(handleText, System.Globalization.NumberStyles.HexNumber) : 0;
                    db.AddObject(obj, ObjectId.Null, handle);
                    created.Add((obj, item));
                }
            }
            foreach (var (obj, item) in created)
            {
                var data = new JObject(item.Properties().Where(p => p.Name != "$type" && p.Name != "Handle"));
                using (var reader = data.CreateReader()) serializer.Populate(reader, obj);
            }

            db.BuildDefaults();
            foreach (var (obj, _) in created)
            {
                if (!obj.OwnerId.IsNull) continue;
                if (obj is Entity) obj.OwnerId = db.ModelSpaceId;
                else if (obj is BlockTableRecord) obj.OwnerId = db.BlockTableId;
                else if (obj is LayerTableRecord) obj.OwnerId = db.LayerTableId;
            }
            db.Filename = Path.GetFullPath(path);
            return db;
        }
    }

    /// <summary>The serializer settings of the drawing file: converters, type names and the opt-in contract.</summary>
    internal static class DrawingFile
    {
        internal static readonly ShortNameBinder Binder = new ShortNameBinder();
        static readonly OptInResolver Resolver = new OptInResolver();

        internal static JsonSerializer CreateSerializer(Database db)
        {
            var s = new JsonSerializer
            {
                ContractResolver = Resolver,
                SerializationBinder = Binder,
                TypeNameHandling = TypeNameHandling.Auto,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                ReferenceLoopHandling = ReferenceLoopHandling.Error,
                FloatFormatHandling = FloatFormatHandling.String,
            };
            s.Converters.Add(new ObjectIdConverter(db));
            s.Converters.Add(new VectorConverter());
            s.Converters.Add(new StringEnumConverter());
            return s;
        }

        /// <summary>The object's persisted members, as the drawing file holds them.</summary>
        internal static JObject Save(DBObject obj) => JObject.FromObject(obj, CreateSerializer(obj.Database));

        /// <summary>Sets the object's persisted members back to saved data (the members it leaves out to a new object's values).</summary>
        internal static void Restore(DBObject obj, JObject data)
        {
            var serializer = CreateSerializer(obj.Database);
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(obj.GetType());
            var saved = contract.DefaultCreator();
            using (var reader = data.CreateReader()) serializer.Populate(reader, saved);
            foreach (var p in contract.Properties.Where(p => !p.Ignored && p.Writable)) p.ValueProvider.SetValue(obj, p.ValueProvider.GetValue(saved));
        }

        /// <summary>ObjectId as the referenced object's handle in hex (null for none), resolved against the database being read.</summary>
        sealed class ObjectIdConverter : JsonConverter
        {
            readonly Database mDatabase;
            internal ObjectIdConverter(Database db) { mDatabase = db; }
            public override bool CanConvert(Type t) => t == typeof(ObjectId);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var id = (ObjectId)value;
                if (id.IsNull) writer.WriteNull(); else writer.WriteValue(id.Handle.Value.ToString("X"));
            }
            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            {
                string text = reader.Value?.ToString();
                if (string.IsNullOrEmpty(text)) return ObjectId.Null;
                long h = long.Parse(text, System.Globalization.NumberStyles.HexNumber);
                return h == 0 ? ObjectId.Null : new ObjectId(mDatabase, h);
            }
        }

        /// <summary>Points and vectors as arrays of 2 or 3 numbers, Matrix3d as 16 numbers (row major).</summary>
        sealed class VectorConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => t == typeof(Point2d) || t == typeof(Point3d) || t == typeof(Vector2d) || t == typeof(Vector3d) || t == typeof(Matrix3d);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                double[] a;
                switch (value)
                {
                    case Point2d p: a = new[] { p.X, p.Y }; break;
                    case Vector2d v: a = new[] { v.X, v.Y }; break;
                    case Point3d p: a = new[] { p.X, p.Y, p.Z }; break;
                    case Vector3d v: a = new[] { v.X, v.Y, v.Z }; break;
                    default: a = ((Matrix3d)value).ToArray(); break;
                }
                writer.WriteStartArray();
                foreach (var d in a) writer.WriteValue(d);
                writer.WriteEndArray();
            }
            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            {
                var a = serializer.Deserialize<double[]>(reader) ?? new double[0];
                double At(int i) => i < a.Length ? a[i] : 0.0;
                if (t == typeof(Point2d)) return new Point2d(At(0), At(1));
                if (t == typeof(Vector2d)) return new Vector2d(At(0), At(1));
                if (t == typeof(Point3d)) return new Point3d(At(0), At(1), At(2));
                if (t == typeof(Vector3d)) return new Vector3d(At(0), At(1), At(2));
                return a.Length == 16 ? new Matrix3d(a) : Matrix3d.Identity;
            }
        }
    }

    /// <summary>"$type" names: a class's short name, or its full name where the short name is ambiguous.</summary>
    internal sealed class ShortNameBinder : ISerializationBinder
    {
        readonly Dictionary<string, Type> mByName = new Dictionary<string, Type>();
        readonly HashSet<string> mAmbiguous = new HashSet<string>();

        internal ShortNameBinder()
        {
            foreach (var t in typeof(Database).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.Name.StartsWith("<")))
            {
                if (mByName.ContainsKey(t.Name)) mAmbiguous.Add(t.Name); else mByName[t.Name] = t;
                mByName[t.FullName] = t;
            }
            foreach (var n in mAmbiguous) mByName.Remove(n);
        }

        internal string NameOf(Type t) => mAmbiguous.Contains(t.Name) ? t.FullName : t.Name;

        public Type BindToType(string assemblyName, string typeName) =>
            mByName.TryGetValue(typeName, out var t) ? t : Type.GetType(typeName) ?? throw new JsonSerializationException("Unknown class in drawing file: " + typeName);

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (serializedType.Assembly == typeof(Database).Assembly) { assemblyName = null; typeName = NameOf(serializedType); }
            else { assemblyName = serializedType.Assembly.GetName().Name; typeName = serializedType.FullName; }
        }
    }

    /// <summary>Every class persists only its members that carry [JsonProperty] (any visibility, private setters and
    /// get-only auto-properties too); values equal to a new instance's are left out.</summary>
    internal sealed class OptInResolver : DefaultContractResolver
    {
        /// <summary>Objects and stub classes with [JsonProperty] members are written as objects even when they are enumerable.</summary>
        protected override JsonContract CreateContract(Type type)
        {
            if (type.Assembly == typeof(Database).Assembly && type.IsClass && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) &&
                (typeof(DBObject).IsAssignableFrom(type) || HasPersistedMembers(type)))
                return CreateObjectContract(type);
            return base.CreateContract(type);
        }

        static bool HasPersistedMembers(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                if (t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Any(m => m.IsDefined(typeof(JsonPropertyAttribute), true)))
                    return true;
            return false;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            int Depth(Type t) { int d = 0; for (; t != null; t = t.BaseType) d++; return d; }
            var props = base.CreateProperties(type, MemberSerialization.OptIn).OrderBy(p => Depth(p.DeclaringType)).ToList();
            object fresh = null;
            if (!type.IsValueType)
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { fresh = ctor?.Invoke(null); } catch { fresh = null; }
            }
            foreach (var p in props.Where(p => !p.Ignored))
            {
                if (!p.Writable && p.DeclaringType != null)
                {
                    var field = p.DeclaringType.GetField("<" + p.UnderlyingName + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null) { p.ValueProvider = new ReflectionValueProvider(field); p.Writable = true; }
                }
                if (fresh == null) continue;
                object def;
                try { def = p.ValueProvider.GetValue(fresh); } catch { continue; }
                var provider = p.ValueProvider;
                p.ShouldSerialize = o =>
                {
                    var v = provider.GetValue(o);
                    if (v == null) return def != null;
                    if (v is string || v is ValueType) return !v.Equals(def);
                    return true;
                };
            }
            return props;
        }
    }
}
