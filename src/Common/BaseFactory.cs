/*
 * Holds the shared state for one run against a Civil 3D drawing: the document, the Civil document,
 * one open transaction, the configuration, drawing units and property-set definitions. It reports
 * progress to a status bar pane, to the command line or nowhere. It writes AEC property sets onto
 * drawing objects by asking each ExtendedPropertiesIFC descriptor to fill its own set. It records
 * unhandled property names and locked entities, which FinishProcess turns into error events, and
 * it places or moves a COGO point that marks the project base point. A run builds the factory,
 * which checks the configuration and may add a pane, does its work, then calls FinishProcess and
 * DisposeFactory, which removes the pane.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Common
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.Civil;
    using Autodesk.Civil.ApplicationServices;
    using Autodesk.Civil.Settings;
    using Autodesk.Aec.PropertyData.DatabaseServices;
    using GeometryGym.Ifc;

    /// <summary>
    /// Subclasses share one Transaction, so every object opened through these helpers belongs to
    /// that transaction and is committed or aborted with it.
    /// </summary>
    public abstract class BaseFactory
    {
        /// <summary>
        /// Created only when the mode is Pane once the configuration has been checked in the
        /// constructor; otherwise null, and pane updates are skipped.
        /// </summary>
        private PaneWrapper mStatusPane;
        /// <summary>
        /// Placed before every progress message by UpdateProgress, with one space between them;
        /// when empty, nothing is added.
        /// </summary>
        private string mProgressPrefix = "";
        /// <summary>
        /// The Feet default is replaced in the constructor by the drawing's own unit setting.
        /// </summary>
        internal DrawingUnitType mDrawingUnitType = DrawingUnitType.Feet;
        /// <summary>
        /// Keyed by IFC property set name and filled by EstablishPropertyTemplates.
        /// </summary>
        internal Dictionary<string, PropertySetTemplateCivilWrapper> mDictionaryPropertySetTemplates = new Dictionary<string, PropertySetTemplateCivilWrapper>();
        /// <summary>
        /// A set, so a property name logged many times is reported only once by FinishProcess.
        /// </summary>
        private HashSet<string> mUnhandledPropertyValues = new HashSet<string>();
        internal bool mReadOnlyEntitiesEncountered = false;
        /// <summary>
        /// Starts as Pane; validateConfiguration replaces it, because it is the out target of
        /// Enum.TryParse.
        /// </summary>
        internal ProgressReportingOptions.ProgressReportMode ProgressReportMode = ProgressReportingOptions.ProgressReportMode.Pane;
        internal DictionaryPropertySetDefinitions mDictionaryPropertySetDefinitions;

        internal IfcInfraConfiguration Configuration { get; }
        internal Civil3D.AutoCADDrawingCustomProperties DrawingProperties { get; }
        public Document Document { get; }
        public CivilDocument CivilDocument { get; }
        public Transaction Transaction { get; }
        /// <summary>
        /// Configuration must be assigned before validateConfiguration, which reads it, and the
        /// pane is created only after validation has settled the final mode. The closing
        /// WriteCommandLineMessage("") writes nothing, since empty messages are skipped.
        /// </summary>
        protected BaseFactory(Document document, CivilDocument civilDocument, Transaction transaction, IfcInfraConfiguration config)
        {
            Document = document;
            CivilDocument = civilDocument;
            Transaction = transaction;
            mDictionaryPropertySetDefinitions = new DictionaryPropertySetDefinitions(document.Database);
            mDrawingUnitType = civilDocument.Settings.DrawingSettings.UnitZoneSettings.DrawingUnits;
            DrawingProperties = new Civil3D.AutoCADDrawingCustomProperties(document.Database);
            Configuration = config;
            validateConfiguration();
            if (ProgressReportMode == ProgressReportingOptions.ProgressReportMode.Pane)
                mStatusPane = new PaneWrapper();
            WriteCommandLineMessage("");
        }
        /// <summary>
        /// Changes the shared configuration object in place. A missing ProgressReporting is
        /// created. The mode is parsed ignoring case, and an unparseable or null value falls back
        /// to Pane. When not verbose, or when an increment is below 1, that increment becomes
        /// int.MaxValue: for example, Verbose true with FaceProgressIncrement 0 gives int.MaxValue.
        /// </summary>
        private void validateConfiguration()
        {
            ProgressReportingOptions progressOptions = Configuration.ProgressReporting;
            if (progressOptions == null)
                progressOptions = Configuration.ProgressReporting = new ProgressReportingOptions();
            if (!Enum.TryParse(progressOptions.ReportProgressMode, true, out ProgressReportMode))
                ProgressReportMode = ProgressReportingOptions.ProgressReportMode.Pane;
            // Pane mode is switched to command line output when running in the core console.
            if (Civil3DUtils.IsRunningInCoreConsole() && ProgressReportMode == ProgressReportingOptions.ProgressReportMode.Pane)
                ProgressReportMode = ProgressReportingOptions.ProgressReportMode.CommandLine;
            if (!progressOptions.Verbose || progressOptions.VertexProgressIncrement < 1)
                progressOptions.VertexProgressIncrement = int.MaxValue;
            if (!progressOptions.Verbose || progressOptions.FaceProgressIncrement < 1)
                progressOptions.FaceProgressIncrement = int.MaxValue;
        }

        /// <summary>
        /// Removes the status pane, if one was made, from the AutoCAD status bar.
        /// </summary>
        internal void DisposeFactory()
        {
            if (mStatusPane != null)
                mStatusPane.Dispose();
        }

        /// <summary>
        /// Turns what was collected during the run into error events: unhandled property names
        /// joined by spaces, and one event if any locked entity was met.
        /// </summary>
        protected void FinishProcess()
        {
            if (mUnhandledPropertyValues.Count > 0)
                Civil3D.Civil3DEvent.AddErrorEvent("Property Names not processed", string.Join(" ", mUnhandledPropertyValues));
            if (mReadOnlyEntitiesEncountered)
                Civil3D.Civil3DEvent.AddErrorEvent("Locked Entities", "Locked Entities encountered when saving IFC attributes");
        }
        /// <summary>
        /// Resolves the document's name to a file path through the host's file search; any
        /// exception gives an empty string.
        /// </summary>
        internal static string DrawingPath(Document document)
        {
            try
            {
                return HostApplicationServices.Current.FindFile(document.Name, document.Database, FindFileHint.Default);
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Only a path starting with '.' is resolved, against the folder of workingPath. For
        /// example, "..\out.ifc" with workingPath "C:\proj\site\a.dwg" gives "C:\proj\out.ifc". Any
        /// other path, including "sub\out.ifc", is returned unchanged, and null or empty gives "".
        /// </summary>
        internal static string AbsolutePath(string absoluteOrRelativePath, string workingPath)
        {
            if (string.IsNullOrEmpty(absoluteOrRelativePath))
                return "";
            if (absoluteOrRelativePath[0] == '.')
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(workingPath), absoluteOrRelativePath));
            else
                return absoluteOrRelativePath;
        }

        /// <summary>
        /// Opens every property set attached to obj for write and maps it by its definition's name.
        /// The keys are case-sensitive, and when two sets share a definition name, the later one
        /// replaces the earlier.
        /// </summary>
        protected Dictionary<string, PropertySet> GetExtendedProperties(Autodesk.AutoCAD.DatabaseServices.DBObject obj)
        {
            Transaction transaction = Transaction;
            ObjectIdCollection ids = PropertyDataServices.GetPropertySets(obj);
            Dictionary<string, PropertySet> propertySets = new Dictionary<string, PropertySet>();
            foreach (ObjectId id in ids)
            {
                PropertySet ps = transaction.GetObject(id, OpenMode.ForWrite, false, false) as PropertySet;
                PropertySetDefinition definition = transaction.GetObject(ps.PropertySetDefinition, OpenMode.ForWrite) as PropertySetDefinition;
                propertySets[definition.Name] = ps;
            }
            return propertySets;
        }

        /// <summary>
        /// For each descriptor, the set is looked up by name. When absent, the descriptor's
        /// definition is attached to obj, the attached ids are read again, and the new set is found
        /// by a case-insensitive name match. A descriptor whose set still cannot be found is
        /// skipped without error.
        /// </summary>
        protected void SetExtendedProperties(DBObject obj, IfcObject ifcObject,
            ObjectIdCollection setIds, Dictionary<string, PropertySet> propertySets, List<ExtendedPropertiesIFC> extendedProperties)
        {
            Transaction transaction = Transaction;
            foreach (ExtendedPropertiesIFC ps in extendedProperties)
            {
                PropertySet propertySet = null;
                if (!propertySets.TryGetValue(ps.Name, out propertySet))
                {
                    // ps.ObjectId is valid only after the descriptor's Initialize has run.
                    PropertyDataServices.AddPropertySet(obj, ps.ObjectId);
                    setIds = PropertyDataServices.GetPropertySets(obj);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in setIds)
                    {
                        PropertySet rec = transaction.GetObject(id, OpenMode.ForWrite) as PropertySet;
                        PropertySetDefinition definition = transaction.GetObject(rec.PropertySetDefinition
                            , OpenMode.ForWrite) as PropertySetDefinition;
                        if (string.Compare(definition.Name, ps.Name, true) == 0)
                        {
                            propertySet = rec;
                            break;
                        }
                    }
                }
                if (propertySet != null)
                    ps.SetProperties(ifcObject, propertySet, this);
            }
        }
        /// <summary>
        /// A null object is a no-op; otherwise the existing sets are gathered and the overload
        /// above does the work.
        /// </summary>
        internal void SetExtendedProperties(DBObject obj, IfcObject ifcObject, List<ExtendedPropertiesIFC> extendedProperties)
        {
            if (obj == null)
                return;
            ObjectIdCollection setIds = PropertyDataServices.GetPropertySets(obj);
            Dictionary<string, PropertySet> propertySets = GetExtendedProperties(obj);
            SetExtendedProperties(obj, ifcObject, setIds, propertySets, extendedProperties);
        }

        /// <summary>
        /// Merges IFC property sets into templates keyed by set name. Within a set, only
        /// single-value properties with a non-null nominal value are kept, and the first one seen
        /// under each name wins. Later duplicates, from the same set or another set with the same
        /// name, are ignored.
        /// </summary>
        internal void EstablishPropertyTemplates(List<IfcPropertySet> propertySets)
        {
            foreach (IfcPropertySet ifcset in propertySets)
            {
                PropertySetTemplateCivilWrapper civilTemplate = null;
                if (!mDictionaryPropertySetTemplates.TryGetValue(ifcset.Name, out civilTemplate))
                {
                    civilTemplate = new PropertySetTemplateCivilWrapper(ifcset.Name);
                    mDictionaryPropertySetTemplates[ifcset.Name] = civilTemplate;
                }
                foreach (IfcPropertySingleValue ifcValue in ifcset.HasProperties.Values.OfType<IfcPropertySingleValue>())
                {
                    if (ifcValue.NominalValue != null && !civilTemplate.mPropertySingleValues.ContainsKey(ifcValue.Name))
                        civilTemplate.mPropertySingleValues[ifcValue.Name] = new PropertySingleValueWrapper(ifcValue);
                }
            }

        }
        /// <summary>
        /// Collected names are reported once by FinishProcess.
        /// </summary>
        internal void LogUnhandledProperty(string propertyName)
        {
            mUnhandledPropertyValues.Add(propertyName);
        }
        /// <summary>
        /// Null documents and empty messages are ignored. DoEvents lets the editor show the text
        /// while a long command keeps the UI thread busy.
        /// </summary>
        internal void WriteCommandLineMessage(string message)
        {
            if (Document != null && !string.IsNullOrEmpty(message))
            {
                Document.Editor.WriteMessage(message.Trim() + "\n");
                System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// Returns the prefix just stored, so it can be assigned and used in one expression.
        /// </summary>
        internal string SetProgressPrefix(string prefix)
        {
            return mProgressPrefix = prefix;
        }
        /// <summary>
        /// For example, prefix "Alignment" and message "12 of 40" give "Alignment 12 of 40". None
        /// discards the text, Pane with no pane does nothing, and every other mode writes to the
        /// command line.
        /// </summary>
        internal void UpdateProgress(string message)
        {
            string text = (string.IsNullOrEmpty(mProgressPrefix) ? "" : mProgressPrefix + " ") + message;
            if (ProgressReportMode == ProgressReportingOptions.ProgressReportMode.None)
                return;
            if (ProgressReportMode == ProgressReportingOptions.ProgressReportMode.Pane)
            {
                if (mStatusPane != null)
                    mStatusPane.setText(text);
            }
            else
                WriteCommandLineMessage(text);
        }

        protected void ZoomExtents()
        {
            // Late-bound through dynamic, so the ZoomExtents call is resolved only at run time.
            dynamic acadApplication = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            if (acadApplication != null)
                acadApplication.ZoomExtents();
        }
        /// <summary>
        /// Returns true only when a new COGO point was added. During the scan, any point whose
        /// description matches the base point description (ignoring case) and lies within 0.0001
        /// drawing units of the target ends the call with false and no change. A point that also
        /// matches by name is remembered, and if it is movable it is moved onto the target.
        /// Example: such a point at (100,200,0) with target (105,200,0) is 5 units away, so it is
        /// moved by (5,0,0) and false is returned.
        /// </summary>
        internal static bool CreateProjectBasePoint(CivilDocument doc, Transaction transaction, Point3d projectBasePointLocation, IfcProject project)
        {
            double tolerance = 0.0001;

            string name = ProjectBasePointName(project);
            string desc = ProjectBasePointDescription();
            Autodesk.Civil.DatabaseServices.CogoPoint foundPoint = null;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId cogoId in doc.CogoPoints)
            {
                Autodesk.Civil.DatabaseServices.CogoPoint cgp = transaction.GetObject(cogoId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.CogoPoint;
                if (string.Compare(cgp.FullDescription, desc, true) == 0)
                {
                    if (string.Compare(cgp.PointName, name, true) == 0)
                        foundPoint = cgp;
                    if (cgp.Location.DistanceTo(projectBasePointLocation) < tolerance)
                        return false;
                }
            }
            if (foundPoint != null && foundPoint.IsMovable)
            {
                Vector3d dist = projectBasePointLocation - foundPoint.Location;
                // The point was opened ForRead during the scan, so it must be upgraded before
                // TransformBy can change it.
                foundPoint.UpgradeOpen();
                foundPoint.TransformBy(Matrix3d.Displacement(dist));
                return false;
            }
            ObjectId id = doc.CogoPoints.Add(projectBasePointLocation, desc, false);
            (transaction.GetObject(id, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.CogoPoint).PointName = name;
            return true;
        }

        /// <summary>
        /// Every base point shares the description, and the project GlobalId in the name tells them
        /// apart; a null project gives the bare text.
        /// </summary>
        internal static string ProjectBasePointName(IfcProject project)
        {
            return "IFC Project Base Point" + (project == null ? "" : " " + project.GlobalId);
        }
        internal static string ProjectBasePointDescription()
        {
            return "IFC Project Base Point";
        }
    }
    /// <summary>
    /// Owns one status bar pane, added visible on construction, whose text is replaced by setText
    /// and which Dispose removes.
    /// </summary>
    internal class PaneWrapper
    {
        private Autodesk.AutoCAD.Windows.Pane mPane;
        private string mText = "";

        internal PaneWrapper()
        {
            mPane = new Autodesk.AutoCAD.Windows.Pane();
            mPane.Enabled = true;
            mPane.Visible = true;
            Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Panes.Add(mPane);
        }

        internal void Dispose()
        {
            Autodesk.AutoCAD.Windows.StatusBar statusBar = Autodesk.AutoCAD.ApplicationServices.Application.StatusBar;
            // The factory's own pane is found and removed.
            foreach (Autodesk.AutoCAD.Windows.Pane pane in statusBar.Panes)
            {
                if (pane == mPane)
                {
                    statusBar.Panes.Remove(pane);
                    // Returning at once avoids going on through the Panes collection after it has
                    // been changed.
                    return;
                }
            }
        }
        /// <summary>
        /// DoEvents lets the status bar repaint while the caller keeps the UI thread busy.
        /// </summary>
        internal void setText(string text)
        {
            mPane.Text = mText = text;
            System.Windows.Forms.Application.DoEvents();
        }
    }

    /// <summary>
    /// Gives distinct 3D points dense, zero-based indices in the order they are first added. Two
    /// points count as the same when their coordinates agree after rounding to mDigitCount
    /// decimals.
    /// </summary>
    internal class PointDictionary
    {
        private int mDigitCount = 5;
        private Dictionary<string, int> mPoints = new Dictionary<string, int>();
        internal PointDictionary() { }

        internal PointDictionary(IEnumerable<Point3d> points)
        {
            // A repeated point in the input keeps the index of its first occurrence.
            foreach (Point3d p in points)
            {
                string key = PointToKey(p);
                if (!mPoints.ContainsKey(key))
                    Create(key);
            }
        }
        internal bool Find(Point3d point)
        {
            return Find(point, out int index);
        }
        /// <summary>
        /// When the point is not found, index is set to -1.
        /// </summary>
        internal bool Find(Point3d point, out int index)
        {
            string pointToString = PointToKey(point);
            if (mPoints.TryGetValue(pointToString, out index))
                return true;
            index = -1;
            return false;
        }
        /// <summary>
        /// Starting empty, (1,2,3) gives index 0 with created true; (1.000001,2,3) rounds to the
        /// same key, so it gives 0 with created false; (1.00002,2,3) gives a new index 1.
        /// </summary>
        internal int CreateOrFind(Point3d point, out bool created)
        {
            string pointToString = PointToKey(point);
            if (mPoints.TryGetValue(pointToString, out int index))
            {
                created = false;
                return index;
            }
            created = true;
            return Create(pointToString);
        }

        /// <summary>
        /// Math.Round here rounds midpoints to even. Points closer together than 0.00001 can still
        /// fall on different keys if they lie on opposite sides of a rounding boundary.
        /// </summary>
        private string PointToKey(Point3d point)
        {
            return GeometryGym.STEP.ParserSTEP.DoubleToString(Math.Round(point.X, mDigitCount)) + "_" +
                GeometryGym.STEP.ParserSTEP.DoubleToString(Math.Round(point.Y, mDigitCount)) + "_" +
                GeometryGym.STEP.ParserSTEP.DoubleToString(Math.Round(point.Z, mDigitCount));
        }
        /// <summary>
        /// The index is the count before insertion, so indices run 0..n-1 without gaps, since keys
        /// are never removed.
        /// </summary>
        private int Create(string key)
        {
            int index = mPoints.Count;
            mPoints[key] = index;
            return index;
        }
    }
}
