/*
 * Copies a sequence of 3D points and, on first request, builds one IFC indexed polycurve through
 * them in the given IFC database, then returns that same curve on later calls.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using GeometryGym.Ifc;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace Civil3D_IFC.Exporter.Civil
{
  internal class DirectrixWrapper
  {
    GeometryGym.Ifc.DatabaseIfc DatabaseIfc;
    GeometryGym.Ifc.IfcIndexedPolyCurve DirectrixIfc;
    internal DirectrixWrapper(IEnumerable<Point3d> directrixPoints, DatabaseIfc db) 
    {
      DirectrixPoints.AddRange(directrixPoints);
      DatabaseIfc = db;
    }

    internal IfcIndexedPolyCurve GetIfcDirectrix()
    {
      if (DirectrixIfc == null)
      {
        // Each point's X, Y and Z become one coordinate triple, in input order.
        GeometryGym.Ifc.IfcCartesianPointList3D dbPoints = new IfcCartesianPointList3D(DatabaseIfc, DirectrixPoints.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
        DirectrixIfc = new IfcIndexedPolyCurve(dbPoints);
      }

      return DirectrixIfc;
    }
    List<Point3d> DirectrixPoints = new List<Point3d>();
  }
}
