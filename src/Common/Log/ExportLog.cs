namespace Civil3D_IFC.Common.Log {
  using System.Collections.Generic;

  using GeometryGym.Ifc;

  using Civil3D_IFC.Exporter;

  /// <summary>
  /// LogExportIfc class instance is used to log outbound IFC interaction.
  /// The results are serialised as .json human readable text file
  /// </summary>
  public class ExportLog : LogInfraIFC {
    public ExportConfiguration ExportConfiguration { get; set; }
    public List<CollectionEntities> CivilEntities { get; set; } = new List<CollectionEntities>();

    public ExportLog()  {
    }

    /// <summary>
    /// Base initialization comes first because it creates the Summary that set() and
    /// FinishLoggingWorker use later.
    /// </summary>
    public override void Initialize(string ifcFilePath, IfcInfraConfiguration configuration) {
      base.Initialize(ifcFilePath, configuration);
      // ideally export delegate to derived, but not vital atm since is a full export
      SetLogFilePath(ifcFilePath);
      ExportConfiguration = new ExportConfiguration(configuration);
    }

    public CollectionEntities AddCollection(EntityType type) {
      // The collection is named after the enum member's name, and its order in the log follows the
      // order of the calls.
      var entitiesCollection = new CollectionEntities(type.ToString());
      CivilEntities.Add(entitiesCollection);
      return entitiesCollection;
    }

    /// <summary>
    /// This needs Initialize to have run first, because it uses both Summary and
    /// ExportConfiguration.
    /// </summary>
    internal void set(DatabaseIfc db, InfraIfcExportMapping classMapping) {
      Summary.SetVersion(db);
      ExportConfiguration.set(classMapping);

    }

    protected override void FinishLoggingWorker() {
      Summary.TimeStamps.CompleteExport = IfcDateTime.FormatSTEP(System.DateTime.Now);
    }
  }
}
