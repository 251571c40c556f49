// Stand-in for the CAD host's API: regions, solids, surfaces and bodies, kept as triangle meshes (extrusion, ruled loft, sculpt from surfaces).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A planar area bounded by one closed loop (points in order).</summary>
    public class Region : Entity
    {
        [JsonProperty] List<Point3d> mBoundary = new List<Point3d>();
        public Region() { }
        internal IReadOnlyList<Point3d> Boundary => mBoundary;
        public double Area => MeshMath.Newell(mBoundary).Length / 2;
        public Vector3d Normal => MeshMath.Newell(mBoundary).GetNormal();

        /// <summary>One region for each closed loop: closed curves on their own, open curves chained end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            var open = new List<List<Point3d>>();
            string layer = null;
            for (int i = 0; i < curveSegments.Count; i++)
            {
                if (!(curveSegments[i] is Curve c)) continue;
                if (layer == null) layer = c.Layer;
                var pts = MeshMath.Dedupe(MeshMath.CurvePoints(c), false);
                if (pts.Count < 2) continue;
                if (c.Closed || pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-6) Add(result, MeshMath.Dedupe(pts, true), c.Layer);
                else open.Add(pts);
            }
            while (open.Count > 0)
            {
                var chain = new List<Point3d>(open[0]);
                open.RemoveAt(0);
                bool grown = true;
                while (grown && chain[0].DistanceTo(chain[chain.Count - 1]) > 1e-6)
                {
                    grown = false;
                    var end = chain[chain.Count - 1];
                    for (int k = 0; k < open.Count; k++)
                    {
                        var piece = open[k];
                        if (piece[0].DistanceTo(end) <= 1e-6) { }
                        else if (piece[piece.Count - 1].DistanceTo(end) <= 1e-6) { piece = new List<Point3d>(piece); piece.Reverse(); }
                        else continue;
                        chain.AddRange(piece.Skip(1));
                        open.RemoveAt(k);
                        grown = true;
                        break;
                    }
                }
                if (chain[0].DistanceTo(chain[chain.Count - 1]) <= 1e-6) Add(result, MeshMath.Dedupe(chain, true), layer ?? "0");
            }
            return result;
        }

        static void Add(DBObjectCollection result, List<Point3d> loop, string layer)
        {
            if (loop.Count < 3 || MeshMath.Newell(loop).Length <= 1e-12) return;
            var r = new Region { mBoundary = loop };
            r.Layer = layer;
            result.Add(r);
        }

        internal override IEnumerable<Point3d> ExtentPoints() => mBoundary;
        internal override IEnumerable<Point3d[]> MeshTriangles() => MeshMath.Triangles(mBoundary, MeshMath.Triangulate(mBoundary));
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < mBoundary.Count; i++) mBoundary[i] = mBoundary[i].TransformBy(transform); }
        public override void Explode(DBObjectCollection entitySet)
        {
            // Each boundary edge becomes a straight Line, so a curved edge comes out as a series
            // of chords. AutoCAD explodes a region into its own curve types, such as arcs.
            for (int i = 0; i < mBoundary.Count; i++) entitySet.Add(new Line(mBoundary[i], mBoundary[(i + 1) % mBoundary.Count]) { Layer = Layer, Color = Color });
        }
        internal override Entity CloneEntity() { var c = (Region)base.CloneEntity(); c.mBoundary = new List<Point3d>(mBoundary); return c; }
    }

    public class SweepOptions { }

    public class LoftOptions
    {
        internal bool Ruled;
    }

    public class LoftOptionsBuilder
    {
        public bool Ruled { get; set; }
        public LoftOptions ToLoftOptions() => new LoftOptions { Ruled = Ruled };
    }

    public class LoftProfile : DisposableWrapper
    {
        public LoftProfile(Entity entity) { Entity = entity; }
        public Entity Entity { get; }
    }

    /// <summary>Triangle mesh of a solid, surface or body: vertices and triangles as index triples (flat list).</summary>
    class MeshStore
    {
        [JsonProperty] internal List<Point3d> Vertices = new List<Point3d>();
        [JsonProperty] internal List<int> Triangles = new List<int>();
        internal IEnumerable<Point3d[]> All() => MeshMath.Triangles(Vertices, Triangles);
        internal void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = Vertices[i].TransformBy(m);
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            if (det < 0) for (int i = 0; i + 2 < Triangles.Count; i += 3) (Triangles[i + 1], Triangles[i + 2]) = (Triangles[i + 2], Triangles[i + 1]);
        }
        internal MeshStore Copy() => new MeshStore { Vertices = new List<Point3d>(Vertices), Triangles = new List<int>(Triangles) };
        internal void Loft(LoftProfile[] sections, bool solid)
        {
            MeshMath.Loft(sections.Select(p => p.Entity).ToList(), solid, Vertices, Triangles);
            if (Triangles.Count == 0) throw new ArgumentException("At least two cross sections are needed");
        }
    }

    public class Solid3d : Entity
    {
        [JsonProperty] MeshStore mMesh = new MeshStore();
        public Solid3d() { }
        public bool RecordHistory { get; set; }
        public double Area => MeshMath.Area(mMesh.All());
        public double Volume => MeshMath.Volume(mMesh.All());
        internal override IEnumerable<Point3d> ExtentPoints() => mMesh.Vertices;
        internal override IEnumerable<Point3d[]> MeshTriangles() => mMesh.All();
        public override void TransformBy(Matrix3d transform) => mMesh.TransformBy(transform);
        internal override Entity CloneEntity() { var c = (Solid3d)base.CloneEntity(); c.mMesh = mMesh.Copy(); return c; }

        public void CreateExtrudedSolid(Entity sweepEntity, Vector3d directionVector, SweepOptions sweepOptions)
        {
            // The sweepOptions argument is ignored, so a draft angle or any other sweep option has
            // no effect. AutoCAD applies these options.
            MeshMath.Extrude(MeshMath.Loop(sweepEntity), directionVector, mMesh.Vertices, mMesh.Triangles);
            if (mMesh.Triangles.Count == 0) throw new ArgumentException("The profile is not a closed planar area");
        }

        /// <summary>
        /// The guide profiles, the path profile and the loft options, Ruled included, are all
        /// ignored here. AutoCAD uses them to shape the lofted solid.
        /// </summary>
        public void CreateLoftedSolid(LoftProfile[] crossSectionsProfiles, LoftProfile[] guideProfiles, LoftProfile pathProfile, LoftOptions options)
            => mMesh.Loft(crossSectionsProfiles, true);

        /// <summary>The solid enclosed by the given surfaces: their faces joined into one mesh.</summary>
        public void CreateSculptedSolid(Entity[] limitingBodies, IntegerCollection limitingFlags)
        {
            // The limitingFlags argument is ignored, and null bodies are skipped. The surfaces'
            // triangles are only gathered into one mesh, not trimmed against each other. AutoCAD
            // trims the limiting bodies down to the volume they enclose.
            mMesh = new MeshStore();
            MeshMath.Append(limitingBodies.Where(b => b != null).SelectMany(b => b.MeshTriangles()), mMesh.Vertices, mMesh.Triangles);
        }
    }

    public class Surface : Entity
    {
        [JsonProperty] internal MeshStore mMesh = new MeshStore();
        public Surface() { }
        internal override IEnumerable<Point3d> ExtentPoints() => mMesh.Vertices;
        internal override IEnumerable<Point3d[]> MeshTriangles() => mMesh.All();
        public override void TransformBy(Matrix3d transform) => mMesh.TransformBy(transform);
        internal override Entity CloneEntity() { var c = (Surface)base.CloneEntity(); c.mMesh = mMesh.Copy(); return c; }

        public static Surface CreateLoftedSurface(LoftProfile[] crossSectionsProfiles, LoftProfile[] guideProfiles, LoftProfile pathProfile, LoftOptions options)
        {
            var s = new Surface();
            // As with the lofted solid, guides, path and options are ignored here. AutoCAD honours
            // them.
            s.mMesh.Loft(crossSectionsProfiles, false);
            return s;
        }
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface() { }
        public void CreateFromRegion(Region region)
        {
            mMesh = new MeshStore();
            mMesh.Vertices.AddRange(region.Boundary);
            mMesh.Triangles.AddRange(MeshMath.Triangulate(mMesh.Vertices));
        }
    }

    public class Body : Entity
    {
        [JsonProperty] MeshStore mMesh = new MeshStore();
        public Body() { }
        internal override IEnumerable<Point3d> ExtentPoints() => mMesh.Vertices;
        internal override IEnumerable<Point3d[]> MeshTriangles() => mMesh.All();
        public override void TransformBy(Matrix3d transform) => mMesh.TransformBy(transform);
        internal override Entity CloneEntity() { var c = (Body)base.CloneEntity(); c.mMesh = mMesh.Copy(); return c; }
    }
}
