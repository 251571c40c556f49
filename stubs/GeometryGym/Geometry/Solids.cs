// Replacement of the IFC library: solids, breps, topology (faces, loops, shells), surface models, bounding box and tessellated face sets.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes]
	public abstract class IfcSolidModel : IfcGeometricRepresentationItem
	{
		protected IfcSolidModel() { }
		protected IfcSolidModel(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("SweptArea", "Position")]
	public abstract class IfcSweptAreaSolid : IfcSolidModel
	{
		protected IfcSweptAreaSolid() { }
		public IfcProfileDef SweptArea { get; set; }
		public IfcAxis2Placement3D Position { get; set; }
	}

	[StepAttributes("ExtrudedDirection", "Depth")]
	public class IfcExtrudedAreaSolid : IfcSweptAreaSolid
	{
		/// <summary>
		/// This stub has only a protected constructor, so outside code cannot create an extrusion,
		/// unlike GeometryGym, which offers public constructors that build one from a profile and a
		/// depth.
		/// </summary>
		protected IfcExtrudedAreaSolid() { }
		public IfcDirection ExtrudedDirection { get; set; }
		public double Depth { get; set; }
	}

	[StepAttributes("Outer")]
	public abstract class IfcManifoldSolidBrep : IfcSolidModel
	{
		protected IfcManifoldSolidBrep() { }
		public IfcClosedShell Outer { get; set; }
	}

	[StepAttributes]
	public class IfcFacetedBrep : IfcManifoldSolidBrep
	{
		protected IfcFacetedBrep() { }
	}

	public interface IfcShell { SET<IfcFace> CfsFaces { get; } }

	[StepAttributes("CfsFaces")]
	public class IfcConnectedFaceSet : IfcTopologicalRepresentationItem
	{
		protected IfcConnectedFaceSet() { }
		public SET<IfcFace> CfsFaces { get; } = new SET<IfcFace>();
	}

	[StepAttributes]
	public class IfcClosedShell : IfcConnectedFaceSet, IfcShell
	{
		protected IfcClosedShell() { }
	}

	[StepAttributes]
	public class IfcOpenShell : IfcConnectedFaceSet, IfcShell
	{
		protected IfcOpenShell() { }
	}

	[StepAttributes("Bounds")]
	public class IfcFace : IfcTopologicalRepresentationItem
	{
		protected IfcFace() { }
		public SET<IfcFaceBound> Bounds { get; } = new SET<IfcFaceBound>();
	}

	[StepAttributes("Bound", "Orientation")]
	public class IfcFaceBound : IfcTopologicalRepresentationItem
	{
		protected IfcFaceBound() { }
		public IfcLoop Bound { get; set; }
		public bool Orientation { get; set; } = true;
	}

	[StepAttributes]
	public class IfcFaceOuterBound : IfcFaceBound
	{
		protected IfcFaceOuterBound() { }
	}

	[StepAttributes]
	public abstract class IfcLoop : IfcTopologicalRepresentationItem
	{
		protected IfcLoop() { }
	}

	[StepAttributes("Polygon")]
	public class IfcPolyLoop : IfcLoop
	{
		protected IfcPolyLoop() { }
		public LIST<IfcCartesianPoint> Polygon { get; } = new LIST<IfcCartesianPoint>();
	}

	[StepAttributes("FbsmFaces")]
	public class IfcFaceBasedSurfaceModel : IfcGeometricRepresentationItem
	{
		protected IfcFaceBasedSurfaceModel() { }
		public SET<IfcConnectedFaceSet> FbsmFaces { get; } = new SET<IfcConnectedFaceSet>();
	}

	[StepAttributes("SbsmBoundary")]
	public class IfcShellBasedSurfaceModel : IfcGeometricRepresentationItem
	{
		protected IfcShellBasedSurfaceModel() { }
		public SET<IfcShell> SbsmBoundary { get; } = new SET<IfcShell>();
	}

	[StepAttributes("Corner", "XDim", "YDim", "ZDim")]
	public class IfcBoundingBox : IfcGeometricRepresentationItem
	{
		protected IfcBoundingBox() { }
		public IfcBoundingBox(IfcCartesianPoint corner, double xDim, double yDim, double zDim) : base(corner.Database)
		{
			Corner = corner;
			XDim = xDim;
			YDim = yDim;
			ZDim = zDim;
		}
		public IfcCartesianPoint Corner { get; set; }
		public double XDim { get; set; }
		public double YDim { get; set; }
		public double ZDim { get; set; }
	}

	[StepAttributes]
	public abstract class IfcTessellatedItem : IfcGeometricRepresentationItem
	{
		protected IfcTessellatedItem() { }
		protected IfcTessellatedItem(DatabaseIfc db) : base(db) { }
	}

	[StepAttributes("Coordinates")]
	public abstract class IfcTessellatedFaceSet : IfcTessellatedItem
	{
		protected IfcTessellatedFaceSet() { }
		protected IfcTessellatedFaceSet(IfcCartesianPointList coordinates) : base(coordinates.Database) { Coordinates = coordinates; }
		public IfcCartesianPointList Coordinates { get; set; }
		public abstract bool Closed { get; set; }
	}

	// IFC4 and IFC4X3_ADD2 both declare Closed here, after Normals.
	[StepAttributes("Normals", "Closed", "CoordIndex", "PnIndex")]
	public class IfcTriangulatedFaceSet : IfcTessellatedFaceSet
	{
		protected IfcTriangulatedFaceSet() { }
		public IfcTriangulatedFaceSet(IfcCartesianPointList coordinates, IEnumerable<Tuple<int, int, int>> coordIndex) : base(coordinates)
		{
			CoordIndex.AddRange(coordIndex);
			Closed = IsClosedMesh(CoordIndex.Select(t => new[] { t.Item1, t.Item2, t.Item3 }));
		}
		public List<List<double>> Normals { get; } = new List<List<double>>();
		public override bool Closed { get; set; }
		public List<Tuple<int, int, int>> CoordIndex { get; } = new List<Tuple<int, int, int>>();
		public List<int> PnIndex { get; } = new List<int>();

		// A mesh is closed when every edge is used exactly once in each direction (two faces with consistent orientation).
		internal static bool IsClosedMesh(IEnumerable<IList<int>> faces)
		{
			var edges = new Dictionary<Tuple<int, int>, int>();
			bool any = false;
			foreach (var f in faces)
			{
				any = true;
				for (int i = 0; i < f.Count; i++)
				{
					var e = Tuple.Create(f[i], f[(i + 1) % f.Count]);
					edges.TryGetValue(e, out int n);
					edges[e] = n + 1;
				}
			}
			return any && edges.All(kv => kv.Value == 1 && edges.TryGetValue(Tuple.Create(kv.Key.Item2, kv.Key.Item1), out int back) && back == 1);
		}
	}

	[StepAttributes("Flags")]
	public class IfcTriangulatedIrregularNetwork : IfcTriangulatedFaceSet
	{
		protected IfcTriangulatedIrregularNetwork() { }
		public IfcTriangulatedIrregularNetwork(IfcCartesianPointList3D coordinates, IEnumerable<Tuple<int, int, int>> coordIndex, IEnumerable<int> flags)
			: base(coordinates, coordIndex)
		{
			Flags.AddRange(flags);
			Closed = false;
		}
		public List<int> Flags { get; } = new List<int>();
		// Before IFC4X1 the schema has no TIN: it is written as a plain triangulated face set.
		public override string StepClassName => Database != null && Database.Release < ReleaseVersion.IFC4X1 ? "IfcTriangulatedFaceSet" : base.StepClassName;
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => (attribute != "Flags" || release >= ReleaseVersion.IFC4X1) && base.IsAttributeInRelease(attribute, release);
	}

	[StepAttributes("Closed", "Faces", "PnIndex")]
	public class IfcPolygonalFaceSet : IfcTessellatedFaceSet
	{
		protected IfcPolygonalFaceSet() { }
		public IfcPolygonalFaceSet(IfcCartesianPointList coordinates, IEnumerable<IfcIndexedPolygonalFace> faces) : base(coordinates)
		{
			Faces.AddRange(faces);
			Closed = !Faces.OfType<IfcIndexedPolygonalFaceWithVoids>().Any() && IfcTriangulatedFaceSet.IsClosedMesh(Faces.Select(f => f.CoordIndex));
		}
		public override bool Closed { get; set; }
		public LIST<IfcIndexedPolygonalFace> Faces { get; } = new LIST<IfcIndexedPolygonalFace>();
		public List<int> PnIndex { get; } = new List<int>();
	}

	[StepAttributes("CoordIndex")]
	public class IfcIndexedPolygonalFace : IfcTessellatedItem
	{
		protected IfcIndexedPolygonalFace() { }
		public IfcIndexedPolygonalFace(DatabaseIfc db, IEnumerable<int> coordIndex) : base(db) { CoordIndex.AddRange(coordIndex); }
		public List<int> CoordIndex { get; } = new List<int>();
	}

	[StepAttributes("InnerCoordIndices")]
	public class IfcIndexedPolygonalFaceWithVoids : IfcIndexedPolygonalFace
	{
		protected IfcIndexedPolygonalFaceWithVoids() { }
		public List<List<int>> InnerCoordIndices { get; } = new List<List<int>>();
	}
}
