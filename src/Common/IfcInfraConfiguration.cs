/*
 * Loads and saves the JSON settings that drive IFC export and import. IdentifyConfigWorker builds
 * a set of candidate file paths: a shared one under common application data, then folder-level and
 * name-prefixed files beside the drawing and the IFC file. Initialize then applies each candidate
 * that exists with JsonConvert.PopulateObject, so values from a later file overwrite those from an
 * earlier one, and PostPopulationCallback runs after each successful read. WriteConfigToFile goes
 * the other way: it seeds a new instance from any file already at the chosen path, lets
 * hierarchical configurations revise themselves against the drawing-level settings, and writes
 * indented JSON. Subclasses supply the file name, the description used in messages and the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using GeometryGym.Ifc;
using System.Linq;
using Civil3D_IFC.Common.Log;
using Newtonsoft.Json;
using System.Windows.Forms;

using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.Exporter;
using Autodesk.AutoCAD.Runtime;


namespace Civil3D_IFC.Common
{
    /// <summary>
    /// The generic helpers create subclasses with new T(), so each one needs a public parameterless
    /// constructor.
    /// </summary>
    public abstract class IfcInfraConfigurationBase
    {
        /// <summary>
        /// Candidate paths are gathered before Initialize runs, and the set collapses duplicates.
        /// For example, when the drawing and the IFC file share a folder, both folder-level
        /// candidates are the same path and that file is read once.
        /// </summary>
        internal HashSet<string> mCandidateSourceFilePaths = new HashSet<string>();
        /// <summary>
        /// Holds the files that existed when Initialize ran, in the order they were applied; a file
        /// is recorded even if its JSON then fails to parse.
        /// </summary>
        internal List<string> mSourceFilePaths = new List<string>();

        internal abstract string FileName();
        internal abstract void PostPopulationCallback(string sourceFilePath);
        internal abstract string Description();


        /// <summary>
        /// Returns the path written, or an empty string when the save dialog is closed without OK.
        /// </summary>
        protected static string WriteConfigToFile<T>(string initialDirectory, CivilDocument doc, Transaction transaction) where T : IfcInfraConfigurationBase, new()
        {
            T writeConfig = new T();

            // establish file path to write config
            string configFilePath = "";
            string jsonFilename = writeConfig.FileName();

            // With dialogs shown, the user picks the target; otherwise the path is formed directly
            // from initialDirectory and the subclass file name.
            if (Civil3DUtils.ShowFileDialogs())
            {//config executing as native .net dll
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.InitialDirectory = initialDirectory;
                saveFileDialog.FileName = jsonFilename;
                saveFileDialog.Filter = "Config File (*.json)|*.json";

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                     configFilePath = saveFileDialog.FileName;
            }
            else
            {//config executing within autocad editor
                // Nominate file path using AutoCAD PromptString
                PromptStringOptions configPathOptions = new PromptStringOptions("\nFilePath: ");
                configPathOptions.AllowSpaces = true;
                configFilePath = Path.Combine(initialDirectory, jsonFilename);
                configPathOptions.DefaultValue = configFilePath;
            }

            if (string.IsNullOrEmpty(configFilePath))
                return "";

            // Where config file already exists then populate with existing properties
            if (File.Exists(configFilePath))
            {
                try
                {
                    // Merging the existing file first keeps its settings in the rewritten output;
                    // a parse failure leaves the defaults from new T().
                    JsonConvert.PopulateObject(File.ReadAllText(configFilePath), writeConfig);
                }
                catch
                {
                    // catch and ignore property initialization failures
                }
            }

            // where config is to be established at the drawing level then invoke recursion to amend config property values
            if (writeConfig is IfcInfraConfigurationHierarchical)
            {
                // initialize a drawingPath and ifcPath passing path to the running drawing
                Document activeDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string drawingPath = BaseFactory.DrawingPath(activeDocument);
                // The cast goes through object because the compiler will not convert the generic T
                // straight to the hierarchical type. The drawing-level settings are loaded from
                // the drawing path with no IFC path and with messages on, and they become the
                // basis that ReviseConfig works against.
                T drawingConfig = ((IfcInfraConfigurationHierarchical)(object)writeConfig).EstablishFromFile(drawingPath, "", false) as T;
                (writeConfig as IfcInfraConfigurationHierarchical).ReviseConfig(drawingConfig as IfcInfraConfigurationHierarchical, doc, transaction);
            }
            // Writes whatever merged and revised state results, replacing the file at that path.
            writeConfig.WriteToFile(configFilePath);
            return configFilePath;
        }
        internal void WriteToFile(string savePath)
        {
            // Overwrites any existing file at savePath without asking.
            string jsonConfiguration = JsonString();
            File.WriteAllText(savePath, jsonConfiguration);
        }
        internal string JsonString()
        {
            // serialize object to json
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Output is indented, and null members are left out of the JSON.
            settings.Formatting = Newtonsoft.Json.Formatting.Indented;
            settings.NullValueHandling = NullValueHandling.Ignore;
            // Newtonsoft serializes only public members by default, so the internal path lists
            // never reach the file.
            return JsonConvert.SerializeObject(this, settings);
        }
        /// <summary>
        /// Example: for road.dwg in folder A and road.ifc in folder B, the candidates are added in
        /// this order: CommonApplicationData/Autodesk/Civil3D/IfcInfraConfiguration.json,
        /// A/IfcInfraConfiguration.json, B/IfcInfraConfiguration.json,
        /// A/road-IfcInfraConfiguration.json, B/road-IfcInfraConfiguration.json.
        /// </summary>
        protected static T IdentifyConfigWorker<T>(string drawingFilePath, string ifcFilePath, bool silentInitialization) where T : IfcInfraConfigurationBase, new()
        {
            T instance = new T();

            string jsonFilename = instance.FileName();

            // base Ifc Config file path
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            basePath = Path.Combine(basePath, "Autodesk", "Civil3D");
            instance.mCandidateSourceFilePaths.Add(Path.Combine(basePath, jsonFilename));

            //replacement Ifc Config file path
            string configFilePath = "";
            string ifcConfigPath = "";
            string dwgPath = "";
            string ifcPath = "";

            // The drawing folder is added without checking that it exists; missing files are
            // simply skipped later in Initialize.
            if (!string.IsNullOrEmpty(drawingFilePath))
            {
                dwgPath = Path.GetDirectoryName(drawingFilePath);
                configFilePath = Path.GetFileNameWithoutExtension(drawingFilePath) + "-" + jsonFilename;
                instance.mCandidateSourceFilePaths.Add(Path.Combine(dwgPath, jsonFilename));
            }
            if (!string.IsNullOrEmpty(ifcFilePath))
            {
                ifcPath = Path.GetDirectoryName(ifcFilePath);
                // The IFC folder is used only if it already exists, so an output path into a
                // folder not yet created adds no IFC-side candidates.
                if (Directory.Exists(ifcPath))
                {
                    ifcConfigPath = Path.GetFileNameWithoutExtension(ifcFilePath) + "-" + jsonFilename;
                    instance.mCandidateSourceFilePaths.Add(Path.Combine(ifcPath, jsonFilename));
                }
            }

            // The name-prefixed candidates are added after every folder-level one.
            if (!string.IsNullOrEmpty(configFilePath))
                instance.mCandidateSourceFilePaths.Add(Path.Combine(dwgPath, configFilePath));
            if (!string.IsNullOrEmpty(ifcConfigPath))
                instance.mCandidateSourceFilePaths.Add(Path.Combine(ifcPath, ifcConfigPath));

            instance.Initialize(silentInitialization);
            return instance;
        }


        /// <summary>
        /// Used when a single nominated file replaces the whole candidate search; if that file is
        /// missing, the instance keeps its defaults.
        /// </summary>
        protected static T IdentifyConfigWorker<T>(string nominatedPath, bool silentInitialization) where T : IfcInfraConfigurationBase, new()
        {
            T instance = new T();
            instance.mCandidateSourceFilePaths.Add(nominatedPath);
            instance.Initialize(silentInitialization);
            return instance;
        }
        /// <summary>
        /// Each PopulateObject call merges onto the current state, so a setting that a later file
        /// does not mention keeps the value an earlier file gave it.
        /// </summary>
        protected void Initialize(bool silentInitialization)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string description = Description();

            foreach (string filePath in mCandidateSourceFilePaths)
            {
                if (File.Exists(filePath))
                {
                    mSourceFilePaths.Add(filePath);

                    // Messages appear only for non-silent runs with an active document; DoEvents
                    // lets the command line repaint before the file is read.
                    if (!silentInitialization && doc != null)
                    {
                        doc.Editor.WriteMessage("Importing " + description + " from " + filePath + "\n");
                        System.Windows.Forms.Application.DoEvents();
                    }
                    // A file that fails to deserialize is skipped silently, and
                    // PostPopulationCallback is not run for it.
                    try
                    {
                        JsonConvert.PopulateObject(File.ReadAllText(filePath), this);
                        PostPopulationCallback(filePath);
                    }
                    catch
                    {
                        //catch and ignore Json deserializing issue
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the two steps that WriteConfigToFile uses for drawing-level settings: loading a basis
    /// from files and revising this instance against it.
    /// </summary>
    public abstract class IfcInfraConfigurationHierarchical : IfcInfraConfigurationBase
    {
        internal abstract void ReviseConfig(IfcInfraConfigurationHierarchical basisConfig, CivilDocument doc, Transaction transaction);
        internal abstract IfcInfraConfigurationHierarchical EstablishFromFile(string drawingFilePath, string ifcFilePath, bool silentInitialization);
    }


    public class IfcInfraConfiguration : IfcInfraConfigurationBase
    {
        internal override string FileName()
        {
            return "IfcInfraConfiguration.json";
        }

        internal override string Description()
        {
            return "Configuration";
        }
        
        /// <summary>
        /// Converts a ModelViewDefinition value into IfcVersion. Example: "ReferenceView_V1_2"
        /// gives IFC4, or IFC4RC4 when UseReleaseCandidate is true; any other parsed view gives
        /// IFC2345TO4; a name that fails to parse leaves IFC4. In every non-empty case
        /// ModelViewDefinition is then cleared, so a later pass skips the conversion.
        /// </summary>
        internal override void PostPopulationCallback(string sourceFilePath)
        {
            ModelView mv = ModelView.ReferenceView_V1_2;
            ReleaseVersion releaseVersion = ReleaseVersion.IFC4;
            if (!string.IsNullOrEmpty(Export.ModelViewDefinition))
            {
                if (Enum.TryParse<ModelView>(Export.ModelViewDefinition, out mv))
                {
                    if (mv == ModelView.ReferenceView_V1_2)
                        releaseVersion = Export.UseReleaseCandidate ? ReleaseVersion.IFC4RC4 : ReleaseVersion.IFC4;
                    else
                        releaseVersion = ReleaseVersion.IFC2345TO4;
                }

                //populate the new structure before deleting old property
                Export.ModelViewDefinition = "";
                Export.IfcVersion = releaseVersion.ToString();
            }
        }

        public static string WriteToFile(string initialDirectory, CivilDocument doc, Transaction transaction)
        {
            return (IfcInfraConfigurationBase.WriteConfigToFile<IfcInfraConfiguration>(initialDirectory, doc, transaction));
        }
        /// <summary>
        /// A nominated file that is found replaces the candidate search entirely; otherwise the
        /// search relative to the drawing and IFC paths applies.
        /// </summary>
        public static IfcInfraConfiguration IdentifyConfig(string drawingFilePath, string ifcFilePath, bool silentInitialization, LogInfraIFC log)
        {
            string configFilePath = NominatedConfigPath(drawingFilePath, log);
            if (string.IsNullOrEmpty(configFilePath))
                return (IfcInfraConfigurationBase.IdentifyConfigWorker<IfcInfraConfiguration>(drawingFilePath, ifcFilePath, silentInitialization));
            return (IfcInfraConfigurationBase.IdentifyConfigWorker<IfcInfraConfiguration>(configFilePath, silentInitialization));
        }
        /// <summary>
        /// Returns the path from the Civil3DIfcInfraConfigFilePath environment variable, or an
        /// empty string when the variable is unset or names no existing file.
        /// </summary>
        private static string NominatedConfigPath(string dwgPath, LogInfraIFC log)
        {
            //configPath::where not empty should the be primary resource for config use
            string configPath = System.Environment.GetEnvironmentVariable("Civil3DIfcInfraConfigFilePath");
            if (string.IsNullOrEmpty(configPath))
                return "";

            // A relative path is resolved against the drawing folder; without a drawing path it is
            // taken as it is.
            string absolutePath = string.IsNullOrEmpty(dwgPath) ? configPath : Civil3D_IFC.Common.BaseFactory.AbsolutePath(configPath, dwgPath);
            if (File.Exists(absolutePath))
                return absolutePath;

            // A path that is set but missing is logged as an error, and the caller falls back to
            // the search.
            log.Errors.Add("Nominated Config File not found at " + absolutePath);
            return "";
        }

        /// <summary>
        /// The nested sections start with defaults, so a file that omits a section still leaves
        /// usable values.
        /// </summary>
        public IfcInfraExportConfiguration Export { get; set; } = new IfcInfraExportConfiguration();
        public IfcInfraImportConfiguration Import { get; set; } = new IfcInfraImportConfiguration();

        /// <summary>
        /// This is a public field, so it is serialized and populated like the properties.
        /// </summary>
        public bool GenerateLogFile = true;

        public ProgressReportingOptions ProgressReporting { get; set; } = new ProgressReportingOptions();
    }

    public class ProgressReportingOptions
    {
        /// <summary>
        /// Stores the enum names as strings for the JSON file; ReportProgressMode holds one of
        /// these names and defaults to Pane.
        /// </summary>
        public HashSet<string> ReportProgressModesSupported = new HashSet<string>() { ProgressReportMode.None.ToString(), ProgressReportMode.CommandLine.ToString(), ProgressReportMode.Pane.ToString() };
        public string ReportProgressMode { get; set; } = ProgressReportMode.Pane.ToString();

        public bool Verbose { get; set; } = true;

        // VertexProgressIncrement and FaceProgressIncrement denominated in number of vertices/faces and establish
        // incremental progress observer messages (as nominated in ReportProgressMode) 
        public int VertexProgressIncrement { get; set; } = 10000;
        public int FaceProgressIncrement { get; set; } = 10000;

        public enum ProgressReportMode
        {
            None,
            CommandLine,
            Pane
        }
    }


    /// <summary>
    /// Import defaults, each of which can be overridden by the Import section of a loaded file.
    /// </summary>
    public class IfcInfraImportConfiguration
    {
        public double GeometryDeviationTolerance { get; set; } = 0.0005;
        public bool ImportOrphanedProducts = true;

        public bool IgnoreRedundantStationEquations = true;

        public bool ImportIfcProperties = true;
    }
}
