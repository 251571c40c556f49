/*
 * Header of the JSON log: the source file path, the IFC release and model view copied from the
 * database by SetVersion, timestamps and detected non-compliances.
 */
using System.Collections.Generic;

namespace Civil3D_IFC.Common.Log {
  using GeometryGym.Ifc;
  public class Summary {
    public string FilePath { get; set; } = "";
    public string VersionIFC { get; set; } = "";
    public string ModelViewDefinition { get; set; } = "";
    public TimeStamps TimeStamps { get; set; } = new TimeStamps();
    public List<string> DectectedNonCompliances { get; set; } = new List<string>();

    public Summary(string ifcFilePath) {
      FilePath = ifcFilePath;
    }

    internal void SetVersion(DatabaseIfc db) {
      VersionIFC = db.Release.ToString();
      ModelViewDefinition = db.ModelView.ToString();
    }

    /// <summary>
    /// Json.NET convention that omits an empty list from the JSON.
    /// </summary>
    public bool ShouldSerializeDectectedNonCompliances() {
      return DectectedNonCompliances.Count > 0;
    }
  }
}
