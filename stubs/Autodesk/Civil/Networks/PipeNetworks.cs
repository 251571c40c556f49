// Stand-in for the CAD host's API: gravity pipe networks (Network, Part, Pipe, Structure, part data) and the prism
// bodies of network and bridge parts. A pipe persists its end points, shape and sizes; a structure its position,
// rotation and size; the network finds its parts by their NetworkId. Bodies are lofted solids built from those values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public enum PartType { Other, Pipe, Structure }

    public enum SweptShapeType { Round, Circular, Rectangular }

    /// <summary>Size parameter contexts of a part family (those starting with Pipe/Struct apply to pipe/structure families).</summary>
    public enum PartContextType { Undefined, PartSizeName, Material, PipeInnerDiameter, PipeOuterDiameter, PipeInnerHeight, PipeWallThickness, StructInnerDiameter, StructHeight }

    public class Network : Entity
    {
        [JsonProperty] public ObjectId FolderId { get; internal set; }
        public ObjectIdCollection GetPipeIds() => new ObjectIdCollection(Database.ObjectsOf<Pipe>().Where(p => p.NetworkId == ObjectId));
        public ObjectIdCollection GetStructureIds() => new ObjectIdCollection(Database.ObjectsOf<Structure>().Where(p => p.NetworkId == ObjectId));
        internal override IEnumerable<Point3d> ExtentPoints() => Database.ObjectsOf<Part>().Where(p => p.NetworkId == ObjectId).SelectMany(p => p.ExtentPoints()).ToList();
    }

    public abstract class Part : Entity
    {
        [JsonProperty] public ObjectId NetworkId { get; internal set; }
        [JsonProperty] public ObjectId PartFamilyId { get; internal set; }
        [JsonProperty] internal string SizeName = "";
        [JsonProperty] internal List<PartDataField> PartDataList = new List<PartDataField>();
        [JsonProperty] internal List<string> PayItems = new List<string>();

        public PartDataRecord PartData => new PartDataRecord(PartDataList);
        public string PartSizeName => string.IsNullOrEmpty(SizeName) ? DerivedSizeName() : SizeName;
        internal abstract string DerivedSizeName();
    }

    public class Pipe : Part
    {
        [JsonProperty] public override Point3d StartPoint { get; set; }
        [JsonProperty] public override Point3d EndPoint { get; set; }
        [JsonProperty] public SweptShapeType CrossSectionalShape { get; internal set; }
        [JsonProperty] public double InnerDiameterOrWidth { get; internal set; }
        [JsonProperty] public double OuterDiameterOrWidth { get; internal set; }
        [JsonProperty] public double InnerHeight { get; internal set; }
        [JsonProperty] public double OuterHeight { get; internal set; }
        [JsonProperty] public ObjectId StartStructureId { get; internal set; }
        [JsonProperty] public ObjectId EndStructureId { get; internal set; }

        /// <summary>The outer body: the cross section (round or rectangular) swept from the start to the end point.</summary>
        public Solid3d Solid3dBody => PartBody.Prism(CrossSectionalShape == SweptShapeType.Rectangular
            ? PartBody.Rectangle(OuterDiameterOrWidth, OuterHeight) : PartBody.Circle(OuterDiameterOrWidth), StartPoint, EndPoint, 0);

        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(() => Solid3dBody, StartPoint, EndPoint);
        internal override string DerivedSizeName() => CrossSectionalShape == SweptShapeType.Rectangular
            ? string.Format(CultureInfo.InvariantCulture, "{0}x{1} {2}", InnerDiameterOrWidth, InnerHeight, CrossSectionalShape)
            : string.Format(CultureInfo.InvariantCulture, "{0} {1}", InnerDiameterOrWidth, CrossSectionalShape);
    }

    /// <summary>A structure: Location is its top (rim) centre; the body reaches Height below it, round (Diameter) or rectangular (Width x Length), turned by Rotation.</summary>
    public class Structure : Part
    {
        [JsonProperty] public Point3d Location { get; internal set; }
        [JsonProperty] internal double Rotation;
        [JsonProperty] internal double Diameter;
        [JsonProperty] internal double Width;
        [JsonProperty] internal double Length;
        [JsonProperty] internal double Height;

        public Solid3d Solid3dBody => PartBody.Prism(Diameter > 0 ? PartBody.Circle(Diameter) : PartBody.Rectangle(Width, Length),
            new Point3d(Location.X, Location.Y, Location.Z - Height), Location, Rotation);

        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(() => Solid3dBody, Location);
        internal override string DerivedSizeName() => Diameter > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0} Round", Diameter)
            : string.Format(CultureInfo.InvariantCulture, "{0}x{1} Rectangular", Width, Length);
    }

    /// <summary>A part data field: description, value (Number, or Text when given) and units.</summary>
    public class PartDataField
    {
        [JsonProperty] public string Description { get; internal set; } = "";
        [JsonProperty] public string Units { get; internal set; } = "";
        [JsonProperty] internal double Number;
        [JsonProperty] internal string Text;
        public object Value => Text != null ? (object)Text : Number;
    }

    public class PartDataRecord : ItemList<PartDataField>
    {
        internal PartDataRecord(List<PartDataField> fields) : base(fields) { }
        public PartDataField[] GetAllDataFields() => Items.ToArray();
    }

    /// <summary>Prism bodies: a planar section placed perpendicular to a path and lofted (ruled) from start to end.</summary>
    internal static class PartBody
    {
        internal static List<Point2d> Circle(double diameter, int segments = 24)
        {
            var pts = new List<Point2d>();
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments;
                pts.Add(new Point2d(diameter / 2 * Math.Cos(a), diameter / 2 * Math.Sin(a)));
            }
            return pts;
        }

        internal static List<Point2d> Rectangle(double width, double height) => new List<Point2d>
        {
            new Point2d(width / 2, height / 2), new Point2d(-width / 2, height / 2), new Point2d(-width / 2, -height / 2), new Point2d(width / 2, -height / 2)
        };

        /// <summary>The vertices of the body, or the given points when the part has no body.</summary>
        internal static IEnumerable<Point3d> ExtentPoints(Func<Solid3d> body, params Point3d[] fallback)
        {
            try { using (var solid = body()) return solid.ExtentPoints().ToList(); }
            catch (InvalidOperationException) { return fallback; }
        }

        /// <summary>
        /// Section axes: x to the right of the path (horizontal), y up across it; for a vertical path x is world X and
        /// y world Y. The section is turned by rotation (radians, counter-clockwise) about the path.
        /// </summary>
        internal static Solid3d Prism(IList<Point2d> section, Point3d start, Point3d end, double rotation)
        {
            Vector3d dir = end - start;
            if (dir.Length == 0 || section.Count < 3) throw new InvalidOperationException("The part has no extent to make a body from.");
            dir = dir.GetNormal();
            Vector3d side = dir.CrossProduct(Vector3d.ZAxis), x, y;
            if (side.Length < 1e-9) { x = Vector3d.XAxis; y = dir.CrossProduct(x).GetNormal(); }
            else { x = side.GetNormal(); y = x.CrossProduct(dir).GetNormal(); }
            double c = Math.Cos(rotation), s = Math.Sin(rotation), area = 0;
            for (int i = 0; i < section.Count; i++) area += section[i].X * section[(i + 1) % section.Count].Y - section[(i + 1) % section.Count].X * section[i].Y;
            // the section polygons turn counter-clockwise seen from the end, so the solid's faces are oriented alike
            var ordered = area * x.CrossProduct(y).DotProduct(dir) < 0 ? section.Reverse().ToList() : section.ToList();
            Func<Point3d, Point3d[]> place = o => ordered.Select(p => o + (p.X * c - p.Y * s) * x + (p.X * s + p.Y * c) * y).ToArray();
            var bottom = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(place(start)), true);
            var top = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(place(end)), true);
            var solid = new Solid3d();
            solid.CreateLoftedSolid(new[] { new LoftProfile(bottom), new LoftProfile(top) }, new LoftProfile[0], null,
                new LoftOptionsBuilder { Ruled = true }.ToLoftOptions());
            return solid;
        }
    }
}
