using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using GeometryGym.Ifc;
using Civil3D_IFC.Common;
using Civil3D_IFC.Civil3D;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace Civil3D_IFC.Exporter.Civil
{
  // Abstract Base Class to AggregatedSolidSubassemblies and TessellatedSolidsSubassemblies
  //     They represent the generated geometry at a particular Station for the Subassembly.
  //     This is eithe a LandXML Aggregate sweep or a dot3d tessellated solid.
  //     The reason the LandXML Aggregate classes are aggregates and not a single sweep, is 
  //     when the Alignment and Profile placements change throughout the corridor, a new Sweep 
  //     is created for each contiguous section.
  abstract class SectionedAggregate
  {
    protected SectionedAggregate(string codeKey, Subassembly subassembly, CorridorShapeIdentification shapeId, List<Tuple<string, PointDictionary>> featureLinePoints)
    {
      CodeKey = codeKey;
      mSubassembly = subassembly;
      ShapeId = shapeId;
      FeatureLinePoints = featureLinePoints;
    }
    internal Subassembly mSubassembly { get; }

    internal CorridorShapeIdentification ShapeId;
    internal bool IsActive { get; set; }

    // CrossSectionProfile is a pair of an IfcPolyline and an IfcDirectrix, linked from an IfcSectionedSolid
    // For code sets, we need to make sure we associate a sweep subset by the code name.
    internal String CodeKey = "";
    internal List<Tuple<string, PointDictionary>> FeatureLinePoints { get; } = new List<Tuple<string, PointDictionary>>();
    internal List<StationPlacementWrapper> Placements = new List<StationPlacementWrapper>();
    internal List<CrossSectionProfile> CrossSectionProfiles = new List<CrossSectionProfile>();

    /// <summary>
    /// Builds a single tessellation from all cross-section profiles, with profile-to-profile strips
    /// between each consecutive pair. Solid aggregates are closed with end caps, and other
    /// aggregates stay open. Returns null when the first profile has no points, or when a later
    /// profile returns null or, for a solid, has fewer than three points.
    /// </summary>
    protected IfcTessellatedItem FallBackTessellation(DatabaseIfc db, Matrix3d changeBasis)
    {
      double tol = db.Tolerance;
      bool closePolygon = this is SectionedSolidAggregate;
      CrossSectionProfile crossSectionProfile = CrossSectionProfiles.First();
      List<Point3d> pntList = new List<Point3d>();
      List<List<int>> faceList = new List<List<int>>();
      // IFC point indices are 1-based; getTesselationPoints advances index across profiles, so
      // indices stay consistent with pntList order.
      int index = 1;
   
      // Add first segment, since each point in the CrossSectionProfile represents a section between 
      // crossSectionProfile[i] and crossSectionProfile[i+1]
      List<TessellationPoint> points = crossSectionProfile.getTesselationPoints(tol, ref index);
      if (points == null || points.Count == 0)
        return null;
      pntList.AddRange(points.Select(x => x.mXYZ.TransformBy(changeBasis)));

      if (closePolygon)
      {
        // Start cap of the closed solid, using the first profile in its own point order.
        faceList.Add(points.ConvertAll(x => x.mIndex));
      }

      // Repeating the first point after the cap makes the strip loop wrap around and close the
      // ring.
      if (closePolygon) points.Add(points[0]);

      foreach (CrossSectionProfile profile in CrossSectionProfiles.Skip(1))
      {
        List<TessellationPoint > pointsNext = profile.getTesselationPoints(tol, ref index);
        if (pointsNext == null || (closePolygon && pointsNext.Count < 3))  // Polygon
          return null;

        pntList.AddRange(pointsNext.Select(x => x.mXYZ.TransformBy(changeBasis)));
        if (closePolygon) pointsNext.Add(pointsNext[0]);
        // Strips are built only between profiles with equal point counts. A mismatch logs an error
        // and leaves a gap, but the next pair still uses the newer profile.
        if (pointsNext.Count == points.Count)
        {
          TessellationPoint start = points.First(); // s1
          TessellationPoint end = pointsNext.First(); // s2

          for (int i = 1; i < pointsNext.Count; i++)
          {
            TessellationPoint q = points[i]; // q
            TessellationPoint p = pointsNext[i]; // p

            // For each preceding, add a triangle
            {
              Point3d o = start.mXYZ;
              Vector3d v = end.mXYZ - o;
              Vector3d u = p.mXYZ - o;
              Vector3d n = v.CrossProduct(u);

              // Projects q onto the plane through start, end and p. If q lies off that plane, the
              // quad is non-planar and is split into two triangles; otherwise it is emitted as a
              // single quad.
              Matrix3d proj = Matrix3d.Projection(new Plane(o, n), n);
              Point3d q2 = q.mXYZ.TransformBy(proj);
              double d12 = start.mXYZ.DistanceTo(end.mXYZ);
              double dpq = q.mXYZ.DistanceTo(p.mXYZ);

              // When the start and end points coincide, end is remapped to start's index and the
              // quad collapses to one triangle. If p and q also coincide, no face is added.
              if (d12 < tol)
              {
                end.mIndex = start.mIndex;
                if (dpq > tol)
                  faceList.Add(new List<int>() { start.mIndex, p.mIndex, q.mIndex });
                else // d12 == 0 && dqp == 0
                  p.mIndex = q.mIndex;
              }
              else if (dpq < tol)
              {
                p.mIndex = q.mIndex;
                faceList.Add(new List<int>() { start.mIndex, end.mIndex, q.mIndex });
              }
              else if (q2.DistanceTo(q.mXYZ) > tol)
              {
                faceList.Add(new List<int>() { start.mIndex, end.mIndex, p.mIndex });
                faceList.Add(new List<int>() { start.mIndex, p.mIndex, q.mIndex });
              }
              else
              {
                faceList.Add(new List<int>() { start.mIndex, end.mIndex, p.mIndex, q.mIndex });
              }
              start = q;
              end = p;
            }
          }
        }
        else
        {
          Civil3DEvent.AddErrorEvent(CodeKey, "Problem generating fallback geometry");
        }
        points = pointsNext;
      }

      // End cap: the wrap-around duplicate at the front is dropped and the order reversed so the
      // cap faces the opposite way to the start cap.
      if (closePolygon) // remove first element since(s1,s2,q,p,s1) so removing duplicate (s1,s2,q,p)
      {
        points.RemoveAt(0);
        points.Reverse();
        faceList.Add(points.ConvertAll(x => x.mIndex));
      }

      IfcCartesianPointList3D dbPnts = new IfcCartesianPointList3D(db, pntList.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
      // The result is a triangulated set only when every face has at most three indices; any quad
      // switches the whole result to a polygonal face set.
      if (faceList.FirstOrDefault(x => x.Count > 3) == null)
      {
        IEnumerable<Tuple<int, int, int>> ptIndices = faceList.Select(x => new Tuple<int, int, int>(x[0], x[1], x[2]));
        IfcTriangulatedFaceSet tris = new IfcTriangulatedFaceSet(dbPnts, ptIndices);
        tris.Closed = closePolygon;
        return tris;
      }
      else
      {
        IEnumerable<IfcIndexedPolygonalFace> polyList = faceList.Select(x => new IfcIndexedPolygonalFace(db, x));
        return new IfcPolygonalFaceSet(dbPnts, polyList);
      }
    }

    /// <summary>
    /// Succeeds only if every coded point is found in some feature-line dictionary with the same
    /// code, compared case-sensitively. An empty list returns true.
    /// </summary>
    internal Boolean MatchPoints(List<PointWrapper> codedPoints)
    {
      foreach (var codedPoint in codedPoints)
      {
        Point3d pnt = codedPoint.mXYZ;
        bool foundMatch = false;
        foreach (var dict in FeatureLinePoints.Where(x => string.Compare(x.Item1, codedPoint.mCode, false) == 0)
            .Select(x => x.Item2))
        {
          if (dict.Find(pnt))
          {
            foundMatch = true;
            break;
          }
        }
        if (!foundMatch)
        {
          return false;
        }
      }

      return true;
    }

    public override string ToString()
    {
      return CodeKey + " | " + ShapeId.ToString();
    }

    protected CorridorEntityPropertyDefinitions CreateProperties(CorridorEntityPropertyDefinitions baselineRegionProperties, List<CodeSetStyleItemWrapper> codeSetStyleItems)
    {
      CorridorEntityPropertyDefinitions properties = new CorridorEntityPropertyDefinitions(baselineRegionProperties);
      PropertyCivil3D.CreateCorridorEntityProperties(properties, codeSetStyleItems);
      properties.SetCorridorShapeInformationProperty("CodeName", new IfcLabel(CodeKey));
      return properties;
    }

    protected Boolean ExportSweeps (ExportFactory factory, DatabaseIfc db, ref List<IfcAxis2PlacementLinear> linearPlacements)
    {
      linearPlacements.Clear();

      // Export the CrossSections as swept.
      // The positions lie on the baseline's gradient curve, one a cross-section profile; a station
      // without one leaves the shape to its fallback mesh.
      if (factory.Configuration.Export.ExportCorridorShapesAsSweptGeometry && db.Release >= ReleaseVersion.IFC4X3_RC1
        && Placements.All(x => x.CanGenerateIfcLinearPlacement()))
      {
        linearPlacements.AddRange(Placements.Select(x => x.GetIfcLinearPlacement()));
        return true;
      }
      return false;
    }
    
  }
}
