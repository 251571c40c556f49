/*
 * Defines the command objects behind the ribbon buttons and the IfcInfra command-line commands.
 * BaseCommand supplies shared steps: an expiry check, choosing a file path by dialog or command
 * prompt depending on FILEDIA, a wait-cursor scope and the config folder. Export commands go
 * through BaseExportCommand.Export. It resolves the configuration twice, once for defaults and
 * once for the chosen file, then hands the drawing and any selection to ExportCore inside a
 * document lock. Import reads the IFC file, checks for an IfcProject and runs Import_Core within
 * one transaction that is committed only on success. The config commands write settings files into
 * the drawing's folder or a shared fallback folder.
 */
using System;
using System.Windows.Forms;

using GeometryGym.Ifc;
using System.Windows.Input;
using System.IO;
using System.Linq;

using MessageBox = System.Windows.MessageBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using Autodesk.Civil.Settings.UI;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Common;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Exporter;
using Civil3D_IFC.Importer;

namespace Civil3D_IFC
{
    public abstract class BaseCommand
    {
        /// <summary>
        /// The expiry moment. IsExpired counts whole days from now until this point.
        /// </summary>
        private DateTime mExpiry = DateTime.MaxValue;

        /// <summary>
        /// Splits the drawing path found by FindFile into folder and file name. Any failure leaves
        /// both as "" instead of throwing.
        /// </summary>
        protected void getFileAndPath(Document doc, out string folder, out string fileNameWithoutExtension)
        {
            folder = "";
            fileNameWithoutExtension = "";
            try
            {
                string xrefFilePath = HostApplicationServices.Current.FindFile(doc.Name, doc.Database, FindFileHint.Default);
                folder = Path.GetDirectoryName(xrefFilePath);
                fileNameWithoutExtension = Path.GetFileNameWithoutExtension(xrefFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Returns the chosen path, or "" when the dialog or prompt is cancelled. FILEDIA decides
        /// between a save dialog and a command-line prompt.
        /// </summary>
        protected string getSaveFilePath(String extension, String filter, Document doc, string initialFolder, string fileName, int filterIndex)
        {
            if (Civil3DUtils.ShowFileDialogs())
            {
                System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                saveFileDialog.Filter = filter;
                saveFileDialog.FilterIndex = filterIndex;
                // An invalid initial folder or name is ignored so the dialog still opens.
                try
                {
                    saveFileDialog.InitialDirectory = initialFolder;
                    saveFileDialog.FileName = fileName;
                }
                catch
                {
                    // ignored
                }

                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return "";
                return saveFileDialog.FileName;
            }

            // show command line prompt
            string defaultFilePath = Path.Combine(initialFolder, fileName);
            // The prompt offers folder and file name joined as its default. For example, "C:\out"
            // and "site.ifc" give "C:\out\site.ifc", which Enter accepts.
            PromptStringOptions filePathPromptOptions = new PromptStringOptions("\nFilePath: ");
            filePathPromptOptions.AllowSpaces = true;
            if (!string.IsNullOrEmpty(defaultFilePath))
                filePathPromptOptions.DefaultValue = defaultFilePath;

            PromptResult promptResult = doc.Editor.GetString(filePathPromptOptions);
            if (promptResult.Status != PromptStatus.OK)
                return "";

            // Quotes are stripped so a path typed or pasted in quotes still works.
            return promptResult.StringResult.Replace("\"", "");
        }

        /// <summary>
        /// Like getSaveFilePath but with no default folder or name. Returns "" on cancel.
        /// </summary>
        protected string getOpenFilePath(String extension, String filter, Document doc)
        {
            if (Civil3DUtils.ShowFileDialogs())
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = filter;

                if (openFileDialog.ShowDialog() != DialogResult.OK)
                    return "";
                return openFileDialog.FileName;
            }
            // show command line prompt
            PromptStringOptions filePathPromptOptions = new PromptStringOptions("\nFilePath: ");
            filePathPromptOptions.AllowSpaces = true;

            PromptResult promptResult = doc.Editor.GetString(filePathPromptOptions);
            if (promptResult.Status != PromptStatus.OK)
                return "";

            return promptResult.StringResult.Replace("\"", "");
        }

        protected string FileExtensionFilterIfcImport()
        {
            return "IFC File (*.ifc,*.ifczip)|*.ifc;*.ifczip";
        }

        /// <summary>
        /// Filter index 1 selects .ifc and 2 selects .ifczip. Export passes the index that matches
        /// DefaultIfcZip.
        /// </summary>
        protected string FileExtensionFilterIfcExport()
        {
            return "IFC File (*.ifc)|*.ifc;|IFCZIP File (*.ifczip)|*.ifczip";
        }

        /// <summary>
        /// Returns true only once mExpiry has passed, after logging an error and writing it to the
        /// command line. Within 30 days of expiry it warns once per command object.
        /// </summary>
        protected bool IsExpired()
        {
            // TimeSpan.Days truncates toward zero, so 12 hours past expiry gives 0 days, which is
            // not yet expired.
            int days = (mExpiry - System.DateTime.Now).Days;
            if (days < 0)
            {
                string mExpiredMessage = "Civil 3D IFC Infra usage period has expired, please update to newer build";
                Civil3DEvent.AddErrorEvent("Civil 3D IFC Infra", mExpiredMessage);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(mExpiredMessage + "\n");
                return true;
            }
            if (days < 31 && !mWarnedExpiry)
            {
                mWarnedExpiry = true;
                string mWarningMessage = String.Format("Civil 3D IFC Infra usage period will expire in {0} days, please check for update", days);
                Civil3DEvent.AddWarningEvent("Civil 3D IFC Infra", mWarningMessage);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(mWarningMessage + "\n");
            }
            return false;
        }

        /// <summary>
        /// This is an instance field, so each command object gives the warning at most once.
        /// </summary>
        private bool mWarnedExpiry = false;

        /// <summary>
        /// Swaps the WinForms cursor for the life of a using block, then restores the cursor that
        /// was current at construction.
        /// </summary>
        public class CurrentCursor : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the old cursor is captured
            /// before it is replaced.
            /// </summary>
            private readonly System.Windows.Forms.Cursor saved = System.Windows.Forms.Cursor.Current;

            public CurrentCursor(System.Windows.Forms.Cursor newCursor)
            {
                System.Windows.Forms.Cursor.Current = newCursor;
            }

            public void Dispose()
            {
                System.Windows.Forms.Cursor.Current = saved;
            }
        }

        // ReSharper disable once UnusedMember.Global : used by application
        public class WaitCursor : CurrentCursor
        {
            public WaitCursor()
                : base(System.Windows.Forms.Cursors.WaitCursor) { }
        }

        /// <summary>
        /// Returns the active drawing's folder. With no document, a failed lookup or an empty path,
        /// it falls back to CommonApplicationData\Autodesk\Civil3D and creates that folder if it is
        /// missing.
        /// </summary>
        protected string ConfigDirectory()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            string path = "";
            if (doc != null)
            {
                try
                {
                    string xrefFilePath =
                        HostApplicationServices.Current.FindFile(doc.Name, doc.Database, FindFileHint.Default);
                    path = Path.GetDirectoryName(xrefFilePath);
                }
                catch
                {
                }
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                path = Path.Combine(path, "Autodesk", "Civil3D");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }

            return path;
        }
    }

    public abstract class BaseExportCommand : BaseCommand
    {
        /// <summary>
        /// Takes a string, or the first element of an object array when that element is a string.
        /// Anything else gives "", which makes Export ask the user for a path.
        /// </summary>
        protected string ProcessParameters(object parameter)
        {
            string filePath = "";
            // process parameters
            try
            {
                string strParam = parameter as string;
                if (strParam != null)
                {
                    filePath = strParam;
                }
                object[] paramArray = parameter as object[];
                if (paramArray != null && paramArray.Length > 0)
                {
                    string sParam = paramArray.First() as string;
                    if (sParam != null)
                        filePath = sParam;
                }
            }
            catch
            {
            }
            return filePath;
        }

        /// <summary>
        /// With exportSelected set, only the preselected objects are exported. A non-empty filePath
        /// skips the path dialog or prompt.
        /// </summary>
        protected void Export(bool exportSelected, string filePath = "")
        {
            if (IsExpired())
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The lock is held across selection, path choice and the export itself.
            using (doc.LockDocument())
            {
                SelectionSet selectionSet = null;
                if (exportSelected)
                {
                    // SelectImplied reads the set selected before the command started. Any status
                    // other than OK aborts the export.
                    PromptSelectionResult selectionResult = doc.Editor.SelectImplied();
                    if (selectionResult.Status == PromptStatus.OK)
                    {
                        if (selectionResult.Value.Count == 0)
                        {
                            doc.Editor.WriteMessage("No elements selected\n");
                            return;
                        }
                        selectionSet = selectionResult.Value;
                    }
                    else
                    {
                        doc.Editor.WriteMessage("Problem with Selection\n");
                        return;
                    }
                }

                string dwgFilePath = BaseFactory.DrawingPath(doc);

                ExportLog log = new Common.Log.ExportLog();
                // This first lookup has no output path yet. Only its DefaultOutputFolder and
                // DefaultIfcZip are used before the path is chosen.
                var config = IfcInfraConfiguration.IdentifyConfig(dwgFilePath, "", true, log);

                string defaultOutputFolder, defaultFileNameWithoutExtension;
                getFileAndPath(doc, out defaultOutputFolder, out defaultFileNameWithoutExtension);

                if (!string.IsNullOrEmpty(config.Export.DefaultOutputFolder))
                {
                    // A relative folder from the config is resolved against the drawing path.
                    defaultOutputFolder = BaseFactory.AbsolutePath(config.Export.DefaultOutputFolder, dwgFilePath);
                    if (!Directory.Exists(defaultOutputFolder))
                    {
                        Directory.CreateDirectory(defaultOutputFolder);
                        // The folder is checked again after creation, and the export aborts with a
                        // message if it still does not exist.
                        if (!Directory.Exists(defaultOutputFolder))
                        {
                            string err = "Export Aborted, Failed to create Default Output Folder " + defaultOutputFolder;
                            Civil3DEvent.AddErrorEvent("Default Output Folder", err);
                            doc.Editor.WriteMessage(err);
                            return;
                        }
                    }
                }

                if (string.IsNullOrEmpty(filePath))
                {
                    // The extension follows DefaultIfcZip. For example, drawing "site" with
                    // DefaultIfcZip true gives "site.ifczip" and filter index 2.
                    string defaultFileName = defaultFileNameWithoutExtension + (config.Export.DefaultIfcZip ? ".ifczip" : ".ifc");

                    filePath = getSaveFilePath(".ifc", FileExtensionFilterIfcExport(), doc, defaultOutputFolder, defaultFileName, config.Export.DefaultIfcZip ? 2 : 1);
                }
                // An empty path here means the user cancelled.
                if (string.IsNullOrEmpty(filePath))
                    return;

                // The config is resolved again now that the output file is known. This result
                // replaces the first one and initializes the log.
                config = IfcInfraConfiguration.IdentifyConfig(dwgFilePath, filePath, false, log);
                log.Initialize(filePath, config);

                Autodesk.Civil.ApplicationServices.CivilDocument civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

                using (new BaseCommand.WaitCursor())
                {
                    ExportCore exportCore = new ExportCore();
                    try
                    {
                        // Export exceptions become an error event and are not rethrown. The using
                        // blocks still restore the cursor and release the lock.
                        exportCore.Export(doc, civilDoc, filePath, selectionSet, config, log);
                    }
                    catch (System.Exception ex)
                    {
                        Civil3DEvent.AddErrorEvent("IFC Export", "Error :" + ex.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serves the ribbon through ICommand.Execute and the command line through IfcInfraExport, and
    /// both export the whole drawing.
    /// </summary>
    public class ExportIfcCommand : BaseExportCommand, ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A path passed in the parameter skips the dialog. Otherwise the user is asked.
            string filePath = ProcessParameters(parameter);

            Export(false, filePath);
        }

        [CommandMethod("IfcInfraExport")]
        public void Export()
        {
            Export(false);
        }

        public void Export(string filePath)
        {
            Export(false, filePath);
        }
    }

    public class ExportSelectedIfcCommand : BaseExportCommand, ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            string filePath = ProcessParameters(parameter);

            Export(true, filePath);
        }

        // opens the export dialog
        [CommandMethod("IfcInfraExportSelected", CommandFlags.UsePickSet)]
        public void Export()
        {
            // Uses the pickfirst selection, which the UsePickSet flag makes available. An empty
            // selection stops with a message.
            Export(true);
        }

        // no dialog only export to specified file path
        public void Export(string filePath)
        {
            Export(true, filePath);
        }
    }

    /// <summary>
    /// The ribbon's Execute ignores its parameter and always asks for a file.
    /// </summary>
    public class ImportIfcCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            Import();
        }

        [CommandMethod("IfcInfraImport")]
        public void Import()
        {
            if (IsExpired())
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;

            // The file is chosen before the lock and transaction open, so cancelling changes
            // nothing.
            string filePath = getOpenFilePath(".ifc", FileExtensionFilterIfcImport(), doc);
            if (string.IsNullOrEmpty(filePath))
                return;

            using (doc.LockDocument())
            {
                using (new BaseCommand.WaitCursor())
                {
                    GeometryGym.Ifc.DatabaseIfc db = null;
                    // One transaction on the working database covers the whole import, and the
                    // factory works through it.
                    using (Transaction t = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                    {
                        CivilDocument civDoc = CivilApplication.ActiveDocument;
                        string dwgFilePath = BaseFactory.DrawingPath(doc);


                        ImportLog log = new Common.Log.ImportLog();
                        var config = IfcInfraConfiguration.IdentifyConfig(dwgFilePath, filePath, false, log);
                        log.Initialize(filePath, config);

                        ImportFactory factory = new ImportFactory(civDoc, doc, t, config);

                        IfcProject project;

                        try
                        {
                            factory.GenerateStagePrefix();
                            doc.Editor.WriteMessage("Reading IFC file from " + filePath + "\n");

                            // DoEvents lets the message appear before the blocking file read.
                            System.Windows.Forms.Application.DoEvents();

                            log.Summary.TimeStamps.StartFileRead = TimeStamps.TimeStamp();
                            // The whole file is parsed here. Any exception goes to the catch
                            // below.
                            db = new GeometryGym.Ifc.DatabaseIfc(filePath);
                            log.Summary.TimeStamps.CompleteFileRead = TimeStamps.TimeStamp();

                            factory.UpdateProgress("IFC file reading completed");
                            System.Windows.Forms.Application.DoEvents();
                            log.Summary.SetVersion(db);
                        }
                        catch (System.Exception ex)
                        {
                            Civil3DEvent.AddErrorEvent("IFC File Read Error", "Problems reading IFC file " + filePath + " " + ex.Message);
                            // On a read failure the transaction is aborted, the reason is logged
                            // and the log is finished, so the drawing is left unchanged.
                            System.Windows.Forms.Application.UseWaitCursor = false;
                            t.Abort();
                            log.AbortMessage = "Exception during file read :" + ex.Message;
                            log.FinishLogging();
                            return;
                        }

                        project = db.Project;
                        // A file without an IfcProject cannot be imported and takes the same abort
                        // path.
                        if (project == null)
                        {
                            Civil3DEvent.AddErrorEvent("Ifc Import Error", "No identified IfcProject");
                            t.Abort();
                            log.AbortMessage = "No Identified IfcProject";
                            log.FinishLogging();
                            return;
                        }

                        // The factory gets the database only after the project has been confirmed.
                        factory.SetDatabase(db);

                        Import_Core import = new Import_Core(project, factory, log);
                        try
                        {
                            import.Import();
                        }
                        catch (System.Exception ex)
                        {
                            // An import failure returns without Commit. Leaving the using block
                            // disposes the uncommitted transaction, which discards its changes.
                            Civil3DEvent.AddErrorEvent("Ifc Import Error", "Problems Importing Ifc : " + ex.Message);
                            log.AbortMessage = "Exception during import " + ex.Message;
                            log.FinishLogging();
                            doc.Editor.WriteMessage("Import Aborted\n");
                            return;
                        }

                        log.Summary.TimeStamps.CompleteImport = TimeStamps.TimeStamp();

                        // The log is finished before the transaction is committed.
                        log.FinishLogging();

                        t.Commit();
                    }
                }
            }
        }
    }

    public class ConfigCreateCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            CreateExportConfig();
        }

        [CommandMethod("IfcInfraSaveConfig")]
        public void CreateExportConfig()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            // The config file goes into ConfigDirectory. An empty returned name means nothing was
            // written, so no message is shown.
            string path = ConfigDirectory();

            using (Transaction t = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                string file = IfcInfraConfiguration.WriteToFile(path, CivilApplication.ActiveDocument, t);
                if (!string.IsNullOrEmpty(file))
                {
                    doc.Editor.WriteMessage("Infra config exported to " + file + "\n");
                }
                // The transaction is committed whether or not a file was written.
                t.Commit();
            }
        }
    }

    public class ConfigCreateMappingCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            CreateExportConfig();
        }

        [CommandMethod("IfcInfraSaveMappingConfig")]
        public void CreateExportConfig()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            string path = ConfigDirectory();

            using (Transaction t = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                // Same flow as ConfigCreateCommand, but writes the export mapping instead of the
                // configuration.
                string file = InfraIfcExportMapping.WriteToFile(path, CivilApplication.ActiveDocument, t);
                if (!string.IsNullOrEmpty(file))
                {
                    doc.Editor.WriteMessage("Mapping exported to " + file + "\n");
                }
                t.Commit();
            }
        }
    }
}
