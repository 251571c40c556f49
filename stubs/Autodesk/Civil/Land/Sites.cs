// Stand-in for the CAD host's API: sites, parcels, feature lines, object folders and the civil event log.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public class Site : Entity
    {
        public static ObjectId Create(CivilDocument civilDocument, string name)
        {
            var db = civilDocument.Database;
            var site = new Site { Name = name ?? "" };
            site.SetDatabaseDefaults();
            return db.AddObject(site, db.ModelSpaceId);
        }

        public ObjectIdCollection GetAlignmentIds() => new ObjectIdCollection(Database.ObjectsOf<Alignment>().Where(a => a.SiteId == ObjectId));
        public ObjectIdCollection GetFeatureLineIds() => new ObjectIdCollection(Database.ObjectsOf<FeatureLine>().Where(f => f.SiteId == ObjectId));
        public ObjectIdCollection GetParcelIds() => new ObjectIdCollection(Database.ObjectsOf<Parcel>().Where(p => p.SiteId == ObjectId));
        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
        public override Point3d GetPointAtParameter(double value) => Point3d.Origin;
    }

    public class Parcel : Entity
    {
        [JsonProperty] public int Number { get; set; }
        [JsonProperty] internal ObjectId SiteId;
        /// <summary>The closed boundary.</summary>
        [JsonProperty] internal List<Point3d> Boundary = new List<Point3d>();

        internal override double ParamAtEnd => PointChain.Segments(Boundary, true);
        public override Point3d GetPointAtParameter(double value) => PointChain.PointAt(Boundary, true, value);
        public override double GetDistanceAtParameter(double value) => PointChain.DistanceAt(Boundary, true, value);
        public override double GetParameterAtDistance(double dist) => PointChain.ParameterAt(Boundary, true, dist);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override IEnumerable<Point3d> ExtentPoints() => Boundary;
        public override void TransformBy(Matrix3d transform) { Boundary = Boundary.Select(p => p.TransformBy(transform)).ToList(); }
    }

    /// <summary>A feature line: a 3d chain of points with elevations, optionally on a site.</summary>
    public class FeatureLine : Feature
    {
        [JsonProperty] public ObjectId SiteId { get; internal set; }
        [JsonProperty] internal List<Point3d> Points = new List<Point3d>();

        public static ObjectId Create(string name, ObjectId entityId) => Create(name, entityId, ObjectId.Null);

        /// <summary>Makes a feature line from a 3d polyline (its vertices become the points); the polyline is erased.</summary>
        public static ObjectId Create(string name, ObjectId entityId, ObjectId siteId)
        {
            var db = entityId.Database;
            var source = db.Find(entityId) as Curve ?? throw new ArgumentException("Not a curve", nameof(entityId));
            var points = new List<Point3d>();
            // Only vertices are kept, so polyline bulges become straight chords, and a curve of
            // any other kind gives just its start and end points. Civil 3D feature lines keep arc
            // segments.
            if (source is Polyline3d p3) points.AddRange(p3.Vertices);
            else if (source is Polyline p) for (int i = 0; i < p.NumberOfVertices; i++) points.Add(p.GetPoint3dAt(i));
            else { points.Add(source.StartPoint); points.Add(source.EndPoint); }
            if (source.Closed && points.Count > 1 && !points[0].IsEqualTo(points[points.Count - 1])) points.Add(points[0]);
            var line = new FeatureLine { Name = name ?? "", SiteId = siteId, Points = points };
            line.Layer = source.Layer;
            SettingsRoot.Ensure(db);
            line.StyleId = new StylesRoot(db).FeatureLineStyles[0];
            var id = db.AddObject(line, db.ModelSpaceId);
            source.Erase();
            return id;
        }

        static bool IsPI(IList<Point3d> p, int i)
        {
            if (i == 0 || i == p.Count - 1) return true;
            var a = new Vector2d(p[i].X - p[i - 1].X, p[i].Y - p[i - 1].Y);
            var b = new Vector2d(p[i + 1].X - p[i].X, p[i + 1].Y - p[i].Y);
            if (a.Length < 1e-9 || b.Length < 1e-9) return false;
            return Math.Abs(a.X * b.Y - a.Y * b.X) > 1e-9 * a.Length * b.Length || a.X * b.X + a.Y * b.Y < 0;
        }

        /// <summary>PIPoint: the ends and the points where the line turns in plan; ElevationPoint: every point (each carries an elevation).</summary>
        public Point3dCollection GetPoints(FeatureLinePointType type)
        {
            var result = new Point3dCollection();
            for (int i = 0; i < Points.Count; i++)
                if (type != FeatureLinePointType.PIPoint || IsPI(Points, i)) result.Add(Points[i]);
            return result;
        }

        internal override double ParamAtEnd => PointChain.Segments(Points, false);
        public override Point3d GetPointAtParameter(double value) => PointChain.PointAt(Points, false, value);
        public override double GetDistanceAtParameter(double value) => PointChain.DistanceAt(Points, false, value);
        public override double GetParameterAtDistance(double dist) => PointChain.ParameterAt(Points, false, dist);
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        internal override IEnumerable<Point3d> ExtentPoints() => Points;
        public override void TransformBy(Matrix3d transform) { Points = Points.Select(p => p.TransformBy(transform)).ToList(); }
    }

    /// <summary>An object folder of the drawing's prospector tree; its parent folder is its owner.</summary>
    public class Folder : DBObject
    {
        [JsonProperty] public string Name { get; set; } = "";
        /// <summary>For a root folder: the kind of objects it holds (a class name such as "Surface", or an alignment type such as "Centerline").</summary>
        [JsonProperty] internal string RootOf;

        public ObjectId GetParent() => Database.Find(OwnerId) is Folder ? OwnerId : ObjectId.Null;
        public ObjectIdCollection GetSubFolders() => new ObjectIdCollection(Database.ObjectsOf<Folder>().Where(f => f.OwnerId == ObjectId));
    }

    public static class FolderUtil
    {
        static ObjectId Root(Database db, string kind) => db.ObjectsOf<Folder>().FirstOrDefault(f => f.RootOf == kind)?.ObjectId ?? ObjectId.Null;
        public static ObjectId GetAlignmentRootFolder(AlignmentType type, Database db) => Root(db, type.ToString());
        public static ObjectId GetNonAlignmentRootFolder(RXClass rxClass, Database db) => Root(db, rxClass?.Name);
    }

    public static class Event
    {
        public enum Type { ERROR, INFORMATIONAL, WARNING }
        public static void Log(Type type, string source, string description) => Console.WriteLine(type + ": " + source + ": " + description);
    }
}
