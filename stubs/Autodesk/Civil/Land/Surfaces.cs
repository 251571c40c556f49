// Stand-in for the CAD host's API: civil surfaces (TIN, grid, TIN volume), their vertices, triangles, cells and breaklines.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Settings;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Surface : Entity
    {
        [JsonProperty] public ObjectId FolderId { get; internal set; }
        /// <summary>Set when the surface's definition changed without a rebuild (e.g. a referenced surface changed).</summary>
        [JsonProperty] internal bool OutOfDate;
        public bool IsOutOfDate => OutOfDate;

        public virtual void Rebuild() { OutOfDate = false; }

        /// <summary>The surface as triangles in drawing coordinates.</summary>
        internal abstract List<Point3d[]> Faces();
        internal abstract IEnumerable<Point3d> VertexPoints();

        FaceIndex mIndex;
        internal void Changed() { mIndex = null; }

        internal bool TryFindElevationAtXY(double x, double y, out double z)
        {
            if (mIndex == null) mIndex = new FaceIndex(Faces());
            // FindElevationAtXY turns a false result from here into an
            // ArgumentOutOfRangeException. Civil 3D instead throws PointNotOnEntityException for a
            // point that is not on the surface.
            return mIndex.TryElevation(x, y, out z);
        }

        /// <summary>The surface's elevation at a plan point; throws when the point is outside the surface.</summary>
        public double FindElevationAtXY(double x, double y) =>
            TryFindElevationAtXY(x, y, out double z) ? z : throw new ArgumentOutOfRangeException(nameof(x), "The point is not on the surface " + Name);

        internal override IEnumerable<Point3d> ExtentPoints() => VertexPoints();
        public override Point3d GetPointAtParameter(double value) => VertexPoints().FirstOrDefault();
        public override Point3d GetPointAtDist(double value) => VertexPoints().FirstOrDefault();
    }

    public class TinSurface : Surface
    {
        List<Point3d> mPoints = new List<Point3d>();
        List<int[]> mTriangles = new List<int[]>();
        /// <summary>The vertices.</summary>
        [JsonProperty] internal List<Point3d> Points { get => mPoints; set { mPoints = value ?? new List<Point3d>(); Reset(); } }
        /// <summary>The triangles as 0-based index triples into Points.</summary>
        [JsonProperty] internal List<int[]> Triangles { get => Tris; set { mTriangles = value ?? new List<int[]>(); Reset(); } }
        /// <summary>Indexes of hidden triangles.</summary>
        [JsonProperty] internal List<int> HiddenTriangles = new List<int>();
        [JsonProperty] internal List<SurfaceOperationAddBreakline> Breaklines = new List<SurfaceOperationAddBreakline>();

        List<TinSurfaceVertex> mVertices;
        void Reset() { mVertices = null; Changed(); }

        /// <summary>The triangles; a surface given by its points alone (e.g. written by hand) is triangulated from them.</summary>
        List<int[]> Tris
        {
            get
            {
                if (mTriangles.Count == 0 && mPoints.Count >= 3) { mTriangles = Delaunay.Triangulate(mPoints); Changed(); }
                return mTriangles;
            }
        }

        public static ObjectId Create(string surfaceName, ObjectId styleId)
        {
            var db = styleId.IsNull ? HostApplicationServices.WorkingDatabase : styleId.Database;
            var surface = new TinSurface { Name = surfaceName ?? "", StyleId = styleId };
            surface.SetDatabaseDefaults();
            return db.AddObject(surface, db.ModelSpaceId);
        }

        internal List<TinSurfaceVertex> VertexList => mVertices ?? (mVertices = mPoints.Select(p => new TinSurfaceVertex(p)).ToList());
        public TinSurfaceVertexCollection Vertices => new TinSurfaceVertexCollection(VertexList);

        public TinSurfaceTriangleCollection GetTriangles(bool includeInvisibleTriangles)
        {
            var locked = LockedEdges();
            var verts = VertexList;
            var tris = Tris;
            var result = new List<TinSurfaceTriangle>();
            for (int i = 0; i < tris.Count; i++)
            {
                bool visible = !HiddenTriangles.Contains(i);
                if (!visible && !includeInvisibleTriangles) continue;
                var t = tris[i];
                result.Add(new TinSurfaceTriangle(verts[t[0]], verts[t[1]], verts[t[2]], visible,
                    locked.Contains(EdgeKey(t[0], t[1])), locked.Contains(EdgeKey(t[1], t[2])), locked.Contains(EdgeKey(t[2], t[0]))));
            }
            return new TinSurfaceTriangleCollection(result);
        }

        static long EdgeKey(int a, int b) => (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);

        /// <summary>Edges that join consecutive vertices of a breakline.</summary>
        HashSet<long> LockedEdges()
        {
            var result = new HashSet<long>();
            if (Breaklines.Count == 0) return result;
            var byXY = new Dictionary<(double, double), int>();
            for (int i = 0; i < mPoints.Count; i++) byXY[(Math.Round(mPoints[i].X, 6), Math.Round(mPoints[i].Y, 6))] = i;
            foreach (var op in Breaklines)
                foreach (var line in op.Lines)
                    for (int k = 0; k + 1 < line.Vertices.Length; k++)
                        if (byXY.TryGetValue((Math.Round(line.Vertices[k].X, 6), Math.Round(line.Vertices[k].Y, 6)), out int a)
                            && byXY.TryGetValue((Math.Round(line.Vertices[k + 1].X, 6), Math.Round(line.Vertices[k + 1].Y, 6)), out int b))
                            result.Add(EdgeKey(a, b));
            return result;
        }

        public SurfaceOperationAddBreaklineCollection BreaklinesDefinition => new SurfaceOperationAddBreaklineCollection(Breaklines);

        /// <summary>Adds points (a point on an existing vertex in plan replaces its elevation) and re-triangulates.</summary>
        public void AddVertices(Point3dCollection points)
        {
            var list = new List<Point3d>(mPoints);
            var byXY = new Dictionary<(double, double), int>();
            for (int i = 0; i < list.Count; i++) byXY[(Math.Round(list[i].X, 8), Math.Round(list[i].Y, 8))] = i;
            foreach (Point3d p in points)
            {
                var key = (Math.Round(p.X, 8), Math.Round(p.Y, 8));
                if (byXY.TryGetValue(key, out int i)) list[i] = p;
                else { byXY[key] = list.Count; list.Add(p); }
            }
            mPoints = list;
            Retriangulate();
        }

        public void DeleteVertices(IEnumerable<TinSurfaceVertex> vertices)
        {
            var remove = new HashSet<TinSurfaceVertex>(vertices.ToList());
            var verts = VertexList;
            mPoints = mPoints.Where((p, i) => !remove.Contains(verts[i])).ToList();
            Retriangulate();
        }

        void Retriangulate()
        {
            mTriangles = Delaunay.Triangulate(mPoints);
            HiddenTriangles.Clear();
            Reset();
        }

        /// <summary>Re-triangulates the surface from its points.</summary>
        public override void Rebuild() { Retriangulate(); base.Rebuild(); }

        internal override List<Point3d[]> Faces() =>
            Tris.Where((t, i) => !HiddenTriangles.Contains(i)).Select(t => new[] { mPoints[t[0]], mPoints[t[1]], mPoints[t[2]] }).ToList();
        internal override IEnumerable<Point3d> VertexPoints() => mPoints;
        public override void TransformBy(Matrix3d transform)
        {
            mPoints = mPoints.Select(p => p.TransformBy(transform)).ToList();
            foreach (var op in Breaklines) foreach (var line in op.Lines) line.Vertices = line.Vertices.Select(p => p.TransformBy(transform)).ToArray();
            Reset();
        }
    }

    public class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public class TinSurfaceEdge
    {
        internal TinSurfaceEdge(bool locked) { IsLocked = locked; }
        public bool IsLocked { get; }
    }

    public class TinSurfaceTriangle : IDisposable
    {
        internal TinSurfaceTriangle(TinSurfaceVertex v1, TinSurfaceVertex v2, TinSurfaceVertex v3, bool visible, bool locked1, bool locked2, bool locked3)
        {
            Vertex1 = v1; Vertex2 = v2; Vertex3 = v3; IsVisible = visible;
            Edge1 = new TinSurfaceEdge(locked1); Edge2 = new TinSurfaceEdge(locked2); Edge3 = new TinSurfaceEdge(locked3);
        }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
        /// <summary>Edge1 joins Vertex1 and Vertex2, Edge2 Vertex2 and Vertex3, Edge3 Vertex3 and Vertex1.</summary>
        public TinSurfaceEdge Edge1 { get; }
        public TinSurfaceEdge Edge2 { get; }
        public TinSurfaceEdge Edge3 { get; }
        public bool IsVisible { get; }
        public void Dispose() { }
    }

    public class TinSurfaceTriangleCollection : ItemList<TinSurfaceTriangle>, IDisposable
    {
        internal TinSurfaceTriangleCollection(List<TinSurfaceTriangle> items) : base(items) { }
        public void Dispose() { }
    }

    public class TinSurfaceVertexCollection : ItemList<TinSurfaceVertex>
    {
        internal TinSurfaceVertexCollection(List<TinSurfaceVertex> items) : base(items) { }
    }

    public class SurfaceBreakline
    {
        [JsonProperty] public Point3d[] Vertices { get; internal set; } = new Point3d[0];
    }

    public class SurfaceOperationAddBreakline
    {
        [JsonProperty] public SurfaceBreaklineType BreaklineType { get; internal set; }
        [JsonProperty] public string Description { get; internal set; } = "";
        [JsonProperty] public double MidOrdinateDistance { get; internal set; } = 1.0;
        [JsonProperty] internal List<SurfaceBreakline> Lines = new List<SurfaceBreakline>();
        public int Count => Lines.Count;
        public SurfaceBreakline this[int index] => Lines[index];
    }

    public class SurfaceOperationAddBreaklineCollection : ItemList<SurfaceOperationAddBreakline>
    {
        internal SurfaceOperationAddBreaklineCollection(List<SurfaceOperationAddBreakline> items) : base(items) { }
    }

    /// <summary>A grid surface: elevations at the nodes of a regular grid (row by row from the origin; NaN where there is none).</summary>
    public class GridSurface : Surface
    {
        [JsonProperty] internal Point2d Origin;
        [JsonProperty] internal double SpacingX = 1;
        [JsonProperty] internal double SpacingY = 1;
        /// <summary>Nodes per row.</summary>
        [JsonProperty] internal int Columns;
        [JsonProperty] internal List<double> Elevations = new List<double>();

        int Rows => Columns <= 0 ? 0 : Elevations.Count / Columns;
        GridSurfaceVertex Node(int row, int col)
        {
            double z = Elevations[row * Columns + col];
            return double.IsNaN(z) ? null : new GridSurfaceVertex(new Point3d(Origin.X + col * SpacingX, Origin.Y + row * SpacingY, z));
        }

        IEnumerable<GridSurfaceVertex> NodeList()
        {
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++) { var v = Node(r, c); if (v != null) yield return v; }
        }

        List<GridSurfaceCell> CellList()
        {
            var cells = new List<GridSurfaceCell>();
            for (int r = 0; r + 1 < Rows; r++)
                for (int c = 0; c + 1 < Columns; c++)
                {
                    GridSurfaceVertex bl = Node(r, c), br = Node(r, c + 1), tr = Node(r + 1, c + 1), tl = Node(r + 1, c);
                    if (bl != null && br != null && tr != null && tl != null) cells.Add(new GridSurfaceCell(bl, br, tr, tl));
                }
            return cells;
        }

        public GridSurfaceVertexCollection Vertices => new GridSurfaceVertexCollection(NodeList().ToList());
        public GridSurfaceCellCollection Cells => new GridSurfaceCellCollection(CellList());

        internal override List<Point3d[]> Faces()
        {
            var faces = new List<Point3d[]>();
            foreach (var c in CellList())
            {
                faces.Add(new[] { c.BottomLeftVertex.Location, c.BottomRightVertex.Location, c.TopRightVertex.Location });
                faces.Add(new[] { c.BottomLeftVertex.Location, c.TopRightVertex.Location, c.TopLeftVertex.Location });
            }
            return faces;
        }
        internal override IEnumerable<Point3d> VertexPoints() => NodeList().Select(v => v.Location);
    }

    public class GridSurfaceVertex
    {
        internal GridSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public class GridSurfaceCell
    {
        internal GridSurfaceCell(GridSurfaceVertex bl, GridSurfaceVertex br, GridSurfaceVertex tr, GridSurfaceVertex tl)
        { BottomLeftVertex = bl; BottomRightVertex = br; TopRightVertex = tr; TopLeftVertex = tl; }
        public GridSurfaceVertex BottomLeftVertex { get; }
        public GridSurfaceVertex BottomRightVertex { get; }
        public GridSurfaceVertex TopRightVertex { get; }
        public GridSurfaceVertex TopLeftVertex { get; }
    }

    public class GridSurfaceVertexCollection : ItemList<GridSurfaceVertex>
    {
        internal GridSurfaceVertexCollection(List<GridSurfaceVertex> items) : base(items) { }
    }

    public class GridSurfaceCellCollection : ItemList<GridSurfaceCell>
    {
        internal GridSurfaceCellCollection(List<GridSurfaceCell> items) : base(items) { }
    }

    /// <summary>A volume surface: the difference of a comparison surface over a base surface where both exist.</summary>
    public class TinVolumeSurface : Surface
    {
        [JsonProperty] internal ObjectId BaseSurfaceId;
        [JsonProperty] internal ObjectId ComparisonSurfaceId;
        [JsonProperty] internal double CutFactor = 1.0;
        [JsonProperty] internal double FillFactor = 1.0;

        void Overlay(out double cut, out double fill, List<Point3d[]> difference)
        {
            var b = Database.Find(BaseSurfaceId) as Surface;
            var c = Database.Find(ComparisonSurfaceId) as Surface;
            cut = fill = 0;
            if (b == null || c == null) return;
            SurfaceOverlay.Compute(b.Faces(), c.Faces(), out cut, out fill, difference);
        }

        public VolumeSurfaceProperties GetVolumeProperties()
        {
            Overlay(out double cut, out double fill, null);
            return new VolumeSurfaceProperties(cut, fill, cut * CutFactor, fill * FillFactor);
        }

        internal override List<Point3d[]> Faces()
        {
            var faces = new List<Point3d[]>();
            Overlay(out _, out _, faces);
            return faces;
        }
        internal override IEnumerable<Point3d> VertexPoints() => Faces().SelectMany(f => f);

        /// <summary>The surface's automation object: OutputTriangles is nine numbers (three corners x, y, z) per triangle.</summary>
        public object AcadObject => new AutomationObject(this);

        public sealed class AutomationObject
        {
            readonly TinVolumeSurface mSurface;
            internal AutomationObject(TinVolumeSurface surface) { mSurface = surface; }
            public double[] OutputTriangles => mSurface.Faces().SelectMany(f => f.SelectMany(p => new[] { p.X, p.Y, p.Z })).ToArray();
        }
    }

    public class VolumeSurfaceProperties
    {
        internal VolumeSurfaceProperties(double cut, double fill, double adjustedCut, double adjustedFill)
        {
            UnadjustedCutVolume = cut; UnadjustedFillVolume = fill; AdjustedCutVolume = adjustedCut; AdjustedFillVolume = adjustedFill;
        }
        public double UnadjustedCutVolume { get; }
        public double UnadjustedFillVolume { get; }
        /// <summary>Fill minus cut.</summary>
        public double UnadjustedNetVolume => UnadjustedFillVolume - UnadjustedCutVolume;
        public double AdjustedCutVolume { get; }
        public double AdjustedFillVolume { get; }
        public double AdjustedNetVolume => AdjustedFillVolume - AdjustedCutVolume;
    }
}
