// Stand-in for the CAD host's API: points, texts, faces, polyface and subdivision meshes, block references and plain annotation entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }

    public class DBPoint : Entity
    {
        [JsonProperty] Point3d mPosition;
        public DBPoint() { }
        public Point3d Position { get => mPosition; set => mPosition = value; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { mPosition };
        public override void TransformBy(Matrix3d transform) => mPosition = mPosition.TransformBy(transform);
    }

    public class DBText : Entity
    {
        [JsonProperty] public Point3d Position { get; set; }
        [JsonProperty] public string TextString { get; set; } = "";
        [JsonProperty] public double Height { get; set; } = 2.5;
        [JsonProperty] public double Rotation { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            // In this stub the width is estimated as 0.6 of the height per character, so the box
            // only approximates the one AutoCAD measures from the font's real glyphs.
            var along = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0) * (TextString.Length * Height * 0.6);
            var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0) * Height;
            return new[] { Position, Position + along, Position + up, Position + along + up };
        }
        public override void TransformBy(Matrix3d transform)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
            Height *= transform.GetScale();
            Position = Position.TransformBy(transform);
            Rotation = Math.Atan2(x.Y, x.X);
        }
    }

    /// <summary>Multi-line text; its size is estimated from the text (average glyph width 0.6 of the height, line spacing 5/3).</summary>
    public class MText : Entity
    {
        [JsonProperty] public Point3d Location { get; set; }
        [JsonProperty] public string Contents { get; set; } = "";
        [JsonProperty] public double TextHeight { get; set; } = 2.5;
        [JsonProperty] public double Width { get; set; }
        [JsonProperty] public double Rotation { get; set; }
        [JsonProperty] public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public string Text => string.Join("\n", Lines);
        /// <summary>
        /// In this stub only paragraph breaks and braces are stripped, so other formatting codes
        /// stay in Text and in the size estimates, whereas AutoCAD removes them.
        /// </summary>
        string[] Lines => Contents.Replace("\\P", "\n").Replace("{", "").Replace("}", "").Split('\n');
        public double ActualHeight { get { int n = Lines.Length; return TextHeight * (n + (n - 1) * 2.0 / 3); } }
        public double ActualWidth => Lines.Max(l => l.Length) * TextHeight * 0.6;
        /// <summary>
        /// In this stub only the insertion point is reported, so the extents collapse to a single
        /// point, whereas AutoCAD bounds the whole text block.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Location };
        public override void TransformBy(Matrix3d transform)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
            double s = transform.GetScale();
            TextHeight *= s; Width *= s;
            Location = Location.TransformBy(transform);
            Rotation = Math.Atan2(x.Y, x.X);
        }
    }

    /// <summary>
    /// In this stub the class has no geometry, so its extents come out all-zero, TransformBy leaves
    /// it unchanged and exploding it adds nothing, whereas AutoCAD dimensions have real extents and
    /// explode into lines, arrowheads and text.
    /// </summary>
    public class Dimension : Entity { }

    /// <summary>
    /// In this stub hatches have no boundary or pattern, so they give all-zero extents and cannot
    /// be transformed or exploded, unlike AutoCAD hatches.
    /// </summary>
    public class Hatch : Entity { }

    /// <summary>A 3d face of three or four corners (a triangle repeats its third corner).</summary>
    public class Face : Entity
    {
        [JsonProperty] Point3d[] mVertices = new Point3d[4];
        public Face() { }
        /// <summary>
        /// In this stub the four edge-visibility flags are ignored and not stored, whereas AutoCAD
        /// keeps the visibility of each edge.
        /// </summary>
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4, bool edge1Visibility, bool edge2Visibility, bool edge3Visibility, bool edge4Visibility)
        {
            mVertices = new[] { pointer1, pointer2, pointer3, pointer4 };
        }
        public Point3d GetVertexAt(short n) => mVertices[n];
        internal override IEnumerable<Point3d> ExtentPoints() => mVertices;
        internal override IEnumerable<Point3d[]> MeshTriangles()
        {
            yield return new[] { mVertices[0], mVertices[1], mVertices[2] };
            if (!mVertices[3].IsEqualTo(mVertices[2]) && !mVertices[3].IsEqualTo(mVertices[0])) yield return new[] { mVertices[0], mVertices[2], mVertices[3] };
        }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < 4; i++) mVertices[i] = mVertices[i].TransformBy(transform); }
        internal override Entity CloneEntity() { var c = (Face)base.CloneEntity(); c.mVertices = (Point3d[])mVertices.Clone(); return c; }
    }

    public abstract class Vertex : Entity { }

    public class PolyFaceMeshVertex : Vertex
    {
        [JsonProperty] Point3d mPosition;
        public PolyFaceMeshVertex() { }
        public PolyFaceMeshVertex(Point3d position) { mPosition = position; }
        public Point3d Position { get => mPosition; set => mPosition = value; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { mPosition };
        public override void TransformBy(Matrix3d transform) => mPosition = mPosition.TransformBy(transform);
    }

    /// <summary>A face of a polyface mesh: four 1-based vertex indices (negative: edge invisible; 0: unused corner).</summary>
    public class FaceRecord : Vertex
    {
        [JsonProperty] short[] mIndices = new short[4];
        public FaceRecord() { }
        public FaceRecord(short vertexIndex1, short vertexIndex2, short vertexIndex3, short vertexIndex4) { mIndices = new[] { vertexIndex1, vertexIndex2, vertexIndex3, vertexIndex4 }; }
        public short GetVertexAt(int cornerIndex) => mIndices[cornerIndex];
    }

    /// <summary>A mesh whose vertices and face records are objects it owns; enumerating it yields their ids (vertices first).</summary>
    public class PolyFaceMesh : Entity, IEnumerable
    {
        List<Point3d> mDetachedVertices; // a non-resident copy (exploded block) keeps its geometry here
        List<short[]> mDetachedFaces;

        public PolyFaceMesh() { }

        IEnumerable<DBObject> Children => ObjectId.IsNull || Database == null ? Enumerable.Empty<DBObject>() : Database.OwnedBy(ObjectId);
        List<Point3d> VertexPositions => mDetachedVertices ?? Children.OfType<PolyFaceMeshVertex>().Select(v => v.Position).ToList();
        List<short[]> Faces => mDetachedFaces ?? Children.OfType<FaceRecord>().Select(f => new[] { f.GetVertexAt(0), f.GetVertexAt(1), f.GetVertexAt(2), f.GetVertexAt(3) }).ToList();

        /// <summary>The faces as 1-based vertex indices (edge visibility dropped), leaving out those with an unused first three corners or a missing vertex.</summary>
        IEnumerable<int[]> UsableFaces(int vertexCount) => Faces.Select(f => f.Select(i => Math.Abs((int)i)).ToArray())
            .Where(idx => idx[0] != 0 && idx[1] != 0 && idx[2] != 0 && idx.Max() <= vertexCount);

        public ObjectId AppendVertex(PolyFaceMeshVertex vertexToAppend)
        {
            if (Database == null) throw new InvalidOperationException("The mesh must be in the drawing before vertices are appended");
            return Database.AddObject(vertexToAppend, ObjectId);
        }

        public ObjectId AppendFaceRecord(FaceRecord faceRecord)
        {
            if (Database == null) throw new InvalidOperationException("The mesh must be in the drawing before faces are appended");
            return Database.AddObject(faceRecord, ObjectId);
        }

        public IEnumerator GetEnumerator() => Children.Where(c => c is PolyFaceMeshVertex || c is FaceRecord).Select(c => (object)c.ObjectId).ToList().GetEnumerator();

        internal override IEnumerable<Point3d> ExtentPoints() => VertexPositions;
        internal override IEnumerable<Point3d[]> MeshTriangles()
        {
            var v = VertexPositions;
            foreach (var idx in UsableFaces(v.Count))
            {
                yield return new[] { v[idx[0] - 1], v[idx[1] - 1], v[idx[2] - 1] };
                if (idx[3] != 0 && idx[3] != idx[2] && idx[3] != idx[0]) yield return new[] { v[idx[0] - 1], v[idx[2] - 1], v[idx[3] - 1] };
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            if (mDetachedVertices != null) { for (int i = 0; i < mDetachedVertices.Count; i++) mDetachedVertices[i] = mDetachedVertices[i].TransformBy(transform); return; }
            foreach (var v in Children.OfType<PolyFaceMeshVertex>()) v.TransformBy(transform);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            var v = VertexPositions;
            foreach (var idx in UsableFaces(v.Count))
            {
                var p4 = idx[3] == 0 ? v[idx[2] - 1] : v[idx[3] - 1];
                entitySet.Add(new Face(v[idx[0] - 1], v[idx[1] - 1], v[idx[2] - 1], p4, true, true, true, true) { Layer = Layer, Color = Color });
            }
        }

        internal override Entity CloneEntity()
        {
            var c = (PolyFaceMesh)base.CloneEntity();
            c.mDetachedVertices = new List<Point3d>(VertexPositions);
            c.mDetachedFaces = Faces.Select(f => (short[])f.Clone()).ToList();
            return c;
        }
    }

    /// <summary>Subdivision mesh at level 0: vertices and the face list (count, then that many vertex indices, per face).</summary>
    public class SubDMesh : Entity
    {
        [JsonProperty] List<Point3d> mVertices = new List<Point3d>();
        [JsonProperty] List<int> mFaceArray = new List<int>();
        public SubDMesh() { }
        public Point3dCollection Vertices => new Point3dCollection(mVertices.ToArray());
        public IntegerCollection FaceArray => new IntegerCollection(mFaceArray.ToArray());
        public IntegerCollection EdgeArray
        {
            get
            {
                var seen = new HashSet<(int, int)>();
                var edges = new List<int>();
                foreach (var f in FaceList())
                    for (int i = 0; i < f.Length; i++)
                    {
                        int a = f[i], b = f[(i + 1) % f.Length];
                        if (seen.Add((Math.Min(a, b), Math.Max(a, b)))) { edges.Add(a); edges.Add(b); }
                    }
                return new IntegerCollection(edges.ToArray());
            }
        }
        public int NumberOfVertices => mVertices.Count;
        IEnumerable<int[]> FaceList()
        {
            for (int i = 0; i < mFaceArray.Count; i += mFaceArray[i] + 1)
                yield return mFaceArray.Skip(i + 1).Take(mFaceArray[i]).ToArray();
        }
        internal override IEnumerable<Point3d> ExtentPoints() => mVertices;
        internal override IEnumerable<Point3d[]> MeshTriangles()
        {
            foreach (var f in FaceList())
                for (int i = 1; i + 1 < f.Length; i++) yield return new[] { mVertices[f[0]], mVertices[f[i]], mVertices[f[i + 1]] };
        }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < mVertices.Count; i++) mVertices[i] = mVertices[i].TransformBy(transform); }
        internal override Entity CloneEntity()
        {
            var c = (SubDMesh)base.CloneEntity();
            c.mVertices = new List<Point3d>(mVertices); c.mFaceArray = new List<int>(mFaceArray);
            return c;
        }
    }

    /// <summary>An insert of a block definition: position, rotation about the normal, scale factors.</summary>
    public class BlockReference : Entity
    {
        [JsonProperty] ObjectId mBlockTableRecord;
        /// <summary>The dynamic block definition the reference's (anonymous) block was made from; null for an ordinary block.</summary>
        [JsonProperty] ObjectId mDynamicBlockTableRecord;
        [JsonProperty] Point3d mPosition;
        [JsonProperty] double mRotation;
        [JsonProperty] Vector3d mScale = new Vector3d(1, 1, 1);
        [JsonProperty] Vector3d mNormal = Vector3d.ZAxis;

        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { mPosition = position; mBlockTableRecord = blockTableRecord; }

        public ObjectId BlockTableRecord { get => mBlockTableRecord; set => mBlockTableRecord = value; }
        public ObjectId DynamicBlockTableRecord => IsDynamicBlock ? mDynamicBlockTableRecord : mBlockTableRecord;
        public bool IsDynamicBlock => !mDynamicBlockTableRecord.IsNull;
        public Point3d Position { get => mPosition; set => mPosition = value; }
        public double Rotation { get => mRotation; set => mRotation = value; }
        public Scale3d ScaleFactors { get => new Scale3d(mScale.X, mScale.Y, mScale.Z); set => mScale = new Vector3d(value.X, value.Y, value.Z); }
        public Vector3d Normal { get => mNormal; set => mNormal = value.GetNormal(); }
        public string Name => (mBlockTableRecord.GetObject(OpenMode.ForRead) as SymbolTableRecord)?.Name ?? "";

        /// <summary>Block coordinates to world: scale, rotate about the normal, place in the normal's plane at the position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var scale = new Matrix3d(new double[] { mScale.X, 0, 0, 0, 0, mScale.Y, 0, 0, 0, 0, mScale.Z, 0, 0, 0, 0, 1 });
                var rot = Matrix3d.Rotation(mRotation, Vector3d.ZAxis, Point3d.Origin);
                var ocs = Matrix3d.PlaneToWorld(mNormal);
                return Matrix3d.Displacement(mPosition.GetAsVector()) * ocs * rot * scale;
            }
        }

        IEnumerable<Entity> BlockEntities()
        {
            var db = mBlockTableRecord.Database;
            if (mBlockTableRecord.IsNull || db == null) return Enumerable.Empty<Entity>();
            return db.OwnedBy(mBlockTableRecord).OfType<Entity>();
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var m = BlockTransform;
            foreach (var e in BlockEntities())
                foreach (var p in e.ExtentPoints()) yield return p.TransformBy(m);
        }

        internal override IEnumerable<Point3d[]> MeshTriangles()
        {
            var m = BlockTransform;
            return BlockEntities().SelectMany(e => e.MeshTriangles()).Select(t => t.Select(p => p.TransformBy(m)).ToArray());
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var e in BlockEntities()) entitySet.Add(e.GetTransformedCopy(m));
        }

        public override void TransformBy(Matrix3d transform)
        {
            var t = transform * BlockTransform;
            var x = new Vector3d(t[0, 0], t[1, 0], t[2, 0]);
            var y = new Vector3d(t[0, 1], t[1, 1], t[2, 1]);
            var z = new Vector3d(t[0, 2], t[1, 2], t[2, 2]);
            var n = mNormal.TransformBy(transform).GetNormal();
            double sy = y.Length;
            var v = y / sy;
            var u = v.CrossProduct(n);
            mPosition = new Point3d(t[0, 3], t[1, 3], t[2, 3]);
            mNormal = n;
            mScale = new Vector3d(x.DotProduct(u), sy, z.DotProduct(n));
            var toPlane = Matrix3d.WorldToPlane(n);
            var xl = u.TransformBy(toPlane);
            mRotation = Math.Atan2(xl.Y, xl.X);
            if (mRotation < 0) mRotation += 2 * Math.PI;
        }
    }
}
