/*
 * Support types for corridor export. CollectionSectionedShapes groups sectioned solid or surface
 * aggregates under one shape key together with the subassemblies they relate to, and can prune
 * them to those flagged active. SubassemblyWrapper carries a subassembly's product, property set
 * and user properties for the aggregates to read. LinkWrapper turns a calculated link into 2D
 * offset/elevation points paired with world positions, one entry per corridor code.
 * StationPlacementWrapper builds an IFC linear placement on a baseline's gradient curve and caches
 * it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using GeometryGym.Ifc;
using Civil3D_IFC.Common.Log;

namespace Civil3D_IFC.Exporter.Civil {
    internal abstract class CollectionSectionedShapes<T> where T: SectionedAggregate {
        internal List<T> mSectionedShapes = new List<T>();
        internal string mShapeKey = "";
        /// <summary>
        /// A set, so adding the same subassembly id again records it only once.
        /// </summary>
        internal HashSet<ObjectId> mAssociatedSubassemblies = new HashSet<ObjectId>();
        internal CollectionSectionedShapes(string shapeKey, ObjectId subassemblyId) {
            mShapeKey = shapeKey;
            mAssociatedSubassemblies.Add(subassemblyId);
        }
        /// <summary>
        /// Keeps only the shapes flagged active and then clears each kept shape's flag. It returns
        /// false, leaving the list untouched, when none is active.
        /// </summary>
        internal bool DetectAndSetActive() {
            List<T> activeShapes = new List<T>();
            foreach(T shape in mSectionedShapes) {
                if (shape.IsActive)
                    activeShapes.Add(shape);
            }
            if (activeShapes.Count == 0)
                return false;
            foreach (T sect in activeShapes)
                sect.IsActive = false;
            mSectionedShapes = activeShapes;
            return true;
        }
    }
    internal class CollectionSectionedSolids : CollectionSectionedShapes<SectionedSolidAggregate> {
        internal CollectionSectionedSolids(string shapeKey, ObjectId subassemblyId) : base (shapeKey, subassemblyId) {
        }
    }

    internal class CollectionSectionedSurfaces : CollectionSectionedShapes<SectionedSurfaceAggregate> {
        internal CollectionSectionedSurfaces(string shapeKey, ObjectId subassemblyId) : base (shapeKey, subassemblyId) {
        }
    }
    internal class SubassemblyWrapper {
        internal IfcProduct mProduct;
        internal CorridorEntityPropertyDefinitions mProperties { get; private set; }
        internal SubassemblyUserProperties mSpecificProperties { get; set; } = new SubassemblyUserProperties();
        internal SubassemblyUserProperties mCommonProperties { get; set; } = new SubassemblyUserProperties();
        internal ObjectLogExport mLog;
        internal SubassemblyWrapper(IfcProduct product, CorridorEntityPropertyDefinitions properties, ObjectLogExport log) {
            mProduct = product;
            mProperties = properties;
            mLog = log;
        }
    }

    internal class LinkWrapper {
        internal List<PointWrapper> mPoints = new List<PointWrapper>();
        internal LinkWrapper(CalculatedLink link) {
            double extremelyTiny = 0.0001;
            foreach (CalculatedPoint cp in link.CalculatedPoints) {
                Point3d cSOE = cp.StationOffsetElevationToBaseline;
                // The offset is negated to become the 2D X and the elevation becomes Y; for
                // example, offset 3.5 and elevation 12 give (-3.5, 12).
                Point2d p = new Point2d(-cSOE.Y, cSOE.Z);
                Point3d xyz = cp.XYZ;
                // XYZ equal, within 0.0001, to either station-offset-elevation triple shows it was
                // never converted to world coordinates; it is then recomputed from the hooked
                // baseline, and any exception keeps the original value.
                if(cSOE.DistanceTo(xyz)<extremelyTiny || cp.StationOffsetElevationToSubassembly.DistanceTo(xyz)<extremelyTiny)//this is the point at the undiscretionarised corridor
                {
                    try {
                        AppliedSubassembly? sub = link.SubassemblyBelongedTo;
                        if(sub!=null) //shape boundry points in particular seems to have no subassembly
                            xyz = sub.BaselineHookedTo.StationOffsetElevationToXYZ(cSOE);
                    } catch {
                    //there is no other way to detect extermal faces links
                    }
                }
                // A point with no codes gets one entry with a null code; a point with several
                // codes is repeated once per code at the same position.
                if (cp.CorridorCodes.Count == 0)
                    mPoints.Add(new PointWrapper(p, xyz, null));
                else {
                    foreach (string code in cp.CorridorCodes)
                        mPoints.Add(new PointWrapper(p, xyz, code));
                }
            }
        }
        /// <summary>
        /// True once any later point lies farther than tol from the first. A single-point link
        /// returns false, and an empty one throws at First().
        /// </summary>
        internal bool HasLength(double tol) {
            Point2d first = mPoints.First().mPoint;
            foreach (Point2d cp in mPoints.Skip(1).Select(x => x.mPoint)) {
                if (cp.GetDistanceTo(first) > tol)
                    return true;
            }
            return false;
        }
    }
    internal class PointWrapper : IComparable {
        internal Point2d mPoint = Point2d.Origin;
        internal Point3d mXYZ = Point3d.Origin;
        internal string mCode = "";
        internal PointWrapper(Point2d point, Point3d xyz, string code) {
            mPoint = point;
            mXYZ = xyz;
            mCode = code;
        }
        /// <summary>
        /// Orders by X, then by Y, with exact comparisons and no tolerance; points at equal
        /// positions compare as 0 whatever their codes.
        /// </summary>
        internal int CompareTo(PointWrapper second) {
            Point2d p1 = mPoint;
            Point2d p2 = second.mPoint;
            if (p1.X > p2.X)
                return 1;
            if (p1.X < p2.X)
                return -1;
            if (p1.Y > p2.Y)
                return 1;
            if (p1.Y < p2.Y)
                return -1;
            return 0;
        }
        int IComparable.CompareTo(object? obj) {
            PointWrapper? point = obj as PointWrapper;
            return CompareTo(point);
        }
        public override string ToString() {
            return mPoint.ToString() + " " + mCode;
        }
    }
    internal class StationPlacementWrapper {
        internal double Station { get; private set; }
        BaselineWrapper mBaseline;
        /// <summary>
        /// Created on first request and reused afterwards.
        /// </summary>
        IfcAxis2PlacementLinear? mLinearPlacement;
        internal StationPlacementWrapper(double station, BaselineWrapper baseline) {
            Station = station;
            mBaseline = baseline;
        }
        /// <summary>
        /// True when a placement is already cached or the baseline has a gradient curve, which
        /// GetIfcLinearPlacement needs when nothing is cached.
        /// </summary>
        internal bool CanGenerateIfcLinearPlacement() {
            if (mLinearPlacement != null)
                return true;
            if (mBaseline.mGradientCurve != null)
                return true;
            return false;
        }
        /// <summary>
        /// The placement at Station on the baseline's gradient curve, made on the first call; the
        /// distance is measured from the start of the curve, the alignment's starting station.
        /// </summary>
        internal IfcAxis2PlacementLinear GetIfcLinearPlacement() {
            // For example, Station 1250 on an alignment starting at 1000 gives a distance of 250
            // along the curve; later calls return the same object.
            if (mLinearPlacement == null)
                mLinearPlacement = new IfcAxis2PlacementLinear(new IfcPointByDistanceExpression(Station - mBaseline.mAlignment.StartingStation, mBaseline.mGradientCurve));
            return mLinearPlacement;
        }
    }
}
