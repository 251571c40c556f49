/*
 * Turns IFC tessellated face sets, faceted breps and face- or shell-based surface models into
 * AutoCAD PolyFaceMesh entities, and turns polygonal face sets into a sculpted Solid3d. Overloads
 * without a BlockTableRecord open model space through CreateBlockTableRecord and forward to the
 * overload that takes one. Every mesh path ends in createPolyFaceMesh, which adds the mesh, its
 * vertices and its face records to that record and to the factory's Transaction. Cases the mesh
 * paths cannot convert are reported through Civil3DEvent error events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Geometry
{
    public static class Import_PolyFaceMesh
    {
        /// <summary>
        /// Targets model space; the conversion itself is in the overload below.
        /// </summary>
        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcTriangulatedFaceSet triangulatedFaceSet, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            return ConvertToPolyFaceMesh(triangulatedFaceSet, blockTableRecord, transform, factory);
        }

        /// <summary>
        /// Each CoordIndex entry is one triangle, and repeating its third index as the fourth gives
        /// a three-sided FaceRecord. Example: entry (1, 2, 3) becomes face 1, 2, 3, 3 over the
        /// transformed points. IFC indices count from 1, as the mesh vertex indices do, so no
        /// offset is applied. Casting to short wraps values above 32767 to negative, and
        /// createPolyFaceMesh drops such faces when the vertex cap is hit.
        /// </summary>
        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcTriangulatedFaceSet triangulatedFaceSet, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            var points = triangulatedFaceSet.GetPoints(transform);
            var faceRecords = new List<FaceRecord>(triangulatedFaceSet.CoordIndex.Count);
            foreach (var item in triangulatedFaceSet.CoordIndex)
            {
                var faceRecord = new FaceRecord((short)item.Item1, (short)item.Item2, (short)item.Item3, (short)item.Item3);
                faceRecords.Add(faceRecord);
            }

            return createPolyFaceMesh(triangulatedFaceSet, blockTableRecord, points, faceRecords, factory.Transaction);
        }

        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcPolygonalFaceSet polygonalFaceSet, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            return ConvertToPolyFaceMesh(polygonalFaceSet, blockTableRecord, transform, factory);
        }

        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcPolygonalFaceSet polygonalFaceSet, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            // This only detects whether any face has voids. The loop below still converts such
            // faces from their outer CoordIndex.
            var facesWithVoids = polygonalFaceSet.Faces.ToList().OfType<IfcIndexedPolygonalFaceWithVoids>().FirstOrDefault();

            var points = polygonalFaceSet.GetPoints(transform);
            var faceRecords = new List<FaceRecord>(polygonalFaceSet.Faces.Count);
            var faces5Edges = new List<IfcIndexedPolygonalFace>();
            foreach (var face in polygonalFaceSet.Faces)
            {
                var coordIndex = face.CoordIndex;
                // A FaceRecord has four corners, so faces of five or more corners are collected
                // for the count reported below instead of being split.
                if (coordIndex.Count > 4)
                {
                    faces5Edges.Add(face);
                    continue;
                }
                // Triangles reuse index 2 as the fourth corner and quads use index 3. Example: [4,
                // 5, 6] gives 4, 5, 6, 6 and [4, 5, 6, 7] gives 4, 5, 6, 7.
                var coord4 = (short)coordIndex[2];
                if (coordIndex.Count == 4)
                {
                    coord4 = (short)coordIndex[3];
                }
                var faceRecord = new FaceRecord((short)coordIndex[0], (short)coordIndex[1], (short)coordIndex[2], coord4);
                faceRecords.Add(faceRecord);
            }

            // Reporting after the loop raises one event per face set, not one per face.
            if (facesWithVoids != null)
            {
                Civil3DEvent.AddErrorEvent($"IfcPolygonalFaceSet #{polygonalFaceSet.StepId}", $"Faces with voids not implemented!");
            }

            if (faces5Edges.Count > 0)
            {
                Civil3DEvent.AddErrorEvent($"IfcPolygonalFaceSet #{polygonalFaceSet.StepId}", $"{faces5Edges.Count.ToString()} Faces with more than 4 edges not generated!");
            }

            return createPolyFaceMesh(polygonalFaceSet, blockTableRecord, points, faceRecords, factory.Transaction);
        }

        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcFacetedBrep facetedBrep, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            return ConvertToPolyFaceMesh(facetedBrep, blockTableRecord, transform, factory);
        }
        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcFacetedBrep facetedBrep, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            // Only the outer closed shell is converted. It is a connected face set, so it goes
            // through the shared face loop.
            return ConvertToPolyFaceMesh(facetedBrep.Outer, blockTableRecord, transform, factory);
        }

        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcFaceBasedSurfaceModel faceBasedSurfaceModel, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            return ConvertToPolyFaceMesh(faceBasedSurfaceModel, blockTableRecord, transform, factory);
        }
        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcFaceBasedSurfaceModel faceBasedSurfaceModel, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            // Flattens the faces of every connected face set into one mesh. The query is lazy, so
            // Count enumerates it once and the face loop enumerates it again. Null is returned
            // when no set has a face.
            var allFaces = faceBasedSurfaceModel.FbsmFaces.SelectMany(x => x.CfsFaces);
            if (allFaces.Count() > 0)
            {
                return ConvertToPolyFaceMesh(faceBasedSurfaceModel, blockTableRecord, allFaces, transform, factory);
            }

            return null;
        }

        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcShellBasedSurfaceModel shellBasedSurfaceModel, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            return ConvertToPolyFaceMesh(shellBasedSurfaceModel, blockTableRecord, transform, factory);
        }
        internal static PolyFaceMesh ConvertToPolyFaceMesh(this IfcShellBasedSurfaceModel shellBasedSurfaceModel, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            // Same flattening as the face-based model, applied to the shells of SbsmBoundary; null
            // when they hold no face.
            var allFaces = shellBasedSurfaceModel.SbsmBoundary.SelectMany(x => x.CfsFaces);
            if (allFaces.Count() > 0)
            {
                return ConvertToPolyFaceMesh(shellBasedSurfaceModel, blockTableRecord, allFaces, transform, factory);
            }

            return null;
        }

        private static PolyFaceMesh ConvertToPolyFaceMesh(this IfcConnectedFaceSet connectedFaceSet, BlockTableRecord blockTableRecord, Matrix3d transform, ImportFactory factory)
        {
            return ConvertToPolyFaceMesh(connectedFaceSet, blockTableRecord, connectedFaceSet.CfsFaces, transform, factory);
        }

        /// <summary>
        /// Builds a closed solid by turning each polygon into a planar surface and sculpting the
        /// surfaces together. Any exception is swallowed and null is returned, so callers must
        /// handle null. The solid is appended to the record only after CreateSculptedSolid has run.
        /// </summary>
        internal static Solid3d Convert(this IfcPolygonalFaceSet polygonalFaceSet, Matrix3d transform, ImportFactory factory)
        {
            var blockTableRecord = CreateBlockTableRecord(factory);
            try
            {
                var points = polygonalFaceSet.GetPoints(transform);
                var firstPoint = points.First();
                var ent = new List<Entity>();
                var type = new IntegerCollection();
                foreach (var face in polygonalFaceSet.Faces)
                {
                    // IFC indices count from 1, so i - 1 selects the point in the 0-based list.
                    var pl = face.CoordIndex.ConvertAll(i => points[i - 1]);
                    var p1 = pl[0];
                    var p2 = pl[1];
                    var p3 = pl[2];
                    // Builds a local frame from the first three corners: ex runs along p1→p2, ez
                    // is the face normal, and ey is recomputed as ez × ex. This keeps the axes
                    // orthonormal even when p1→p3 is not perpendicular to ex.
                    var ex = p2 - p1; ex = ex / ex.Length;
                    var ey = p3 - p1;
                    var ez = ex.CrossProduct(ey); ez = ez / ez.Length;
                    ey = ez.CrossProduct(ex); ey = ey / ey.Length;
                    // mat maps the face frame onto world XY. Dropping Z below puts every corner on
                    // Z = 0, which flattens corners lying off the plane of the first three.
                    var mat = Matrix3d.AlignCoordinateSystem(p1, ex, ey, ez, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                    var pc = new Point3dCollection();
                    foreach (var p in pl)
                    {
                        var pt = p.TransformBy(mat);
                        pc.Add(new Point3d(pt.X, pt.Y, 0));
                    }
                    var pl3d = new Polyline3d(Poly3dType.SimplePoly, pc, true);
                    var objs = new DBObjectCollection();
                    objs.Add(pl3d);
                    // A face whose polyline yields no region is left out of the solid without any
                    // event.
                    var regions = Region.CreateFromCurves(objs);
                    if (regions.Count > 0)
                    {
                        // Surfaces are placed relative to firstPoint, and the finished solid is
                        // displaced back by it, so the sculpting works on coordinates near the
                        // origin. Example: firstPoint (1000, 2000, 0) and p1 (1005, 2000, 0) put
                        // this face's origin at (5, 0, 0).
                        var org = new Point3d(p1.X - firstPoint.X, p1.Y - firstPoint.Y, p1.Z - firstPoint.Z);
                        var tm = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, org, ex, ey, ez);
                        var region = regions[0] as Region;
                        var plnSrf = new PlaneSurface();
                        plnSrf.CreateFromRegion(region);
                        plnSrf.TransformBy(tm);
                        ent.Add(plnSrf);
                        // The type list stays parallel to ent, with one entry per surface.
                        type.Add(0);
                    }
                }

                var solid = new Solid3d();
                solid.CreateSculptedSolid(ent.ToArray(), type);
                solid.TransformBy(Matrix3d.Displacement(new Vector3d(firstPoint.X, firstPoint.Y, firstPoint.Z)));
                blockTableRecord.AppendEntity(solid);
                factory.Transaction.AddNewlyCreatedDBObject(solid, true);
                return solid;
            }
            catch
            {
                // do nothing
            }

            return null;
        }

        /// <summary>
        /// Core loop for faces given by bounds. Vertices are shared by the StepId of their
        /// IfcCartesianPoint, so a point used by several faces is transformed and stored only once.
        /// Only the first bound of each face is read, and faces whose first bound is not an
        /// IfcPolyLoop are skipped.
        /// </summary>
        private static PolyFaceMesh ConvertToPolyFaceMesh(IfcRepresentationItem item, BlockTableRecord blockTableRecord, IEnumerable<IfcFace> faces, Matrix3d transform, ImportFactory factory)
        {
            var facesWithVoids = 0;
            var faces5Edges = 0;
            var vertexIndex = new Dictionary<int, short>();
            var points = new List<Point3d>();
            var faceRecords = new List<FaceRecord>();
            foreach (var face in faces)
            {
                if(face.Bounds.Count > 1)
                {
                    facesWithVoids++;
                }
                var polyLoop = face.Bounds.First().Bound as IfcPolyLoop;
                if (polyLoop != null)
                {
                    var polygon = polyLoop.Polygon;
                    // Polygons with more than four or fewer than three points cannot fill a
                    // FaceRecord and are skipped.
                    if (polygon.Count > 4)
                    {
                        faces5Edges++;
                        continue;
                    }
                    if (polygon.Count < 3)
                    {
                        continue;
                    }
                    var indexes = new List<short>();
                    foreach (var cartesianPoint in polygon)
                    {
                        short vIndex = 0;
                        if (!vertexIndex.TryGetValue(cartesianPoint.StepId, out vIndex))
                        {
                            var point = cartesianPoint.Location();
                            point = point.TransformBy(transform);
                            points.Add(point);
                            // The index is the list count after adding, so the first stored point
                            // is 1. Example: the third distinct point gets 3, and a repeated
                            // StepId reuses the index already stored for it.
                            vIndex = (short)points.Count;
                            vertexIndex[cartesianPoint.StepId] = vIndex;
                        }
                        indexes.Add(vIndex);
                    }
                    // Triangles repeat their third index and quads use their fourth; indexes [1,
                    // 2, 3] give 1, 2, 3, 3.
                    var coord4 = indexes[(indexes.Count == 3 ? 2 : 3)];
                    var faceRecord = new FaceRecord(indexes[0], indexes[1], indexes[2], coord4);
                    faceRecords.Add(faceRecord);
                }
            }

            // When every face was skipped, no mesh is created and nothing is added to model space.
            if (points.Count == 0 || faceRecords.Count == 0)
            {
                return null;
            }

            return createPolyFaceMesh(item, blockTableRecord, points, faceRecords, factory.Transaction);
        }

        /// <summary>
        /// The mesh is added to the block table record and transaction before its vertices are
        /// appended, and the vertices before the face records. This way, face indices refer to
        /// vertices already on the mesh.
        /// </summary>
        private static PolyFaceMesh createPolyFaceMesh(IfcRepresentationItem item, BlockTableRecord blockTableRecord, List<Point3d> points, List<FaceRecord> faceRecords, Transaction transaction)
        {
            var polyFaceMesh = new PolyFaceMesh();
            polyFaceMesh.SetDatabaseDefaults();
            blockTableRecord.AppendEntity(polyFaceMesh);
            transaction.AddNewlyCreatedDBObject(polyFaceMesh, true);

            // Equals short.MaxValue, the largest index a FaceRecord can hold.
            var maxVertices = 32767;
            if (points.Count > maxVertices)
            {
                Civil3DEvent.AddErrorEvent($"#{item.StepId} {item.StepClassName}", $"Vertex count exceeds {maxVertices.ToString()}");
                // Only the first 32767 points are added. Indices above that wrapped to negative
                // when cast to short (32768 becomes -32768), so faces with any negative index are
                // dropped rather than left pointing at vertices that were not added.
                foreach (var p in points.Take(maxVertices))
                {
                    var vertex = new PolyFaceMeshVertex(p);
                    polyFaceMesh.AppendVertex(vertex);
                    transaction.AddNewlyCreatedDBObject(vertex, true);
                }
                foreach (var faceRecord in faceRecords)
                {
                    var c1 = faceRecord.GetVertexAt(0);
                    var c2 = faceRecord.GetVertexAt(1);
                    var c3 = faceRecord.GetVertexAt(2);
                    var c4 = faceRecord.GetVertexAt(3);
                    if (c1 < 0 || c2 < 0 || c3 < 0 || c4 < 0)
                    {
                        continue;
                    }
                    polyFaceMesh.AppendFaceRecord(faceRecord);
                    transaction.AddNewlyCreatedDBObject(faceRecord, true);
                }
            }
            else
            {
                foreach (var p in points)
                {
                    var vertex = new PolyFaceMeshVertex(p);
                    polyFaceMesh.AppendVertex(vertex);
                    transaction.AddNewlyCreatedDBObject(vertex, true);
                }
                foreach (var faceRecord in faceRecords)
                {
                    polyFaceMesh.AppendFaceRecord(faceRecord);
                    transaction.AddNewlyCreatedDBObject(faceRecord, true);
                }
            }

            return polyFaceMesh;
        }

        private static List<Point3d> GetPoints(this IfcTessellatedFaceSet tessellatedFaceSet, Matrix3d transform)
        {
            var points = new List<Point3d>();
            // Any other coordinate list type leaves the list empty.
            switch (tessellatedFaceSet.Coordinates)
            {
                case IfcCartesianPointList3D pointList3D:
                    points = pointList3D.Coordinates();
                    break;
                case IfcCartesianPointList2D pointList2D:
                    points = pointList2D.Coordinates();
                    break;
            }

            return points.ConvertAll(x => x.TransformBy(transform));
        }

        /// <summary>
        /// Opens the existing model space record for write through the factory's transaction; no
        /// new record is created.
        /// </summary>
        private static BlockTableRecord CreateBlockTableRecord(ImportFactory factory)
        {
            var transaction = factory.Transaction;
            var acadDatabase = factory.Document.Database;
            var bt = transaction.GetObject(acadDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;
            return transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
        }
    }
}
