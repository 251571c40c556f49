// Stand-in for the CAD host's API: transactions (nested; what an aborted transaction added is dropped).
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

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

        /// <summary>Ends a transaction (and any still open inside it): committed additions pass to the outer one, others are dropped.</summary>
        internal void End(Transaction t, bool commit)
        {
            int i = mStack.IndexOf(t);
            if (i < 0) return;
            for (int k = mStack.Count - 1; k > i; k--) End(mStack[k], false);
            mStack.RemoveAt(i);
            if (commit)
            {
                if (i > 0) mStack[i - 1].Added.AddRange(t.Added);
            }
            else
            {
                foreach (var o in t.Added) mDatabase.RemoveObject(o);
            }
            t.Added.Clear();
        }
    }

    public class Transaction : RXObject
    {
        readonly TransactionManager mManager;
        internal Transaction(TransactionManager manager) { mManager = manager; }
        /// <summary>The objects added to the database while this transaction was the top one.</summary>
        internal readonly List<DBObject> Added = new List<DBObject>();
        bool mEnded;

        public TransactionManager TransactionManager => mManager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Database?.Find(id);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var o = id.Database?.Find(id);
            return o != null && o.IsErased && !openErased ? null : o;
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
