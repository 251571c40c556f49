/*
 * Pairs a Civil 3D profile with its AlignmentWrapper, the IFC vertical alignment and the gradient
 * curve produced by AdoptProfile, and forwards product placement to the alignment wrapper.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

using GeometryGym.Ifc;
using Civil3D_IFC.Common.Log;


namespace Civil3D_IFC.Exporter
{
    internal class ProfileWrapper
    {
        internal Profile Profile;
        internal AlignmentWrapper Alignment;

        internal IfcAlignmentVertical AlignmentVertical;
        internal IfcGradientCurve GradientCurve;

        /// <summary>
        /// Leaves Alignment null, so positioning calls through this wrapper do nothing.
        /// </summary>
        internal ProfileWrapper(Profile profile) 
        {
            Profile = profile;
        }

        internal ProfileWrapper(Profile profile, AlignmentWrapper alignment, IfcAlignmentVertical alignmentVertical, IfcGradientCurve gradientCurve)
        {
            Profile = profile;
            Alignment = alignment;

            AlignmentVertical = alignmentVertical;
            GradientCurve = gradientCurve;
        }

        /// <summary>
        /// Both overloads delegate to the alignment wrapper and return without effect when it is
        /// null.
        /// </summary>
        internal void PositionByReferent(IfcProduct product, double rawStation, ExportFactory exportFactory)
        {
            // vertical alignment has no offsetting
            if (Alignment == null)
                return;
            Alignment.PositionByReferent(product, rawStation, exportFactory);
        }

        internal void PositionByReferent(IfcProduct product, double easting, double northing, ObjectLogExport log, ExportFactory exportFactory)
        {
            // vertical alignment has no offset y/northing
            if (Alignment == null)
                return;
            Alignment.PositionByReferent(product, easting, northing, log, exportFactory);
        }
    }
}
