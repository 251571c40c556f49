using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Importer;
using GeometryGym.Ifc;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Civil3D_IFC.ExtensionMethods
{
    public static class Extension_Geometry
    {
        //On IfcCartesianTransformOperator nonuniform scaling does not occur, Scale, Axis1, Axis2 and Axis3 are independent transformations where the Scale factor is applied to each directional vector independently.
        //The transformation also incorporates a translation defined by a position vector given by attribute LocalOrigin. 

        /// <summary>
        /// The point with (x,y,z) coordinate given by the attribute Coordinates.
        /// </summary>
        /// <param name="point" type="GeometryGym.Ifc.IfcCartesianPoint"> The 3D geometry point.</param>
        /// <returns></returns>
        public static Point3d Location(this IfcCartesianPoint point)
        {
            var coordinates = point.Coordinates;
            // Missing Y or Z coordinates default to 0, so a 2D point lies in the XY plane.
            return new Point3d(coordinates[0], coordinates.Count < 2 ? 0 : coordinates[1], coordinates.Count < 3 ? 0 : coordinates[2]);
        }

        /// <summary>
        /// The coordinate list defined as a list of 3D coordinate that indicates a one dimensional sequence of recti-linear coordinates in the space, in which the curve passes all points of the list 
        /// </summary>
        /// <param name="pointList" type="GeometryGym.Ifc.IfcCartesianPointList3D"> The 3D geometry point list.</param>
        /// <returns></returns>
        public static List<Point3d> Coordinates(this IfcCartesianPointList3D pointList)
        {
            return pointList.CoordList.Select(x => new Point3d(x.Item1, x.Item2, x.Item3)).ToList();
        }

        /// <summary>
        /// The transformed coordinate list defined as a list of 2D coordinate list that indicates a one dimensional sequence of recti-linear coordinates in the space, in which the curve passes all points of the list 
        /// </summary>
        /// <param name="pointList" type="GeometryGym.Ifc.IfcCartesianPointList2D"> The 2D geometry point list.</param>
        /// <returns></returns>
        public static List<Point3d> Coordinates(this IfcCartesianPointList2D pointList, Matrix3d transform)
        {
            return pointList.CoordList.Select(x => new Point3d(x.Item1, x.Item2, 0).TransformBy(transform)).ToList();
        }

        /// <summary>
        /// The transformed coordinate list defined as a list of 3D coordinate list that indicates a one dimensional sequence of recti-linear coordinates in the space, in which the curve passes all points of the list 
        /// </summary>
        /// <param name="pointList" type="GeometryGym.Ifc.IfcCartesianPointList3D"> The 3D geometry point list.</param>
        /// <returns></returns>
        public static List<Point3d> Coordinates(this IfcCartesianPointList3D pointList, Matrix3d transform)
        {
            return pointList.CoordList.Select(x => new Point3d(x.Item1, x.Item2, x.Item3).TransformBy(transform)).ToList();
        }

        /// <summary>
        /// The coordinate list defined as a list of 2D coordinate list that indicates a one dimensional sequence of recti-linear coordinates in the space, in which the curve passes all points of the list 
        /// </summary>
        /// <param name="pointList" type="GeometryGym.Ifc.IfcCartesianPointList2D"> The 2D geometry point list.</param>
        /// <returns></returns>
        public static List<Point3d> Coordinates(this IfcCartesianPointList2D pointList)
        {
            return pointList.CoordList.Select(x => new Point3d(x.Item1, x.Item2, 0)).ToList();
        }

        /// <summary>
        /// The position coordinate system that is used by module Representation or by module Spatial elements 
        /// </summary>
        /// <param name="axis2Placement" type="GeometryGym.Ifc.IfcAxis2Placement"> IfcAxis2Placement3D or IfcAxis2Placement2D.</param>
        public static CoordinateSystem3d CoordinateSystem(this IfcAxis2Placement axis2Placement)
        {
            if (axis2Placement is IfcAxis2Placement3D ifcAxis2Placement3D)
            {
                var origin = ifcAxis2Placement3D.Location.Location();
                var axis = ifcAxis2Placement3D.Axis;
                var directionRatio = ifcAxis2Placement3D.RefDirection;

                var zAxis = axis == null ? Vector3d.ZAxis : axis.Vector();
                if (zAxis.IsZeroLength())
                    zAxis = Vector3d.ZAxis;
                else
                    zAxis /= zAxis.Length;

                var xAxis = directionRatio == null ? Vector3d.XAxis : directionRatio.Vector();
                if (xAxis.IsZeroLength())
                    xAxis = Vector3d.XAxis;
                else
                    xAxis /= xAxis.Length;

                //create and calculate y axis of referenced cartesisan coordinate system using cross product
                var yAxis = zAxis.CrossProduct(xAxis).GetNormal();
                // Re-orthogonalizes X against Z, so a ref direction that is not perpendicular to
                // the axis is projected onto the plane normal to Z. If X is parallel to Z, the
                // cross products become zero vectors.
                xAxis = yAxis.CrossProduct(zAxis);
                return new CoordinateSystem3d(origin, xAxis, yAxis);

            }
            else if (axis2Placement is IfcAxis2Placement2D ifcAxis2Placement2D)
            {
                var origin = ifcAxis2Placement2D.Location.Location();
                var directionRatio = ifcAxis2Placement2D.RefDirection;

                var xAxis = directionRatio == null ? Vector3d.XAxis : directionRatio.Vector();
                if (xAxis.IsZeroLength())
                    xAxis = Vector3d.XAxis;
                else
                    xAxis /= xAxis.Length;

                var zAxis = Vector3d.ZAxis;

                //create and calculate y axis of referenced cartesisan coordinate system using cross product
                var yAxis = zAxis.CrossProduct(xAxis);
                return new CoordinateSystem3d(origin, xAxis, yAxis);
            }
            else if (axis2Placement is IfcAxis2PlacementLinear ifcAxis2PlacementLinear)
            {
                Civil3DEvent.AddErrorEvent(ifcAxis2PlacementLinear.ToString(), "Axis2Placement Linear Not supported yet!");
            }

            // Linear placements and any other type fall through to the world coordinate system
            // rather than throwing.
            return new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        }

        /// <summary>
        /// The axis2Placement define the location of the coordinate system used by module Representation  or by module Spatial elements  
        /// </summary>
        /// <param name="axis2Placement" type="GeometryGym.Ifc.IfcAxis2Placement"> IfcAxis2Placement3D or IfcAxis2Placement2D.</param>
        public static Matrix3d Matrix(this IfcAxis2Placement axis2Placement)
        {
            if (axis2Placement == null)
                return Matrix3d.Identity;

            var coordinateSystem = axis2Placement.CoordinateSystem();
            return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, coordinateSystem.Origin, coordinateSystem.Xaxis, coordinateSystem.Yaxis, coordinateSystem.Zaxis);
        }

        /// <summary>
        /// The direction expressed as direction ratios with respect to the x(u), y(v) and z axis in an established coordinate system.
        /// </summary>
        /// <param name="direction" type="GeometryGym.Ifc.IfcDirection"> 3D or 2D IfcDirection</param>
        public static Vector3d Vector(this IfcDirection direction)
        {
            //hitting very big or small nospecified doubles could be nan
            var x = direction.DirectionRatioX;
            // Only Y and Z are guarded against NaN, so a 2D direction gets z = 0. X is taken as it
            // stands.
            var y = double.IsNaN(direction.DirectionRatioY) ? 0 : direction.DirectionRatioY;
            var z = double.IsNaN(direction.DirectionRatioZ) ? 0 : direction.DirectionRatioZ;

            return new Vector3d(x, y, z);
        }

        /// <summary>
        /// The matrix recursively determine the placement hierarchy
        /// </summary>
        /// <param name="objectPlacement" type="GeometryGym.Ifc.IfcObjectPlacement"> IfcLocalPlacement, IfcLinearPlacement or IfcGridPlacement.</param>
        /// <param name="importFactory" type="Civil3D_IFC.Importer.ImportFactory">The context import factory.</param>
        public static Matrix3d Matrix(this IfcObjectPlacement objectPlacement, ImportFactory importFactory)
        {
            var composed = Matrix3d.Identity;

            // recursively set placement relative to parent placment
            if (objectPlacement.PlacementRelTo != null)
                composed = objectPlacement.PlacementRelTo.Matrix(importFactory);

            if (objectPlacement is IfcLocalPlacement ifcLocalPlacement)
            {
                var transform = ifcLocalPlacement.RelativePlacement.Matrix();
                // The parent transform is applied last, so local coordinates go through this
                // placement first and then up the parent chain.
                return composed.PostMultiplyBy(transform);
            }
            else if (objectPlacement is IfcLinearPlacement ifcLinearPlacement)
            {
                if (ifcLinearPlacement.CartesianPosition != null)
                {
                    var cartesianTransform = ifcLinearPlacement.CartesianPosition.Matrix();
                    return composed.PostMultiplyBy(cartesianTransform);
                }
                var transform = ifcLinearPlacement.RelativePlacement.Matrix(importFactory, out var succeeded);
                if (succeeded)
                    return transform;

                Civil3DEvent.AddErrorEvent(ifcLinearPlacement.ToString(), "Linear Placements not implemented yet!");
            }
            else if (objectPlacement is IfcGridPlacement ifcGridPlacement)
            {
                Civil3DEvent.AddErrorEvent(ifcGridPlacement.ToString(), "Grid Placements not implemented yet!");
            }

            return Matrix3d.Identity;
        }

        public static Matrix3d Matrix(this IfcAxis2PlacementLinear axis2PlacementLinear, ImportFactory importFactory, out bool succeeded)
        {
            var tol = axis2PlacementLinear.Database.Tolerance;
            var ratio = 1.0;// step unit to civil unit ratio

            var pointByDistanceExpression = axis2PlacementLinear.Location;
            var basisCurve = pointByDistanceExpression.BasisCurve;

            //resolve IfcSegmentedReferenceCurve to its BaseCurve
            if (basisCurve is IfcSegmentedReferenceCurve ifcSegmentedReferenceCurve)
            {
                basisCurve = ifcSegmentedReferenceCurve.BaseCurve;
                Civil3DEvent.AddErrorEvent(axis2PlacementLinear.ToString(), $"IfcSegmentedReferenceCurve not supported, approximate placement by {basisCurve}");
            }

            Alignment refAlignment = null;
            Profile refProfile = null;
            //Try to find reference alignment by gradient
            if (basisCurve is IfcGradientCurve ifcGradientCurve)
            {
                refProfile = importFactory.profileByGradient(ifcGradientCurve);
                if (refProfile is null)
                {
                    Civil3DEvent.AddErrorEvent(axis2PlacementLinear.ToString(), $"Profile not recognized for {ifcGradientCurve}");
                    succeeded = false;
                    return Matrix3d.Identity;
                }
                refAlignment = importFactory.alignmentByObjectId(refProfile.AlignmentId);
            }
            else if (basisCurve is IfcCompositeCurve ifcCompositeCurve)
                refAlignment = importFactory.alignmentByCurve(ifcCompositeCurve);

            if (refAlignment is null)
            {
                Civil3DEvent.AddErrorEvent(axis2PlacementLinear.ToString(), $"Placement basis curve not associated with alignment or profile not yet supported {basisCurve}");
                succeeded = false;
                return Matrix3d.Identity;
            }

            var distanceAlong = double.NaN;
            //compute step along basis curve
            var distanceAlongSelect = pointByDistanceExpression.DistanceAlong;

            if (distanceAlongSelect is IfcNonNegativeLengthMeasure measure)
                distanceAlong = measure.Measure;
            else if (distanceAlongSelect is IfcLengthMeasure ifcLengthMeasure)
                distanceAlong = ifcLengthMeasure.Measure;
            else
            {
                Civil3DEvent.AddErrorEvent(axis2PlacementLinear.ToString(), $"Parametric placement not implemented yet {pointByDistanceExpression}");
                succeeded = false;
                return Matrix3d.Identity;
            }

            //convert length along to civil units
            var alongStation = distanceAlong * ratio + refAlignment.StartingStation; //set into station

            var offsetLateral = 0.0;
            if (!double.IsNaN(pointByDistanceExpression.OffsetLateral))
                offsetLateral = pointByDistanceExpression.OffsetLateral * -ratio;

            var easting = 0.0;
            var northing = 0.0;
            var bearing = 0.0;
            // Stations within the deviation tolerance of either end are snapped to the exact end.
            // When a profile exists its own start or end is used, because it can be shorter than
            // the alignment and evaluating outside it would fail.
            if (Math.Abs((alongStation - refAlignment.StartingStation)) < importFactory.Configuration.Import.GeometryDeviationTolerance) //check to be near end where decided to fail
                alongStation = refProfile != null ? refProfile.StartingStation : refAlignment.StartingStation;
            else if (Math.Abs((alongStation - refAlignment.EndingStation)) < importFactory.Configuration.Import.GeometryDeviationTolerance)
                alongStation = refProfile != null ? refProfile.EndingStation : refAlignment.EndingStation;
            refAlignment.PointLocation(alongStation, offsetLateral, tol, ref easting, ref northing, ref bearing);

            var offsetHeight = 0.0;
            if (refProfile != null)
            {
                // This is the profile elevation only. The vertical offset is added below, and
                // without a profile the height is the vertical offset alone.
                offsetHeight = refProfile.ElevationAt(alongStation);// Z coordinate of the profile plus the PointByDistanceExpression.OffsetVertical
            }
            if (!double.IsNaN(pointByDistanceExpression.OffsetVertical))
                offsetHeight += pointByDistanceExpression.OffsetVertical * ratio;

            var origin = new Point3d(easting, northing, offsetHeight);
            var xAxis = new Vector3d(1, 0, 0);
            var zAxis = new Vector3d(0, 0, 1); //align o initial z up


            if (axis2PlacementLinear.Axis is not null) //transform initial z axis to reference z axis
                zAxis = axis2PlacementLinear.Axis.Vector();

            if (axis2PlacementLinear.RefDirection == null) //transform initial x axis based on orientation and z axis
                xAxis = Vector3d.YAxis.RotateBy(-bearing, Vector3d.ZAxis); // rotate x axis by current bearing
            else
                xAxis = axis2PlacementLinear.RefDirection.Vector();

            xAxis /= xAxis.Length;
            zAxis /= zAxis.Length;

            //create and calculate y axis of referenced cartesisan coordinate system using cross product
            var yAxis = zAxis.CrossProduct(xAxis).GetNormal();
            // Re-derives X from Y and Z so the frame is orthonormal even when the supplied ref
            // direction is not perpendicular to the axis.
            xAxis = yAxis.CrossProduct(zAxis);

            var matrix = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, xAxis, yAxis, zAxis);
            succeeded = true;
            return matrix;
        }

        /// <summary>
        /// The matrix define the transformation that shall be applied by the IfcCartesianOperator. It defines the MappingSource and the MappingTarget by using axis placements and a cartesian scaling.
        /// </summary>
        /// <param name="transformOperator" type="GeometryGym.Ifc.IfcCartesianTransformationOperator"> It is an abstract supertype of IfcCartesianTransformOperator2D and IfcCartesianTranformOperator3D. </param>
        /// <param name="succeeded" type="bool">Indicates if matrix was consutructed</param>
        public static Matrix3d Matrix(this IfcCartesianTransformationOperator transformOperator, out bool succeeded)
        {
            var origin = transformOperator.LocalOrigin.Location();
            var axis1 = Vector3d.XAxis;
            var axis2 = Vector3d.YAxis;
            var axis3 = Vector3d.ZAxis;
            // A single uniform scale applies to all axes, unless a non-uniform operator gives Y
            // and Z scales of their own (Scale2, Scale3; unset means Scale).
            var scale = Matrix3d.Scaling(transformOperator.Scale, Point3d.Origin);
            if (transformOperator is IfcCartesianTransformationOperator3DnonUniform nonUniform)
                scale = new Matrix3d(new double[] { nonUniform.Scale, 0, 0, 0, 0, double.IsNaN(nonUniform.Scale2) ? nonUniform.Scale : nonUniform.Scale2, 0, 0,
                    0, 0, double.IsNaN(nonUniform.Scale3) ? nonUniform.Scale : nonUniform.Scale3, 0, 0, 0, 0, 1 });

            if (transformOperator.Axis1 != null)
                axis1 = transformOperator.Axis1.Vector();

            if (transformOperator.Axis2 != null)
                axis2 = transformOperator.Axis2.Vector();

            if (transformOperator is IfcCartesianTransformationOperator3D transform3D && transform3D.Axis3 != null)
                axis3 = transform3D.Axis3.Vector();

            var rotation = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, axis1, axis2, axis3);

            succeeded = true;
            // The scale is applied first, about the origin, and then the rotation and translation
            // to LocalOrigin. The axes are not normalized or orthogonalized, so their lengths also
            // scale the result.
            return scale.PreMultiplyBy(rotation);
        }

        /// <summary>
        /// Converts a curve with points and indicies into a poly3d in model space
        /// </summary>
        public static Polyline3d convertToPolyline3d(this IfcIndexedPolyCurve indexedPolyCurve, Matrix3d transform, ImportFactory importFactory)
        {
            // Resolve geometry in local CS and then transform to global
            var localPoly = indexedPolyCurve.convertToPolyline3d(transform, forceClosed: false);
            if (localPoly is null)
                return null;

            // Create in active transaction/model space
            var t = importFactory.Transaction;
            var db = importFactory.Document.Database;
            var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);

            // This needs an active transaction. The polyline is owned by model space once
            // appended, and AddNewlyCreatedDBObject lets the transaction commit or abort it.
            BlockTableRecord btr = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Add and finish
            btr.AppendEntity(localPoly);
            t.AddNewlyCreatedDBObject(localPoly, true);

            return localPoly;
        }

        /// <summary>
        /// Converts a curve with points and indicies into a poly3d with NE coords 
        /// </summary>
        public static Polyline3d convertToPolyline3d(this IfcIndexedPolyCurve indexedPolyCurve, Matrix3d transform, bool forceClosed)
        {
            var tol = indexedPolyCurve.Database.Tolerance;

            // 1) Resolve the underlying point list and optional indexed segments local coords
            if (indexedPolyCurve.Segments.Count > 1)
            {
                Civil3DEvent.AddErrorEvent(indexedPolyCurve.ToString(), "IndexedPolyCurve with segments not implemented yet");
                return null;
            }

            var cloud = indexedPolyCurve.Points;   // local coordinates

            List<int> refIndicies = null;   // Segments.get(0) must be IfcLineIndex if present

            if (indexedPolyCurve.Segments.Count == 1)
            {
                if (indexedPolyCurve.Segments[0] is IfcLineIndex idx)
                {
                    refIndicies = idx;
                }
                else
                {
                    Civil3DEvent.AddErrorEvent(indexedPolyCurve.ToString(), "IndexedPolyCurve with non linear segments not implemented yet");
                    return null;
                }
            }

            var localPts = new List<Point3d>();
            // Any other point list type leaves the list empty, so the conversion below throws on
            // First().
            if (cloud is IfcCartesianPointList2D pointList2D)
                localPts = pointList2D.Coordinates();
            else if (cloud is IfcCartesianPointList3D pointList3D)
                localPts = pointList3D.Coordinates();

            return convertCartesianPointList(localPts, tol, transform, refIndicies, forceClosed);
        }

        /// <summary>
        /// Convert Cartesian Point List to 3D Polyline
        /// </summary>
        /// <param name="cartesianPoints">Points to Convert</param>
        /// <param name="tol">Tolerance Distance between two points to not make/allow parallel segment </param>
        /// <param name="transform">Transform</param>
        /// <param name="linearIndicies">Linear Segment Endpoints</param>
        /// <param name="forceClosed">Whether to Force Close the Polyline (mainly for faces)</param>
        /// <returns></returns>
        private static Polyline3d convertCartesianPointList(List<Point3d> cartesianPoints, double tol, Matrix3d transform, List<int> linearIndicies, bool forceClosed)
        {
            var coordinates = new List<Point3d>();
            foreach (var point in cartesianPoints)
            {
                var transformedPoint = point.TransformBy(transform);
                coordinates.Add(transformedPoint);
            }

            // 2) Cull the pointlist if there's already duplicate elements next to each other. Extensions take care of repeated first to last element.
            var points = new Point3dCollection();

            if (linearIndicies != null && linearIndicies.Count > 0)
            {
                // Do DP on the IndexedPolyCurve.Points list, i=1,2,3,... therefore get 1-indexed int then - 1 to get index in coords.
                Point3d prev = coordinates[linearIndicies.First() - 1];
                // Indices are 1-based, so index 1 refers to coordinates[0]. An index of 0 or
                // beyond the count throws.
                points.Add(prev);
                foreach (var i in linearIndicies.Skip(1))
                {
                    var curr = coordinates[i - 1];
                    // A point is compared with the last kept point, not the last visited one, so a
                    // run of near-coincident points collapses to its first point.
                    if (curr.DistanceTo(prev) < tol)
                        continue; // skip coincident / near-coincident
                    prev = curr;
                    points.Add(curr);
                }
            }
            else
            {
                // No refIndices, so go through Points directly
                Point3d prev = coordinates.First();
                points.Add(prev);
                foreach (var pt in coordinates.Skip(1))
                {
                    if (prev.DistanceTo(pt) < tol)
                        continue; // skip coincident / near-coincident
                    prev = pt;
                    points.Add(pt);
                }
            }

            // Closing is only by flag, and a repeated last point equal to the first is kept if it
            // is far enough from the previous point.
            return new Polyline3d(Poly3dType.SimplePoly, points, forceClosed);
        }

        /// <summary>
        /// Converts a polyline with points into a poly3d in model space
        /// </summary>
        public static Polyline3d convertToPolyline3d(this IfcPolyline polyline, Matrix3d transform, ImportFactory importFactory)
        {
            var localPoly = polyline.convertToPolyline3d(transform, false);
            if (localPoly is null)
                return null;

            var t = importFactory.Transaction;
            var db = importFactory.Document.Database;
            var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);

            BlockTableRecord btr = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            btr.AppendEntity(localPoly);
            t.AddNewlyCreatedDBObject(localPoly, true);

            return localPoly;
        }

        public static Polyline3d convertToPolyline3d(this IfcPolyline polyline, Matrix3d transform, bool forceClosed)
        {
            var tol = polyline.Database.Tolerance;

            var outPts = new Point3dCollection();

            // An empty point list throws on First().
            var previousPt = polyline.Points.First().Location();
            previousPt = previousPt.TransformBy(transform);
            outPts.Add(previousPt);

            // The first point is visited again, but it is skipped as a duplicate of itself, so it
            // is added only once.
            foreach (var pt in polyline.Points)
            {
                var point = pt.Location();
                point = point.TransformBy(transform);

                // skip consecutive duplicates
                if (previousPt.DistanceTo(point) < tol)
                    continue;

                previousPt = point;
                outPts.Add(point);
            }

            return new Polyline3d(Poly3dType.SimplePoly, outPts, forceClosed);
        }

        public static Autodesk.AutoCAD.DatabaseServices.Polyline convertToPolyline2d(this IfcCompositeCurve compositeCurve, Matrix3d transform)
        {
            var tol = compositeCurve.Database.Tolerance;

            var segments = compositeCurve.Segments.OfType<IfcCompositeCurveSegment>().ToList();

            // Must be *all* IfcCompositeCurveSegment to be a pure 2D composite of simple pieces
            if (segments.Count != compositeCurve.Segments.Count)
                return null; // let caller handle 'not pure' composites

            var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            pl.SetDatabaseDefaults();  

            // start at first vertex of first segment (if it's polyline or circular arc) assume geometry already aligned
            if (segments[0].ParentCurve is IfcPolyline firstPoly)
            {
                var start = firstPoly.Points.First().Location();

                // The start vertex comes from the first segment, a polyline or a circular arc.
                pl.AddVertexAt(0, new Point2d(start.X, start.Y), bulge: 0.0, startWidth: 0.0, endWidth: 0.0);
            }
            else if (segments[0].ParentCurve is IfcTrimmedCurve firstTrimmed && tryGetArc(firstTrimmed, out var firstArc))
                pl.AddVertexAt(0, firstArc.StartPoint, 0, 0, 0);

            var j = pl.NumberOfVertices;
            // walk each segment and append its vertices (skip the first vertex of subsequent segments to avoid duplicates)
            foreach (var seg in segments)
            {
                var parentCurve = seg.ParentCurve;
                // Supported now: Polyline (use its points), or a trimmed Circle arc via tryGetArc
                if (parentCurve is IfcPolyline poly)
                {
                    foreach (var pt in poly.Points.Skip(1))
                    {
                        var p = pt.Location();
                        pl.AddVertexAt(j++, new Point2d(p.X, p.Y), 0, 0, 0);
                    }
                }
                else if (parentCurve is IfcTrimmedCurve iftc)
                {
                    if (tryGetArc(iftc, out var iftcArc))
                    {
                        var sweep = iftcArc.EndAngle - iftcArc.StartAngle;
                        if (sweep < 0)
                            sweep += 2 * Math.PI;
                        var startBulge = Math.Tan(sweep / 4) * (iftcArc.IsClockWise ? -1 : 1);
                        // The arc's bulge goes on the previous vertex, where the arc starts, and
                        // its end point is appended. A non-circular trimmed curve adds nothing.
                        if (j > 0)
                            pl.SetBulgeAt(j - 1, startBulge);
                        pl.AddVertexAt(j++, iftcArc.EndPoint, 0, 0, 0);
                    }
                }
            }

            // The transform is applied after all vertices are added. Vertices use only X and Y, so
            // any Z in the source points is dropped.
            pl.TransformBy(transform);

            return pl;
        }

        public static bool tryGetArc(this IfcTrimmedCurve trimmedCurve, out CircularArc2d arc)
        {
            arc = null;
            // The ratio converts the model's plane angle unit to radians. For example, in a degree
            // model a trim of 90 becomes π/2.
            var ratio = trimmedCurve.Database.ScaleAngle();
            if (trimmedCurve.BasisCurve is IfcCircle ifcCircle)
            {
                var trim1 = trimmedCurve.Trim1;
                var trim2 = trimmedCurve.Trim2;

                var startAngle = double.NaN;
                var endAngle = double.NaN;

                if (!double.IsNaN(trim1.ParameterValue))
                    startAngle = trim1.ParameterValue * ratio; // to radians
                if (!double.IsNaN(trim2.ParameterValue))
                    endAngle = trim2.ParameterValue * ratio; // to radians

                if (!double.IsNaN(startAngle) && !double.IsNaN(endAngle))
                {
                    var origin = Point2d.Origin;
                    // When the circle has no 2D placement, it is centred at the origin with its
                    // reference direction along +X.
                    var refDirection = Vector2d.XAxis;
                    if (ifcCircle.Position is IfcAxis2Placement2D ifcAxis2Placement2D)
                    {
                        var plane = ifcAxis2Placement2D.CoordinateSystem();
                        origin = new Point2d(plane.Origin.X, plane.Origin.Y); // origin of circle
                        refDirection = new Vector2d(plane.Xaxis.X, plane.Xaxis.Y); // orientation of circle
                    }

                    // When the sense does not agree, the arc is built clockwise.
                    arc = new CircularArc2d(origin, ifcCircle.Radius, startAngle, endAngle, refDirection, !trimmedCurve.SenseAgreement);
                    return true;
                }
            }

            return false;
        }

        public static bool IsNotRegularMesh(this IfcPolygonalFaceSet polygonalFaceSet)
        {
            if (polygonalFaceSet.Faces.OfType<IfcIndexedPolygonalFaceWithVoids>().Any())
                return true;

            // Faces with more than four indices, or with voids, count as not regular, so only
            // triangles and quads pass.
            if (polygonalFaceSet.Faces.Where(x => x.CoordIndex.Count > 4).Any())
                return true;

            return false;
        }

        public static bool MakeCompliantTrims(this IfcCurveSegment curveSegment)
        {
            var db = curveSegment.Database;
            var start = curveSegment.SegmentStart as IfcParameterValue; //would need to be length to cross application
            var length = curveSegment.SegmentLength as IfcParameterValue;

            if (start is null && length is not null)
                return false; //not supported yet

            if (length is null)
                return false;

            // Only a polynomial of the form x = t, y = f(t), z = 0 is accepted. Other parent
            // curves always return false.
            if (curveSegment.ParentCurve is IfcPolynomialCurve ifcPolynomialCurve)
            {
                //can only support y as function of x
                foreach (var item in ifcPolynomialCurve.CoefficientsZ)
                {
                    if (Math.Abs(item) > db.Tolerance)
                        return false;
                }

                //x = t (linear bijection)

                if (ifcPolynomialCurve.CoefficientsX.Count < 2)
                    return false;

                if (Math.Abs(ifcPolynomialCurve.CoefficientsX[1] - 1) > db.Tolerance)
                    return false;

                foreach (var item in ifcPolynomialCurve.CoefficientsX.Skip(2))
                {
                    if (Math.Abs(item) > db.Tolerance)
                        return false;
                }

                //find the tangent at start
                var startT = start.Measure;
                var otherT = startT + length.Measure;

                // A negative length runs backwards, so the two ends are swapped to keep startT
                // below otherT.
                if (length.Measure < 0)
                {
                    startT = otherT;
                    otherT = start.Measure;
                }

                // The span is sampled in 20 steps. Stopping half a step early keeps float drift
                // from adding a sample right next to the end point.
                var deltaT = (otherT - startT) / 20;

                //create a polyline
                var point2ds = new Point2dCollection();

                var firstPoint = ifcPolynomialCurve.point2dAt(startT);
                point2ds.Add(firstPoint);
                var t = startT + deltaT;
                var end = otherT - deltaT / 2;
                while (t < end)
                {
                    var point = ifcPolynomialCurve.point2dAt(t);
                    point2ds.Add(point);
                    t += deltaT;
                }

                var endPoint = ifcPolynomialCurve.point2dAt(otherT);
                point2ds.Add(endPoint);

                List<double> rawCoefY = ifcPolynomialCurve.CoefficientsY.ToList();
                var firstTangent = tangentAt(rawCoefY, startT);    // tangent at start of trim
                var secondTangent = tangentAt(rawCoefY, otherT);

                //make spline to approximate 
                var nurbCurve2d = new NurbCurve2d(point2ds, firstTangent, secondTangent, true, true);

                //compute length of nurb curve
                var newLength = nurbCurve2d.GetLength(nurbCurve2d.StartParameter, nurbCurve2d.EndParameter);

                // A parameter start of 0 maps to a length start of 0, and the sign of the length
                // is kept while its size becomes the arc length.
                if (Math.Abs(start.Measure) < db.Tolerance) //curve trimmed starting at zero
                {
                    curveSegment.SegmentStart = new IfcLengthMeasure(0);
                    curveSegment.SegmentLength = new IfcLengthMeasure((length.Measure < 0 ? -1 : 1) * newLength);
                    return true;
                }
                else if (Math.Abs((start.Measure + length.Measure)) < db.Tolerance) //curve trimmed end at zero
                {
                    // The start lies on the other side of zero from the length's direction.
                    curveSegment.SegmentStart = new IfcLengthMeasure((length.Measure < 0 ? 1 : -1) * newLength);
                    curveSegment.SegmentLength = new IfcLengthMeasure((length.Measure < 0 ? -1 : 1) * newLength);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This evaluates the polynomial as the sum of c[i]·t^i. For example, with CoefficientsY =
        /// {1, 0, 2} and t = 3, y = 1 + 0 + 18 = 19.
        /// </summary>
        private static Point2d point2dAt(this IfcPolynomialCurve polynomialCurve, double t)
        {
            var sx = polynomialCurve.CoefficientsX[0];
            var sy = polynomialCurve.CoefficientsY[0];

            for (int i = 1; i < polynomialCurve.CoefficientsX.Count; i++)
            {
                var item = Math.Pow(t, i) * polynomialCurve.CoefficientsX[i];
                sx += item;
            }

            for (int i = 1; i < polynomialCurve.CoefficientsY.Count; i++)
            {
                var item = Math.Pow(t, i) * polynomialCurve.CoefficientsY[i];
                sy += item;
            }

            return new Point2d(sx, sy);
        }

        /// <summary>Evaluate the unit tangent of the polynomial y(t) with x = t</summary>
        private static Vector2d tangentAt(List<double> coefficientsY, double t)
        {
            if (coefficientsY.Count < 2)
                return new Vector2d(1, 0);

            var tan = coefficientsY[1];
            for (int i = 2; i < coefficientsY.Count; i++)
            {
                var dTerm = i * Math.Pow(t, i - 1) * coefficientsY[i];
                tan += dTerm;
            }

            // The tangent (1, dy/dt) is normalized. For example, a slope of 1 gives (0.707,
            // 0.707).
            double norm = Math.Sqrt(1 + tan * tan);
            return new Vector2d(1 / norm, tan / norm);
        }
    }
}
