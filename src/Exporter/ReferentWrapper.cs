/*
 * Holds one referent's raw station, its drawing point and the IFC product, along with lists of
 * text literals and curves. The lists start empty and can be added to but never replaced, because
 * their setters are private.
 */
using GeometryGym.Ifc;
using System.Collections.Generic;

namespace Civil3D_IFC.Exporter
{
    class ReferentWrapper
    {
        internal double mRawStation { get; set; }
        internal Autodesk.AutoCAD.Geometry.Point3d mReferentPoint { get; set; }
        internal IfcProduct mReferent { get; set; }
        internal List<IfcTextLiteral> mTextLiterals { get; private set; } = new List<IfcTextLiteral>();
        internal List<IfcCurve> mCurves { get; private set; } = new List<IfcCurve>();


        internal ReferentWrapper(double station, Autodesk.AutoCAD.Geometry.Point3d referentPoint, IfcProduct referent)
        {
            mRawStation = station;
            mReferentPoint = referentPoint;
            mReferent = referent;
        }

    }
}
