/*
 * Shared base of the import and export logs. Initialize creates the Summary and derived classes
 * set the log path; FinishLogging then runs the derived finishing step, echoes any abort message
 * to the active AutoCAD editor or else stamps the completion time, and overwrites a JSON file next
 * to the IFC file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Civil3D_IFC.Common.Log {
  using GeometryGym.Ifc;
  using System;
  using System.Collections.Generic;
  using System.IO;

  /// <summary>
  /// LogIfc class instance is used to log inbound or outbound IFC interaction.
  /// It serves as the base class for LogImportIfc and LogExportIfc.
  /// </summary>
  public abstract class LogInfraIFC {
    protected string mLogFilePath { get; set; } = "";
    public List<string> Errors { get; set; } = new List<string>();
    public string AbortMessage { get; set; }
    public Summary Summary { get; set; }
    protected abstract void FinishLoggingWorker();
    /// <summary>
    /// Json.NET calls this by naming convention, so an empty error list is left out of the file.
    /// </summary>
    public bool ShouldSerializeErrors() {
      return Errors.Count > 0;
    }
    internal void FinishLogging() { 
      FinishLoggingWorker();
      if (!string.IsNullOrEmpty(AbortMessage)) {
        string abortMessage = "Export Aborted " + AbortMessage.Trim() + "\n" ;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(abortMessage);
        System.Windows.Forms.Application.DoEvents();
      } else {
        Summary.TimeStamps.CompleteExport = IfcDateTime.FormatSTEP(DateTime.Now);
      }
      // Failures to delete the old log or to write the new one are silently ignored.
      if (File.Exists(mLogFilePath)) {
        try {
          File.Delete(mLogFilePath);
        } catch { }
      }
      try {
        JsonSerializerSettings settings = new JsonSerializerSettings();
        settings.Formatting = Formatting.Indented;
        settings.NullValueHandling = NullValueHandling.Ignore;
        string json = JsonConvert.SerializeObject(this, settings);
        File.WriteAllText(mLogFilePath, json);
      } catch { }
    }

    protected string SetLogFilePath(string ifcFilePath) {

      // For example road.ifc yields road_log.json in the same folder.
      mLogFilePath = Path.Combine(Path.GetDirectoryName(ifcFilePath),
        Path.GetFileNameWithoutExtension(ifcFilePath) + "_log.json");
      return mLogFilePath; 
    }

    public virtual void Initialize(string ifcFilePath, IfcInfraConfiguration configuration) {
      // Summary stays null until this runs, so LogNonCompliance and FinishLogging need it first.
      Summary = new Summary(ifcFilePath);
    }

    public void LogNonCompliance(string nonComplianceDesciption) {
      Summary.DectectedNonCompliances.Add(nonComplianceDesciption);
    }
  }
 }
