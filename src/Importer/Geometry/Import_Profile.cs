/*
 * Converts IFC profile definitions and curves into AutoCAD curves for the geometry importers.
 * ToProfileCurves is the main entry point. Arbitrary closed profiles become an outer curve plus
 * any convertible void curves through ConvertCurve. Circle and rectangle profiles, including their
 * hollow forms, are built around the origin and moved by the profile placement and the caller's
 * transform. Anything else falls back to ToPolyline3d, which handles only indexed poly-curve and
 * polyline outlines. The curves are new objects not added to a database, so the caller must add or
 * dispose them, and null means the profile could not be converted.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Civil3D_IFC.ExtensionMethods;
using Civil3D_IFC.Civil3D;

using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Geometry
{
    static public class Import_Profile
    {
        /// <summary>
        /// Produces a single polyline for arbitrary profiles; a profile with voids is reported as
        /// an error, but its outer curve is still converted without the voids.
        /// </summary>
        internal static Polyline3d ToPolyline3d(this IfcProfileDef profileDef, Matrix3d transform, bool forceClosed)
        {
            if (profileDef is IfcArbitraryClosedProfileDef icp)
            {
                if(icp is IfcArbitraryProfileDefWithVoids ipv)
                {
                    Civil3DEvent.AddErrorEvent(icp.ToString(), "Profile with Voids not implemented yet");
                }

                IfcCurve curve = icp.OuterCurve;

                // An indexed poly-curve follows forceClosed, while a plain IfcPolyline is always
                // closed; other outer curve types fall through and end in null.
                if (curve is IfcIndexedPolyCurve indexedPolyCurve)
                    return indexedPolyCurve.convertToPolyline3d(transform, forceClosed);
                else if (curve is IfcPolyline polyline)
                    return polyline.convertToPolyline3d(transform, true);
            }

            // Open profiles are supported only when their curve is an indexed poly-curve, and
            // whether it closes depends on forceClosed.
            if (profileDef is IfcArbitraryOpenProfileDef iop)
            {
                if (iop.Curve is IfcIndexedPolyCurve poly)
                    return poly.convertToPolyline3d(transform, forceClosed);
            }

            return null;
        }

        /// <summary>
        /// Composite curves become 2D polylines, indexed poly-curves are always closed, and circles
        /// are built from their placement's origin and Z axis before the transform is applied;
        /// every other curve type gives null.
        /// </summary>
        internal static Curve ConvertCurve(IfcCurve ifcCurve, Matrix3d transform)
        {
            if (ifcCurve is IfcCompositeCurve)
            {
                return (ifcCurve as IfcCompositeCurve).convertToPolyline2d(transform);
            }
            else if (ifcCurve is IfcIndexedPolyCurve)
            {
                return (ifcCurve as IfcIndexedPolyCurve).convertToPolyline3d(transform, true);
            }
            else if (ifcCurve is IfcCircle)
            {
                IfcCircle ecircle = ifcCurve as IfcCircle;
                CoordinateSystem3d position = ecircle.Position.CoordinateSystem();

                var circle = new Circle(position.Origin, position.Zaxis, ecircle.Radius);

                circle.TransformBy(transform);

                return circle;
            }

            return null;
        }

        internal static List<Curve> ToProfileCurves(this IfcProfileDef profileDef, Matrix3d transform, bool forceClosed)
        {
            // The IFC model's tolerance is the lower limit for hollow-profile wall thickness
            // below.
            double tolerance = profileDef.Database.Tolerance;
            List<Curve> curves = new List<Curve>();

            if (profileDef is IfcArbitraryClosedProfileDef icp)
            {
                Curve curve = ConvertCurve(icp.OuterCurve, transform);
                // When the outer curve cannot be converted, nothing is returned here; the profile
                // drops through to the ToPolyline3d fallback at the end, which may still convert
                // it.
                if (curve != null)      // THis can't be normal....some invalid references
                {
                    curves.Add(curve);

                    // Void curves that fail to convert are skipped, so the list can hold fewer
                    // inner loops than the profile defines.
                    if (icp is IfcArbitraryProfileDefWithVoids ipv)
                    {
                        foreach(IfcCurve innerCurve in ipv.InnerCurves)
                        {
                            Curve iCurve = ConvertCurve(innerCurve, transform);
                            if(iCurve != null)
                            {
                                curves.Add(iCurve);
                            }
                        }
                    }

                    return curves;
                }
            }

            if (profileDef is IfcParameterizedProfileDef ipp)
            {
                Matrix3d trans3d = transform;

                IfcAxis2Placement2D placement = ipp.Position;
                if (placement != null)
                {
                    Matrix3d trans = placement.Matrix();
                    // The 2D profile placement is applied before the caller's transform, giving
                    // transform × placement.
                    trans3d = trans3d.PostMultiplyBy(trans);
                }

                if (profileDef is IfcCircleProfileDef cpp)
                {
                    // The circle is built in the XY plane at the origin; the placement and
                    // transform then move it into position.
                    var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, cpp.Radius);
                    circle.TransformBy(trans3d);
                    curves.Add(circle);

                    if (cpp is IfcCircleHollowProfileDef cphp)
                    {
                        double size = cphp.WallThickness;
                        // The inner circle is added only when the wall is thicker than tolerance
                        // and thinner than the radius. For example, radius 0.5 with wall 0.1
                        // gives an inner radius of 0.4.
                        if (size > tolerance && size < cpp.Radius)
                        {
                            circle = new Circle(Point3d.Origin, Vector3d.ZAxis, cpp.Radius - size);
                            circle.TransformBy(trans3d);
                            curves.Add(circle);
                        }
                    }

                    return curves;
                }

                if (profileDef is IfcRectangleProfileDef rpp)
                {
                    // The rectangle is centred on the origin; XDim 4 and YDim 2 give corners at
                    // (±2, ±1), listed top-left, top-right, bottom-right, bottom-left to form one
                    // closed loop.
                    double rppXDimHalf = rpp.XDim / 2;
                    double rppYDimHalf = rpp.YDim / 2;

                    Point3d topLeft = new Point3d(-rppXDimHalf,  rppYDimHalf, 0);
                    Point3d topRight = new Point3d( rppXDimHalf,  rppYDimHalf, 0);
                    Point3d bottomLeft = new Point3d(-rppXDimHalf, -rppYDimHalf, 0);
                    Point3d bottomRight = new Point3d(rppXDimHalf, -rppYDimHalf, 0);

                    Point3dCollection points = new Point3dCollection();
                    points.Add(topLeft);
                    points.Add(topRight);
                    points.Add(bottomRight);
                    points.Add(bottomLeft);

                    var rectangle = new Polyline3d(Poly3dType.SimplePoly, points, true);
                    rectangle.TransformBy(trans3d);
                    curves.Add(rectangle);

                    if (profileDef is IfcRectangleHollowProfileDef rhpp)
                    {
                        double size = rhpp.WallThickness;
                        // The wall must exceed tolerance and be under half of each side; for a 4 ×
                        // 2 rectangle a wall of 0.25 gives inner corners at (±1.75, ±0.75), while
                        // a wall of 1 fails because 1 is not less than 1.
                        if (size > tolerance && size < 0.5 * rpp.XDim && size < 0.5 * rpp.YDim)
                        {
                            topLeft = new Point3d(-rppXDimHalf + size,  rppYDimHalf - size, 0);
                            topRight = new Point3d( rppXDimHalf - size,  rppYDimHalf - size, 0);
                            bottomLeft = new Point3d(-rppXDimHalf + size, -rppYDimHalf + size, 0);
                            bottomRight = new Point3d( rppXDimHalf - size, -rppYDimHalf + size, 0);

                            points = new Point3dCollection();
                            points.Add(topLeft);
                            points.Add(topRight);
                            points.Add(bottomRight);
                            points.Add(bottomLeft);

                            rectangle = new Polyline3d(Poly3dType.SimplePoly, points, true);
                            rectangle.TransformBy(trans3d);
                            curves.Add(rectangle);
                        }
                    }

                    return curves;
                }                
            }

            // Right now only Polylines are supported
            Polyline3d polyline = profileDef.ToPolyline3d(transform, forceClosed);

            if (polyline != null)
            {
                curves.Add(polyline);
                return curves;
            }

            return null;
        }
    }
}
