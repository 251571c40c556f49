// Stand-in for the CAD host's API: pressure pipe networks (PressurePipeNetwork, PressurePart, PressurePipe,
// PressureFitting, PressureAppurtenance, their part data). Parts persist their geometry and find their network by
// NetworkId; bodies are lofted solids built from it.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public enum PressurePartType { Generic, Bend, Tee, Cross, Slip, Transition, Valve, Pump, Hydrant }

    public class PressurePipeNetwork : Entity
    {
        [JsonProperty] public ObjectId FolderId { get; internal set; }
        public ObjectIdCollection GetPipeIds() => Ids<PressurePipe>();
        public ObjectIdCollection GetFittingIds() => Ids<PressureFitting>();
        public ObjectIdCollection GetAppurtenanceIds() => Ids<PressureAppurtenance>();
        ObjectIdCollection Ids<T>() where T : PressurePart => new ObjectIdCollection(Database.ObjectsOf<T>().Where(p => p.NetworkId == ObjectId));
        internal override IEnumerable<Point3d> ExtentPoints() => Database.ObjectsOf<PressurePart>().Where(p => p.NetworkId == ObjectId).SelectMany(p => p.ExtentPoints()).ToList();
    }

    public abstract class PressurePart : Entity
    {
        [JsonProperty] public ObjectId NetworkId { get; internal set; }
        [JsonProperty] internal List<PressurePartProperty> Properties = new List<PressurePartProperty>();
        [JsonProperty] internal List<string> PayItems = new List<string>();

        public PressureNetworkPartData PartData => new PressureNetworkPartData(Properties);
        public abstract Solid3d Get3dBody();
    }

    public class PressurePipe : PressurePart
    {
        [JsonProperty] public override Point3d StartPoint { get; set; }
        [JsonProperty] public override Point3d EndPoint { get; set; }
        [JsonProperty] internal double OuterDiameter;

        public override Solid3d Get3dBody() => PartBody.Prism(PartBody.Circle(OuterDiameter), StartPoint, EndPoint, 0);
        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(Get3dBody, StartPoint, EndPoint);
    }

    /// <summary>A fitting body: a cylinder of Diameter and Length (Diameter when not given) centred on Location along the direction Rotation (radians from X).</summary>
    public class PressureFitting : PressurePart
    {
        [JsonProperty] public Point3d Location { get; internal set; }
        [JsonProperty] public PressurePartType PartType { get; internal set; }
        [JsonProperty] internal double Rotation;
        [JsonProperty] internal double Diameter;
        [JsonProperty] internal double Length;

        /// <summary>
        /// Every fitting body in this stub is one straight cylinder, whatever its PartType. In the
        /// host, a fitting's body follows its catalog shape, so a bend or a tee is not a single
        /// cylinder.
        /// </summary>
        public override Solid3d Get3dBody() => PointPartBody.Body(Location, Rotation, Diameter, Length);
        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(Get3dBody, Location);
    }

    /// <summary>An appurtenance body: as a fitting's.</summary>
    public class PressureAppurtenance : PressurePart
    {
        [JsonProperty] public Point3d Location { get; internal set; }
        [JsonProperty] internal double Rotation;
        [JsonProperty] internal double Diameter;
        [JsonProperty] internal double Length;

        public override Solid3d Get3dBody() => PointPartBody.Body(Location, Rotation, Diameter, Length);
        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(Get3dBody, Location);
    }

    internal static class PointPartBody
    {
        internal static Point3d[] Ends(Point3d location, double rotation, double diameter, double length)
        {
            var half = (length > 0 ? length : diameter) / 2 * new Vector3d(System.Math.Cos(rotation), System.Math.Sin(rotation), 0);
            return new[] { location - half, location + half };
        }

        internal static Solid3d Body(Point3d location, double rotation, double diameter, double length)
        {
            var ends = Ends(location, rotation, diameter, length);
            return PartBody.Prism(PartBody.Circle(diameter), ends[0], ends[1], 0);
        }
    }

    /// <summary>A part property: display name and value (Number, or Text when given).</summary>
    public class PressurePartProperty
    {
        [JsonProperty] public string DisplayName { get; internal set; } = "";
        [JsonProperty] internal double Number;
        [JsonProperty] internal string Text;
        public object Value => Text != null ? (object)Text : Number;
    }

    /// <summary>Property ids are the positions of the properties in the part's list.</summary>
    public class PressureNetworkPartData
    {
        readonly List<PressurePartProperty> mProperties;
        internal PressureNetworkPartData(List<PressurePartProperty> properties) { mProperties = properties; }
        public uint[] GetAllPropertyIds() => Enumerable.Range(0, mProperties.Count).Select(i => (uint)i).ToArray();
        public PressurePartProperty GetProperty(uint id) => mProperties[(int)id];
    }
}
