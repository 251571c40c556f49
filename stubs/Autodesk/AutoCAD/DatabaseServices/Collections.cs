// Stand-in for the CAD host's API: ObjectIdCollection and DBObjectCollection (plain lists), and the base of the typed read-only collections.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectIdCollection : DisposableWrapper, IList, IEnumerable<ObjectId>
    {
        readonly List<ObjectId> mItems = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { mItems.AddRange(ids); }
        /// <summary>The ids of the objects.</summary>
        internal ObjectIdCollection(IEnumerable<DBObject> objects) : this(objects.Select(o => o.ObjectId)) { }
        public int Count => mItems.Count;
        public ObjectId this[int index] { get => mItems[index]; set => mItems[index] = value; }
        public int Add(ObjectId id) { mItems.Add(id); return mItems.Count - 1; }
        public bool Contains(ObjectId id) => mItems.Contains(id);
        public int IndexOf(ObjectId id) => mItems.IndexOf(id);
        public void Remove(ObjectId id) => mItems.Remove(id);
        public void Clear() => mItems.Clear();
        public IEnumerator<ObjectId> GetEnumerator() => mItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IList.this[int index] { get => mItems[index]; set => mItems[index] = (ObjectId)value; }
        bool IList.IsReadOnly => false;
        bool IList.IsFixedSize => false;
        int IList.Add(object value) => Add((ObjectId)value);
        bool IList.Contains(object value) => value is ObjectId id && Contains(id);
        int IList.IndexOf(object value) => value is ObjectId id ? IndexOf(id) : -1;
        void IList.Insert(int index, object value) => mItems.Insert(index, (ObjectId)value);
        void IList.Remove(object value) { if (value is ObjectId id) Remove(id); }
        void IList.RemoveAt(int index) => mItems.RemoveAt(index);
        void ICollection.CopyTo(System.Array array, int index) => ((ICollection)mItems).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }

    /// <summary>
    /// Unlike the host's DBObjectCollection, which also offers Remove, Contains, IndexOf and the
    /// IList interface, this one can only add, index, clear and enumerate.
    /// </summary>
    public class DBObjectCollection : DisposableWrapper, IEnumerable<DBObject>
    {
        readonly List<DBObject> mItems = new List<DBObject>();
        public DBObjectCollection() { }
        public int Count => mItems.Count;
        public DBObject this[int index] => mItems[index];
        public int Add(DBObject obj) { mItems.Add(obj); return mItems.Count - 1; }
        public void Clear() => mItems.Clear();
        public IEnumerator<DBObject> GetEnumerator() => mItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The base of the host's typed collections: a read-only view of a list the stand-in keeps.</summary>
    public abstract class ItemList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;
        internal ItemList(List<T> items) { Items = items; }
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
