// Stand-in for the CAD host's API: HostApplicationServices and the drawing's geographic location / coordinate system.
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class HostApplicationServices
    {
        static Database sWorkingDatabase;
        public static HostApplicationServices Current { get; } = new StandInServices();

        /// <summary>The active document's database (or the one set explicitly).</summary>
        public static Database WorkingDatabase
        {
            get => sWorkingDatabase ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => sWorkingDatabase = value;
        }

        /// <summary>The full path of a file: the drawing's own path for the drawing's name, else the file as given or beside the drawing.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            string dwg = database?.Filename;
            if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg) &&
                (string.Equals(fileName, dwg, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(fileName), Path.GetFileName(dwg), StringComparison.OrdinalIgnoreCase)))
                return Path.GetFullPath(dwg);
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName)) return Path.GetFullPath(fileName);
            if (!string.IsNullOrEmpty(dwg) && !string.IsNullOrEmpty(fileName))
            {
                string beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dwg)), Path.GetFileName(fileName));
                if (File.Exists(beside)) return beside;
            }
            // This stub throws System.IO.FileNotFoundException, whereas AutoCAD reports a missing
            // file with its own runtime exception.
            throw new FileNotFoundException("File not found", fileName);
        }

        /// <summary>
        /// This stub returns a fixed key, whereas AutoCAD's key depends on the running product and
        /// its language.
        /// </summary>
        public virtual string UserRegistryProductRootKey => @"Software\HostStandIn\R1.0\HOST-0001:409";

        sealed class StandInServices : HostApplicationServices { }
    }

    /// <summary>The drawing's geographic location; it carries the drawing's coordinate system (persisted).</summary>
    public class GeoLocationData : DBObject
    {
        public GeoLocationData() { }
        /// <summary>The coordinate system's id (e.g. "EPSG:27700" or a name).</summary>
        [JsonProperty] public string CoordinateSystem { get; set; } = "";
        [JsonProperty] internal int EPSGCode;
        [JsonProperty] internal string Description = "";
        [JsonProperty] internal string Wkt = "";
        [JsonProperty] internal string DatumId = "";
        [JsonProperty] internal string ProjectionCode = "";
        [JsonProperty] internal UnitsValue Unit = UnitsValue.Meters;
        [JsonProperty] public Vector3d NorthDirectionVector { get; set; } = new Vector3d(0, 1, 0);
    }

    public struct GeoCoordinateSystemDatum
    {
        internal GeoCoordinateSystemDatum(string id) { Id = id; }
        public string Id { get; }
    }

    public class GeoCoordinateSystem : DisposableWrapper
    {
        GeoCoordinateSystem() { }

        /// <summary>The coordinate system named by an id: the one an open drawing's GeoLocationData defines under that id, else "EPSG:n" by its code.</summary>
        public static GeoCoordinateSystem Create(string id)
        {
            // This stub looks only at the GeoLocationData of open drawings, not at AutoCAD's
            // coordinate-system library, so an unknown id gives an object with empty WKT, datum
            // and projection.
            var dbs = new[] { HostApplicationServices.WorkingDatabase }.Concat(ApplicationServices.Application.DocumentManager.Select(d => d.Database)).Where(d => d != null);
            var geo = dbs.SelectMany(d => d.ObjectsOf<GeoLocationData>()).FirstOrDefault(g => string.Equals(g.CoordinateSystem, id, StringComparison.OrdinalIgnoreCase));
            if (geo != null) return FromGeoData(geo);
            var cs = new GeoCoordinateSystem { ID = id ?? "", Description = id ?? "" };
            if (id != null && id.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase) && int.TryParse(id.Substring(5), out int code)) cs.EPSGcode = code;
            return cs;
        }

        internal static GeoCoordinateSystem FromGeoData(GeoLocationData g)
        {
            int code = g.EPSGCode;
            if (code == 0 && g.CoordinateSystem.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase)) int.TryParse(g.CoordinateSystem.Substring(5), out code);
            return new GeoCoordinateSystem
            {
                ID = g.CoordinateSystem, EPSGcode = code, Description = string.IsNullOrEmpty(g.Description) ? g.CoordinateSystem : g.Description,
                WktRepresentation = g.Wkt, Datum = new GeoCoordinateSystemDatum(g.DatumId), ProjectionCode = g.ProjectionCode, Unit = g.Unit,
            };
        }

        public string ID { get; private set; } = "";
        public int EPSGcode { get; private set; }
        public string Description { get; private set; } = "";
        public string WktRepresentation { get; private set; } = "";
        public GeoCoordinateSystemDatum Datum { get; private set; } = new GeoCoordinateSystemDatum("");
        public string ProjectionCode { get; private set; } = "";
        public UnitsValue Unit { get; private set; } = UnitsValue.Meters;
        /// <summary>The unit's length in metres.</summary>
        public double UnitScale => Unit == UnitsValue.USSurveyFeet ? 1200.0 / 3937.0 : Unit == UnitsValue.Feet ? 0.3048 : Unit == UnitsValue.Inches ? 0.0254
            : Unit == UnitsValue.Millimeters ? 0.001 : Unit == UnitsValue.Centimeters ? 0.01 : 1.0;
    }
}
