// Stand-in for the CAD host's API: boundary representation of a mesh-backed entity and its 2d mesher (elements are the entity's triangles).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Brep : IDisposable
    {
        public Brep(Entity entity) { Entity = entity; }
        internal Entity Entity { get; }
        internal List<Point3d[]> Triangles() => Entity?.MeshTriangles().ToList() ?? new List<Point3d[]>();
        public void Dispose() { }
    }

    public class Mesh2dControl : IDisposable
    {
        public Mesh2dControl() { }
        public double DistanceTolerance { get; set; }
        public void Dispose() { }
    }

    public class Mesh2dFilter : IDisposable
    {
        internal readonly List<Brep> Breps = new List<Brep>();
        public Mesh2dFilter() { }
        /// <summary>
        /// The value argument is ignored and any key that is not a Brep is dropped, so no
        /// Mesh2dControl tolerance has any effect here. Mesh2d just lists the entities' stored
        /// triangles, whereas the host meshes each Brep's faces to the control's tolerances.
        /// </summary>
        public void Insert(object key, object value) { if (key is Brep b) Breps.Add(b); }
        public void Dispose() { }
    }

    public class Node : IDisposable
    {
        internal Node(Point3d point) { Point = point; }
        public Point3d Point { get; }
        public void Dispose() { }
    }

    public class Element2dNodeEnumerable : IEnumerable<Node>
    {
        readonly Point3d[] mPoints;
        internal Element2dNodeEnumerable(Point3d[] points) { mPoints = points; }
        public IEnumerator<Node> GetEnumerator() => mPoints.Select(p => new Node(p)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Element2d : IDisposable
    {
        readonly Point3d[] mPoints;
        internal Element2d(Point3d[] points) { mPoints = points; }
        public Element2dNodeEnumerable Nodes => new Element2dNodeEnumerable(mPoints);
        public void Dispose() { }
    }

    public class Mesh2dElement2dEnumerable : IEnumerable<Element2d>
    {
        readonly List<Point3d[]> mTriangles;
        internal Mesh2dElement2dEnumerable(List<Point3d[]> triangles) { mTriangles = triangles; }
        public IEnumerator<Element2d> GetEnumerator() => mTriangles.Select(t => new Element2d(t)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh2d : IDisposable
    {
        readonly List<Point3d[]> mTriangles;
        public Mesh2d(Mesh2dFilter filter) { mTriangles = filter.Breps.SelectMany(b => b.Triangles()).ToList(); }
        public Mesh2dElement2dEnumerable Element2ds => new Mesh2dElement2dEnumerable(mTriangles);
        public void Dispose() { }
    }
}
