// Stand-in for the CAD host's API: the command-line editor; prompts read the next line of the host's input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Keyword = -5005, Error = -5001, Cancel = -5002 }

    public class PromptOptions
    {
        protected PromptOptions(string message) { Message = message ?? ""; }
        public string Message { get; set; }
    }

    public class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
    }

    public class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
    }

    public class PromptPointOptions : PromptEditorOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        internal readonly List<(Type Type, bool ExactMatch)> AllowedClasses = new List<(Type, bool)>();
        internal string RejectMessage = "";
        public PromptEntityOptions(string message) : base(message) { }
        public void AddAllowedClass(Type type, bool match) => AllowedClasses.Add((type, match));
        public void SetRejectMessage(string message) => RejectMessage = message ?? "";
        internal bool Allows(DBObject obj) => AllowedClasses.Count == 0 ||
            AllowedClasses.Any(c => c.ExactMatch ? obj.GetType() == c.Type : c.Type.IsInstanceOfType(obj));
    }

    public class PromptSelectionOptions
    {
        public PromptSelectionOptions() { }
        public string MessageForAdding { get; set; } = "";
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, "") { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status, "") { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public abstract class SelectionSet : IEnumerable
    {
        public abstract int Count { get; }
        public abstract ObjectId[] GetObjectIds();
        public IEnumerator GetEnumerator() => GetObjectIds().GetEnumerator();
    }

    sealed class IdSelectionSet : SelectionSet
    {
        readonly ObjectId[] mIds;
        internal IdSelectionSet(IEnumerable<ObjectId> ids) { mIds = ids.ToArray(); }
        public override int Count => mIds.Length;
        public override ObjectId[] GetObjectIds() => (ObjectId[])mIds.Clone();
    }

    public class Editor
    {
        /// <summary>The host's input: each prompt reads its next line (the start program and the tests set it).</summary>
        internal static TextReader Input = Console.In;

        readonly Document mDocument;
        internal Editor(Document document) { mDocument = document; }
        public Document Document => mDocument;

        /// <summary>
        /// This stub writes to the console, not to the host's command line.
        /// </summary>
        public void WriteMessage(string message) => Console.Out.Write(message);

        /// <summary>Shows the prompt and reads the answer line (null at the end of input).</summary>
        static string Ask(string message)
        {
            // This stub reads each prompt's answer as a line of text from Input, whereas AutoCAD
            // takes input from the user in its editor.
            Console.Out.Write(message);
            string line = Input.ReadLine();
            Console.Out.WriteLine(line == null ? "*Cancel*" : " " + line);
            return line?.Trim();
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Message);
            if (line == null) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces && line.Length > 0) line = line.Split(' ', '\t')[0];
            if (line.Length == 0)
            {
                // In this stub, an empty answer with no default gives Cancel, whereas AutoCAD
                // returns OK with an empty string when Enter is pressed.
                if (string.IsNullOrEmpty(options.DefaultValue)) return new PromptResult(PromptStatus.Cancel, "");
                line = options.DefaultValue;
            }
            return new PromptResult(PromptStatus.OK, line);
        }

        /// <summary>A point typed as "x,y,z" (or "x,y").</summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (string.IsNullOrEmpty(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                var parts = line.Split(',');
                var v = new double[3];
                bool ok = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; ok && i < parts.Length; i++) ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (ok) return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v[2]));
                Console.Out.WriteLine("Invalid point.");
            }
        }

        /// <summary>An object given by its handle (hex); objects of classes not allowed are refused with the reject message.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (string.IsNullOrEmpty(line)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                // This stub takes an object's handle typed in hex instead of a pick on screen.
                var obj = FindByHandle(line);
                if (obj == null) { Console.Out.WriteLine("*Invalid selection*"); continue; }
                if (!options.Allows(obj)) { Console.Out.WriteLine(options.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, obj.ObjectId);
            }
        }

        /// <summary>Objects given by their handles on one line, separated by spaces or commas.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string line = Ask(options.MessageForAdding);
            if (string.IsNullOrEmpty(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            foreach (var token in line.Split(new[] { ' ', ',', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var obj = FindByHandle(token);
                if (obj == null) { Console.Out.WriteLine("*Invalid selection*: " + token); continue; }
                if (!ids.Contains(obj.ObjectId)) ids.Add(obj.ObjectId);
                if (options.SingleOnly) break;
            }
            // This stub gives Error when no handle on the line names a live object, whereas
            // AutoCAD has the user pick on screen.
            if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        /// <summary>The pick-first set of the document; Error when it is empty.</summary>
        public PromptSelectionResult SelectImplied()
        {
            // This stub takes the pick-first set from the document's PickFirst and drops erased
            // ids before answering.
            var ids = (mDocument.PickFirst ?? new ObjectId[0]).Where(id => !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] ids) => mDocument.PickFirst = ids ?? new ObjectId[0];

        DBObject FindByHandle(string text)
        {
            if (!long.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)) return null;
            var obj = mDocument.Database.Find(h);
            return obj == null || obj.IsErased ? null : obj;
        }
    }
}
