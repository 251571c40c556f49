using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common.Log;
using GeometryGym.Ifc;
using System;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// A point given by easting, northing and elevation, tied to either a horizontal alignment or a
    /// vertical profile, never both, since each constructor sets only one.
    /// </summary>
    class LinearPositionWrapper
    {
        internal AlignmentWrapper ?Alignment { get; private set; } = null;
        internal ProfileWrapper ?Profile { get; private set; } = null;
        internal double Easting { get; private set; } = double.NaN;
        internal double Northing { get; private set; } = double.NaN;
        internal double Elevation { get; private set; } = double.NaN;


        private LinearPositionWrapper(double easting, double northing, double elevation)
        {
            Easting = easting;
            Northing = northing;
            Elevation = elevation;
        }
        internal LinearPositionWrapper(AlignmentWrapper alignment, double easting, double northing, double elevation) : this( easting, northing, elevation)
        {
            Alignment = alignment;
        }
        internal LinearPositionWrapper(ProfileWrapper profile, double easting, double northing, double elevation) : this(easting, northing, elevation)
        {
            Profile = profile;
        }

        /// <summary>
        /// Alignment takes precedence; with neither set the product is left unplaced.
        /// </summary>
        internal void PositionProduct(IfcProduct product, ObjectLogExport log, ExportFactory exportFactory)
        {
            if (Alignment != null)
            {
                Alignment.PositionByReferent(product, this.Easting, this.Northing, log, exportFactory);
            }
            else if (Profile != null)
            {
                Profile.PositionByReferent(product, this.Easting, this.Northing, log, exportFactory);
            }
        }

        /// <summary>
        /// This routine build local placement based on an IfcAlignment or IfcProfile
        /// The method is adaptive to linear positions can be either gradient curve or the IfcAlignment base curve. In 
        /// THe case of profile (a vertical alignment) because the method is designed to accept an IFCLinearPlacement for an element being reference 
        /// to the nested IfcAlignment.  
        /// </summary>
        internal IfcLinearPlacement? ComputePlacement(DatabaseIfc db, CoordinateSystem3d coordinateSystem3D, ExportFactory factory, ObjectLogExport log)
        {
            string globalId = "";
            try
            {
                Autodesk.Civil.DatabaseServices.Alignment ?centerlineAlignment = null;
                IfcCurve ?basisCurve = null;
                IfcProduct ?alignmentProduct = null;
                Profile ?profile = null;
                if (Alignment != null)
                {
                   centerlineAlignment = Alignment.mAlignment;
                    alignmentProduct = Alignment.mAlignmentProductIfc;
                    globalId = Alignment.mAlignmentProductIfc.GlobalId;
                    basisCurve = Alignment.mAlignmentHorizontalCurve;
                }
                else if (Profile != null && Profile.Alignment != null)
                {
                    centerlineAlignment = Profile.Alignment.mAlignment;
                    alignmentProduct = Profile.Alignment.mAlignmentProductIfc;
                    globalId = Profile.AlignmentVertical.GlobalId;
                    basisCurve = Profile.GradientCurve;
                    profile = Profile.Profile;
                }
                if (centerlineAlignment == null)
                {
                    log.ErrorMessages.Add("Error in computing linear position for " + globalId);
                    return null;
                }
                if (basisCurve == null)
                {
                    log.ErrorMessages.Add("Linear Postion error in recognizing basis curve for " + globalId);
                    return null;
                }
                //position given by product in ExportFactory's coordinate system, need to convert to world coordinates to use civil3d posiitoning methods
                CoordinateSystem3d csSource = new CoordinateSystem3d(factory.ProjectBasePoint, Vector3d.XAxis, Vector3d.YAxis);               
                // Maps the factory's base-point frame onto the target coordinate system; csTarget
                // then carries the target origin and axes expressed relative to the base point.
                Matrix3d office2world = Matrix3d.AlignCoordinateSystem(
                 csSource.Origin, csSource.Xaxis, csSource.Yaxis, csSource.Zaxis,
                 coordinateSystem3D.Origin, coordinateSystem3D.Xaxis, coordinateSystem3D.Yaxis, coordinateSystem3D.Zaxis
                 );
                CoordinateSystem3d csTarget = office2world.CoordinateSystem3d;

                bool outOfRange = false;
                double station = 0.0;
                double lateralOffset = 0.0;
                double easting = 0.0;
                double northing = 0.0;
                double direction = 0.0;
                double stationTol = db.Tolerance;
                // Out-of-range positions are reported through the flag rather than an exception,
                // so the flag must be checked before the station is used.
                centerlineAlignment.StationOffsetAcceptOutOfRange(Easting, Northing, ref station, ref lateralOffset, ref outOfRange);

                if (outOfRange)
                {
                    String errorMsg = "Error (Out of Range) computing alignment position " + centerlineAlignment.Name + " Easting " + Easting + " Northing " + Northing;
                     
                    log.ErrorMessages.Add(errorMsg);
                    Civil3DEvent.AddErrorEvent(log.IfcGlobalId, errorMsg);
                    return null;
                }

                // Only the returned direction is used further on; the offset is nudged by the
                // tolerance.
                centerlineAlignment.PointLocation(station, lateralOffset+stationTol, stationTol, ref easting, ref northing, ref direction);

                // Distance along the curve is measured from its start, e.g. station 1250 on an
                // alignment starting at 1000 gives 250.
                IfcPointByDistanceExpression dist = new IfcPointByDistanceExpression (station - centerlineAlignment.StartingStation, basisCurve);
                if (Math.Abs(lateralOffset) > stationTol)
                {
                    // Sign is flipped between the drawing's lateral offset and the exported one;
                    // offsets within tolerance are left unset.
                    dist.OffsetLateral = -lateralOffset;
                }
                if (profile != null)
                {
                    double elevation = profile.ElevationAt(station);
                    if (Math.Abs(elevation - coordinateSystem3D.Origin.Z) > stationTol)
                    {
                        // Vertical offset is relative to the profile elevation at this station,
                        // e.g. origin Z 105 and elevation 100 give 5.
                        dist.OffsetVertical = coordinateSystem3D.Origin.Z - elevation;
                    }
                }
                else
                {
                    dist.OffsetVertical = csTarget.Origin.Z;
                }


                IfcAxis2PlacementLinear axis2PlacementLinear = new IfcAxis2PlacementLinear(dist);
                //The IFC spec states for non-common cases and vertical alignmnets, the Y axis should align with alignment's arcgis with the x-axis axlining with the alignments's up vector 
                Vector3d refer = coordinateSystem3D.Xaxis;
                Vector3d alignmentAxis = coordinateSystem3D.Zaxis;
                Vector3d horizontalAlignDirection = Vector3d.YAxis.RotateBy(-direction, Vector3d.ZAxis);
                // RefDirection is written only when the x axis differs from the direction built
                // from the alignment bearing.
                if (!horizontalAlignDirection.IsEqualTo(refer))
                    axis2PlacementLinear.RefDirection = new IfcDirection(db, refer.X, refer.Y, refer.Z);

                axis2PlacementLinear.Axis = new IfcDirection(db, alignmentAxis.X, alignmentAxis.Y, alignmentAxis.Z);

                //create the linear placement 
                IfcLinearPlacement linearPlacement = new IfcLinearPlacement(alignmentProduct.ObjectPlacement, axis2PlacementLinear);

                //Position is all relative to the linear placement of alignment
                // Parts are place relative to the linear placement not absolutel.  
                //   ***There is not Source TRANSFORM made to the part by the linear placement.
                //   ***Note there is no need to transform the part we assume that the part was first made relative to OFFICE and then 
                //               will be placed and transformed relative to the parent alignment in the exporter.

                Point3d distFromParentPlacementOrigin = csTarget.Origin;
                IfcCartesianPoint ifcPoint = new IfcCartesianPoint(db, distFromParentPlacementOrigin.X, distFromParentPlacementOrigin.Y, distFromParentPlacementOrigin.Z);
                Vector3d zdir = csTarget.Zaxis;
                Vector3d xdir = csTarget.Xaxis;

                linearPlacement.CartesianPosition = new IfcAxis2Placement3D(ifcPoint);
                // Axis and RefDirection are set only when they differ from the default Z and X
                // axes, keeping the output minimal.
                if (!Vector3d.ZAxis.IsEqualTo(zdir))
                {
                    linearPlacement.CartesianPosition.Axis = new IfcDirection(db, zdir.X, zdir.Y, zdir.Z);
                }

                if (!Vector3d.XAxis.IsEqualTo(xdir))
                {
                    linearPlacement.CartesianPosition.RefDirection = new IfcDirection(db, xdir.X, xdir.Y, xdir.Z);
                }


                return linearPlacement;
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, the same result as the validation
                // failures above.
                log.ErrorMessages.Add("Exception in computing linear position" + (string.IsNullOrEmpty(globalId)?"":(" " + globalId)) + ex.Message);
            }
            return null;
        }
    }
}
