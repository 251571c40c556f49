// Stand-in for the CAD host's API: transactions (nested; an aborted transaction drops what it added and restores what it
// opened for write or erased to its state when first opened).
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TransactionManager : RXObject
    {
        readonly Database mDatabase;
        readonly List<Transaction> mStack = new List<Transaction>();
        internal TransactionManager(Database db) { mDatabase = db; }

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            mStack.Add(t);
            return t;
        }

        public Transaction TopTransaction => mStack.Count > 0 ? mStack[mStack.Count - 1] : null;

        /// <summary>Ends a transaction (and any still open inside it): a commit passes its additions and kept states to the
        /// outer one; an abort drops its additions and restores the objects it opened for write or erased.</summary>
        internal void End(Transaction t, bool commit)
        {
            int i = mStack.IndexOf(t);
            if (i < 0) return;
            for (int k = mStack.Count - 1; k > i; k--) End(mStack[k], false);
            mStack.RemoveAt(i);
            if (commit)
            {
                if (i > 0)
                {
                    var outer = mStack[i - 1];
                    foreach (var kv in t.Opened)
                        if (!outer.Opened.ContainsKey(kv.Key) && !outer.Added.Contains(kv.Key)) outer.Opened[kv.Key] = kv.Value;
                    outer.Added.UnionWith(t.Added);
                }
            }
            else
            {
                foreach (var o in t.Added) mDatabase.RemoveObject(o);
                foreach (var kv in t.Opened)
                {
                    DrawingFile.Restore(kv.Key, kv.Value.Data);
                    kv.Key.IsErased = kv.Value.Erased;
                }
            }
            t.Added.Clear();
            t.Opened.Clear();
        }
    }

    public class Transaction : RXObject
    {
        readonly TransactionManager mManager;
        internal Transaction(TransactionManager manager) { mManager = manager; }
        /// <summary>The objects added to the database while this transaction was the top one.</summary>
        internal readonly HashSet<DBObject> Added = new HashSet<DBObject>();
        /// <summary>The objects opened for write or erased while this transaction was open, as they were when first opened.</summary>
        internal readonly Dictionary<DBObject, (JObject Data, bool Erased)> Opened = new Dictionary<DBObject, (JObject Data, bool Erased)>();
        bool mEnded;

        public TransactionManager TransactionManager => mManager;

        /// <summary>Keeps the object's state when the transaction first opens it for write (what it added is dropped on abort anyway).</summary>
        internal DBObject Open(DBObject obj, OpenMode mode)
        {
            if (obj != null && mode == OpenMode.ForWrite && !mEnded && !Opened.ContainsKey(obj) && !Added.Contains(obj))
                Opened[obj] = (DrawingFile.Save(obj), obj.IsErased);
            return obj;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => Open(id.Database?.Find(id), mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var o = id.Database?.Find(id);
            return o != null && o.IsErased && !openErased ? null : Open(o, mode);
        }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObject(id, mode, openErased);

        /// <summary>The object was already added to its database (AppendEntity, SymbolTable.Add, ...); nothing more to do.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { if (!mEnded) { mEnded = true; mManager.End(this, true); } }
        public void Abort() { if (!mEnded) { mEnded = true; mManager.End(this, false); } }
        public override void Dispose()
        {
            Abort();
            base.Dispose();
        }
    }
}
