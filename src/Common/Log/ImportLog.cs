namespace Civil3D_IFC.Common.Log {
  using System.Collections.Generic;

  using GeometryGym.Ifc;

  /// <summary>
  /// LogImportIfc class instance is used to log inbound IFC interaction.
  /// The results are serialised as .json human readable text file
  /// </summary>
  public class ImportLog : LogInfraIFC {
    public ImportConfiguration ImportConfiguration { get; set; }
    public List<ObjectLog> IfcObjects { get; set; } = new List<ObjectLog>();

    public ImportLog()  {
    }


    /// <summary>
    /// Base initialization comes first because it creates the Summary, and the log path is derived
    /// from the IFC path.
    /// </summary>
    public override void Initialize(string ifcFilePath, IfcInfraConfiguration configuration) {
      base.Initialize(ifcFilePath, configuration);
      // ideally import delegate to derived, but not vital atm since is a full import
      SetLogFilePath(ifcFilePath);
      ImportConfiguration = new ImportConfiguration(configuration);
    }

    /// <summary>
    /// Import has nothing extra to record before the log is serialised.
    /// </summary>
    protected override void FinishLoggingWorker() {
    }
  }
}
