// Stand-in for the CAD host's API: the application, its documents, system variables and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    /// <summary>The object the host exposes for automation (late bound by the plug-in).</summary>
    public sealed class HostAutomationObject
    {
        internal HostAutomationObject() { }
        /// <summary>Zooms the view to the drawing's extents: the stand-in has no view, so this only reports them.</summary>
        public void ZoomExtents()
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (db != null) Console.Out.WriteLine("Zoom extents: " + db.Extmin + " - " + db.Extmax);
        }
    }

    public static class Application
    {
        static readonly Dictionary<string, object> sVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = (short)0, ["CMDDIA"] = (short)0, ["AECPSDAUTOATTACH"] = (short)0, ["COLORTHEME"] = (short)1,
            ["WSCURRENT"] = "Civil Infrastructure", ["PICKFIRST"] = (short)1,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static object AcadApplication { get; } = new HostAutomationObject();
        public static Windows.StatusBar StatusBar { get; } = new Windows.StatusBar();

        /// <summary>Value from the variable table; DWGTITLED is 1 when the active drawing has a file. Unknown names give null.</summary>
        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "DWGTITLED", StringComparison.OrdinalIgnoreCase))
                return (short)(string.IsNullOrEmpty(DocumentManager.MdiActiveDocument?.Database.Filename) ? 0 : 1);
            return sVariables.TryGetValue(name, out var v) ? v : null;
        }

        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> mDocuments = new List<Document>();
        Document mActive;
        int mUntitled;
        internal DocumentCollection() { }

        /// <summary>The active document; a new empty drawing is made when there is none.</summary>
        public Document MdiActiveDocument
        {
            get => mActive ?? Add(null);
            set => Activate(value);
        }

        /// <summary>A new empty drawing, made the active document.</summary>
        internal Document Add(string name)
        {
            var doc = new Document(new Database(true, false), name ?? "Drawing" + (++mUntitled) + ".dwg");
            mDocuments.Add(doc);
            return Activate(doc);
        }

        /// <summary>Makes the document the active one; the working database follows it.</summary>
        Document Activate(Document doc)
        {
            mActive = doc;
            HostApplicationServices.WorkingDatabase = null;
            return doc;
        }

        /// <summary>Opens a drawing file (see Drawing.cs) and makes it the active document; a file marked read-only gives a read-only document.</summary>
        internal Document Open(string path)
        {
            var doc = new Document(Database.Open(path), Path.GetFileName(path)) { IsReadOnly = new FileInfo(path).IsReadOnly };
            mDocuments.Add(doc);
            return Activate(doc);
        }

        public IEnumerator<Document> GetEnumerator() => mDocuments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document : DisposableWrapper
    {
        readonly string mUntitledName;
        internal Document(Database db, string untitledName)
        {
            Database = db;
            mUntitledName = untitledName;
            Editor = new Editor(this);
        }

        /// <summary>The drawing's full path once it has a file, else its untitled name.</summary>
        public string Name => string.IsNullOrEmpty(Database.Filename) ? mUntitledName : Database.Filename;
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; internal set; }
        /// <summary>The pick-first set (objects selected before the command started).</summary>
        internal ObjectId[] PickFirst = new ObjectId[0];
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
        public static event EventHandler Idle
        {
            add => ApplicationServices.Application.Idle += value;
            remove => ApplicationServices.Application.Idle -= value;
        }
        public static event SystemVariableChangedEventHandler SystemVariableChanged
        {
            add => ApplicationServices.Application.SystemVariableChanged += value;
            remove => ApplicationServices.Application.SystemVariableChanged -= value;
        }
    }
}
