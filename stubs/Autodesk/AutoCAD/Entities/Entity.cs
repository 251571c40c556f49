// Stand-in for the CAD host's API: the drawable entity base (layer, color, extents, transformation, explode), extents, hyperlinks, materials.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        internal static Extents3d FromPoints(IEnumerable<Point3d> points)
        {
            bool first = true; var e = new Extents3d();
            foreach (var p in points)
            {
                if (first) { e = new Extents3d(p, p); first = false; }
                else e.AddPoint(p);
            }
            return e;
        }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public class HyperLink
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
    }

    public class HyperLinkCollection : ItemList<HyperLink>
    {
        internal HyperLinkCollection(List<HyperLink> items) : base(items) { }
    }

    public class Material : DBObject
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
    }

    public class Entity : DBObject
    {
        [JsonProperty] string mLayer = "0";
        [JsonProperty] Color mColor;
        [JsonProperty] Transparency mTransparency;
        [JsonProperty] string mMaterial;
        [JsonProperty] List<HyperLink> mHyperlinks;

        public string Layer { get => mLayer; set => mLayer = value; }
        public Color Color { get => mColor ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); set => mColor = value; }
        public int ColorIndex { get => Color.ColorIndex; set => mColor = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
        public Transparency Transparency { get => mTransparency; set => mTransparency = value; }
        public string Material { get => mMaterial ?? "ByLayer"; set => mMaterial = value; }
        [JsonProperty] public bool Visible { get; set; } = true;
        public HyperLinkCollection Hyperlinks => new HyperLinkCollection(mHyperlinks ?? (mHyperlinks = new List<HyperLink>()));

        /// <summary>
        /// In this stub only a null layer is put back to "0", whereas AutoCAD applies the
        /// database's current layer, color, linetype and other defaults.
        /// </summary>
        public void SetDatabaseDefaults() { if (mLayer == null) mLayer = "0"; }

        /// <summary>Points whose bounding box is the entity's extents (vertices, samples of curves, mesh nodes).</summary>
        internal virtual IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();

        /// <summary>The entity's faces as triangles (for solids, surfaces, bodies, regions, meshes and faces).</summary>
        internal virtual IEnumerable<Point3d[]> MeshTriangles() => Enumerable.Empty<Point3d[]>();

        /// <summary>
        /// When a class adds no extent points, this stub returns default all-zero extents, whereas
        /// AutoCAD throws for an entity that has no extents.
        /// </summary>
        public virtual Extents3d GeometricExtents => Extents3d.FromPoints(ExtentPoints());

        /// <summary>Transforms the entity's stored geometry.</summary>
        public virtual void TransformBy(Matrix3d transform) { }

        /// <summary>Adds the simpler entities this one is made of (not database resident).</summary>
        public virtual void Explode(DBObjectCollection entitySet) { }

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = CloneEntity();
            copy.TransformBy(transform);
            return copy;
        }

        /// <summary>A non-resident copy; subclasses deep-copy their lists.</summary>
        internal virtual Entity CloneEntity()
        {
            var e = (Entity)MemberwiseClone();
            e.ObjectId = ObjectId.Null;
            e.OwnerId = ObjectId.Null;
            if (mHyperlinks != null) e.mHyperlinks = new List<HyperLink>(mHyperlinks);
            return e;
        }
    }
}
