// Stand-in for the CAD host's API: assemblies, assembly groups and subassemblies with their template section
// (points with codes, offset and elevation; links and shapes with codes) that Corridor.Rebuild applies at stations.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public enum SubassemblySideType { None, Left, Right }

    public class Assembly : Entity
    {
        [JsonProperty] internal List<AssemblyGroup> GroupList = new List<AssemblyGroup>();
        public AssemblyGroupCollection Groups => new AssemblyGroupCollection(GroupList);
        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
    }

    public class AssemblyGroup
    {
        [JsonProperty] public string Name { get; internal set; } = "";
        [JsonProperty] internal List<ObjectId> SubassemblyIds = new List<ObjectId>();
        public ObjectIdCollection GetSubassemblyIds() => new ObjectIdCollection(SubassemblyIds);
    }

    public class AssemblyGroupCollection : ItemList<AssemblyGroup>
    {
        internal AssemblyGroupCollection(List<AssemblyGroup> items) : base(items) { }
    }

    /// <summary>A subassembly: its side and its template section, with offsets measured from the baseline.</summary>
    public class Subassembly : Entity
    {
        [JsonProperty] public SubassemblySideType Side { get; internal set; }
        [JsonProperty] internal List<CalculatedPoint> PointList = new List<CalculatedPoint>();
        [JsonProperty] internal List<Link> LinkList = new List<Link>();
        [JsonProperty] internal List<Shape> ShapeList = new List<Shape>();

        public bool HasSide => Side != SubassemblySideType.None;
        public LinkCollection Links => new LinkCollection(LinkList);
        public ShapeCollection Shapes => new ShapeCollection(ShapeList);
        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();

        /// <summary>The template section as an applied subassembly (placed by its parent applied assembly's station).</summary>
        internal AppliedSubassembly Apply() => new AppliedSubassembly
        {
            SubassemblyId = ObjectId,
            PointList = PointList.Select(p => p.Copy()).ToList(),
            LinkList = LinkList.Select(l => new CalculatedLink { Codes = (string[])(l.Codes ?? new string[0]).Clone(), Points = new List<int>(l.Points) }).ToList(),
            ShapeList = ShapeList.Select(s => new CalculatedShape { Codes = (string[])(s.Codes ?? new string[0]).Clone(), Links = new List<int>(s.Links) }).ToList()
        };
    }

    /// <summary>A template link: codes and the indices of its points in the subassembly's point list.</summary>
    public class Link
    {
        [JsonProperty] public string[] Codes { get; internal set; } = new string[0];
        [JsonProperty] internal List<int> Points = new List<int>();
    }

    public class LinkCollection : ItemList<Link>
    {
        internal LinkCollection(List<Link> items) : base(items) { }
    }

    /// <summary>A template shape: codes and the indices of its boundary links in the subassembly's link list.</summary>
    public class Shape
    {
        [JsonProperty] public string[] Codes { get; internal set; } = new string[0];
        [JsonProperty] internal List<int> Links = new List<int>();
    }

    public class ShapeCollection : ItemList<Shape>
    {
        internal ShapeCollection(List<Shape> items) : base(items) { }
    }
}
