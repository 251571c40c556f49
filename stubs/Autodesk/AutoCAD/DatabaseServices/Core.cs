// Stand-in for the CAD host's API: object identity (ObjectId, Handle), DBObject and the database's object table.
// Every object of a drawing lives in its Database under a handle; the drawing file (Drawing.cs) persists the
// members that carry [JsonProperty].
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IComparable<ObjectId>, IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle) { Database = database; mHandle = handle; }
        readonly long mHandle;
        public static readonly ObjectId Null = new ObjectId();
        public Database Database { get; }
        public Handle Handle => new Handle(mHandle);
        public bool IsNull => Database == null || mHandle == 0;
        public bool IsValid => !IsNull && Database.Find(this) != null;
        public bool IsErased => IsNull || Database.Find(this)?.IsErased != false;
        public bool IsEffectivelyErased => IsErased;
        public IntPtr OldIdPtr => new IntPtr(mHandle);
        public DBObject GetObject(OpenMode mode)
        {
            var o = IsNull ? null : Database.Find(this);
            return o == null ? null : Database.TransactionManager.TopTransaction?.Open(o, mode) ?? o;
        }
        public int CompareTo(ObjectId other) => mHandle.CompareTo(other.mHandle);
        public bool Equals(ObjectId other) => mHandle == other.mHandle && (mHandle == 0 || Database == other.Database);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => mHandle.GetHashCode();
        public override string ToString() => "(" + mHandle + ")";
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public class DBObject : RXObject
    {
        /// <summary>The owner: block table record (model space for drawn entities), symbol table, dictionary or civil parent.</summary>
        [JsonProperty] public ObjectId OwnerId { get; internal set; }
        public ObjectId ObjectId { get; internal set; }
        public ObjectId Id => ObjectId;
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled => true;
        public void UpgradeOpen() { ForWrite(); }
        public virtual void Erase() { ForWrite(); IsErased = true; }
        /// <summary>Lets the top transaction keep the object's state before it is changed.</summary>
        void ForWrite() => Database?.TransactionManager.TopTransaction?.Open(this, OpenMode.ForWrite);
    }

    public sealed partial class Database : DisposableWrapper
    {
        readonly SortedDictionary<long, DBObject> mObjects = new SortedDictionary<long, DBObject>();
        long mNextHandle = 1;

        /// <summary>Adds a new object under the next handle (or the given one, when a drawing file is read).</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId ownerId, long handle = 0)
        {
            if (handle == 0) handle = mNextHandle;
            mNextHandle = Math.Max(mNextHandle, handle + 1);
            obj.ObjectId = new ObjectId(this, handle);
            obj.OwnerId = ownerId;
            mObjects[handle] = obj;
            TransactionManager.TopTransaction?.Added.Add(obj);
            return obj.ObjectId;
        }

        /// <summary>Drops an object from the table altogether (what an aborted transaction added).</summary>
        internal void RemoveObject(DBObject obj) { mObjects.Remove(obj.Handle.Value); }

        internal DBObject Find(ObjectId id) => id.Database == this && mObjects.TryGetValue(id.Handle.Value, out var o) ? o : null;
        internal DBObject Find(long handle) => mObjects.TryGetValue(handle, out var o) ? o : null;

        /// <summary>Every live (not erased) object of type T, in handle order.</summary>
        internal IEnumerable<T> ObjectsOf<T>() where T : DBObject => mObjects.Values.OfType<T>().Where(o => !o.IsErased);

        /// <summary>Every live object owned by the given owner, in handle order.</summary>
        internal IEnumerable<DBObject> OwnedBy(ObjectId ownerId) => mObjects.Values.Where(o => !o.IsErased && o.OwnerId == ownerId);

        internal IEnumerable<DBObject> AllObjects => mObjects.Values;
    }
}
