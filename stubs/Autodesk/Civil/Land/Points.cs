// Stand-in for the CAD host's API: COGO points, their collection, point groups and user-defined point properties (UDPs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public class CogoPoint : Entity
    {
        [JsonProperty] public uint PointNumber { get; internal set; }
        [JsonProperty] public string PointName { get; set; } = "";
        [JsonProperty] public Point3d Location { get; internal set; }
        [JsonProperty] public string RawDescription { get; set; } = "";
        [JsonProperty] public string FullDescriptionOverride { get; set; } = "";
        [JsonProperty] public bool IsSurveyPoint { get; internal set; }
        /// <summary>The point's UDP values by UDP name (classification-wide names), as text.</summary>
        [JsonProperty] List<UDPValue> UdpValues = new List<UDPValue>();

        public double Easting => Location.X;
        public double Northing => Location.Y;
        public double Elevation => Location.Z;
        public string FullDescription => string.IsNullOrEmpty(FullDescriptionOverride) ? RawDescription : FullDescriptionOverride;
        public bool IsMovable => !IsSurveyPoint;

        public override void TransformBy(Matrix3d transform) { Location = Location.TransformBy(transform); }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Location; }
        public override Point3d StartPoint { get => Location; set => Location = value; }
        public override Point3d EndPoint { get => Location; set => Location = value; }
        public override Point3d GetPointAtParameter(double value) => Location;
        public override double GetDistanceAtParameter(double value) => 0;
        public override double GetParameterAtDistance(double dist) => 0;
        public override Point3d GetPointAtDist(double value) => Location;

        string Raw(UDP udp) => UdpValues.FirstOrDefault(v => v.Name == udp.Name)?.Value ?? udp.DefaultValue ?? "";
        public string GetUDPValue(UDPString udp) => Raw(udp);
        public bool GetUDPValue(UDPBoolean udp) => bool.TryParse(Raw(udp), out var b) && b;
        public int GetUDPValue(UDPInteger udp) => int.TryParse(Raw(udp), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        public double GetUDPValue(UDPDouble udp) => double.TryParse(Raw(udp), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public string GetUDPValue(UDPEnumeration udp) => Raw(udp);

        internal class UDPValue
        {
            [JsonProperty] public string Name;
            [JsonProperty] public string Value;
        }
    }

    /// <summary>The drawing's COGO points; enumerates their ObjectIds in handle order.</summary>
    public class CogoPointCollection : IEnumerable
    {
        readonly Database mDb;
        internal CogoPointCollection(Database db) { mDb = db; }

        public int Count => mDb.ObjectsOf<CogoPoint>().Count();
        public IEnumerator GetEnumerator() => mDb.ObjectsOf<CogoPoint>().Select(p => p.ObjectId).ToList().GetEnumerator();


        /// <summary>Adds a point with the next free point number (one above the highest).</summary>
        public ObjectId Add(Point3d location, string description, bool useNextPointNumber)
        {
            SettingsRoot.Ensure(mDb);
            var points = mDb.ObjectsOf<CogoPoint>().ToList();
            // This stub ignores useNextPointNumber and always takes one above the highest existing
            // number, whereas Civil 3D honours the flag.
            uint number = points.Count == 0 ? 1 : points.Max(p => p.PointNumber) + 1;
            var point = new CogoPoint { Location = location, RawDescription = description ?? "", PointNumber = number };
            point.SetDatabaseDefaults();
            point.StyleId = new StylesRoot(mDb).PointStyles[0];
            return mDb.AddObject(point, mDb.ModelSpaceId);
        }
    }

    /// <summary>
    /// This stub models only IncludeNumbers, whereas Civil 3D's standard query also has exclude
    /// lists and filters by name, description and elevation.
    /// </summary>
    public class StandardPointGroupQuery
    {
        public StandardPointGroupQuery() { }
        /// <summary>Point numbers and ranges, e.g. "1-5,7,10-12".</summary>
        [JsonProperty] public string IncludeNumbers { get; set; } = "";
    }

    public class PointGroup : DBObject
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
        [JsonProperty] StandardPointGroupQuery mQuery = new StandardPointGroupQuery();

        public void SetQuery(StandardPointGroupQuery query) { mQuery = new StandardPointGroupQuery { IncludeNumbers = query.IncludeNumbers }; }

        internal static bool Includes(string ranges, uint number)
        {
            foreach (var part in (ranges ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int dash = part.IndexOf('-', 1);
                if (dash < 0) { if (uint.TryParse(part.Trim(), out var n) && n == number) return true; }
                else if (uint.TryParse(part.Substring(0, dash).Trim(), out var a) && uint.TryParse(part.Substring(dash + 1).Trim(), out var b)
                    && number >= Math.Min(a, b) && number <= Math.Max(a, b)) return true;
            }
            return false;
        }

        /// <summary>The numbers of the drawing's points that the query includes, ascending.</summary>
        public uint[] GetPointNumbers() =>
            Database.ObjectsOf<CogoPoint>().Select(p => p.PointNumber).Where(n => Includes(mQuery.IncludeNumbers, n)).OrderBy(n => n).ToArray();
    }

    /// <summary>The drawing's point groups; enumerates their ObjectIds.</summary>
    public class PointGroupCollection : IEnumerable
    {
        readonly Database mDb;
        internal PointGroupCollection(Database db) { mDb = db; }
        public bool Contains(string name) => mDb.ObjectsOf<PointGroup>().Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId Add(string name)
        {
            if (Contains(name)) throw new ArgumentException("Point group exists: " + name);
            return mDb.AddObject(new PointGroup { Name = name }, ObjectId.Null);
        }
        public IEnumerator GetEnumerator() => mDb.ObjectsOf<PointGroup>().Select(g => g.ObjectId).ToList().GetEnumerator();
    }

    public class UDP
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] internal string DefaultValue = "";
    }
    public class UDPString : UDP { }
    public class UDPBoolean : UDP { }
    public class UDPInteger : UDP { }
    public class UDPDouble : UDP
    {
        [JsonProperty] public AttributeTypeInfoDoubleDataType DataType { get; set; }
    }
    public class UDPEnumeration : UDP
    {
        [JsonProperty("Values")] List<string> mValues = new List<string>();
        public string[] GetEnumValues() => mValues.ToArray();
    }

    public class UDPClassification
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] internal List<UDP> Items = new List<UDP>();
        public UDPCollection UDPs => new UDPCollection(Items);
    }

    public class UDPCollection : ItemList<UDP>
    {
        internal UDPCollection(List<UDP> items) : base(items) { }
    }

    /// <summary>The drawing's point UDP classifications, kept with the drawing's civil settings.</summary>
    public class UDPClassificationCollection : IEnumerable<UDPClassification>
    {
        readonly Database mDb;
        internal UDPClassificationCollection(Database db) { mDb = db; }
        public IEnumerator<UDPClassification> GetEnumerator() => SettingsRoot.Ensure(mDb).PointUDPClassifications.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
