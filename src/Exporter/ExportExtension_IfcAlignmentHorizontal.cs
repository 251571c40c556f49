/*
 * Converts a Civil 3D alignment's horizontal sub-entities into IFC horizontal alignment segments
 * and then builds the matching parent curve. AdoptAlignment walks the sub-entities in list order
 * and hands each one to AdoptEntity along with its neighbours, a shared translation and a shared
 * counter. AdoptEntity maps a line, arc or spiral to one segment, tags it with station strings,
 * and gives its wrapping IfcAlignmentSegment a GlobalId hashed from the parent's GlobalId plus the
 * counter. After the loop a zero-length segment is appended at the last end point.
 * ComputeHorizontalGeometry is called only after every segment, including that one, is attached.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;
using Civil3D_IFC.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Exporter
{
    public static class ExportExtension_IfcAlignmentHorizontal
    {
        // spiral definition codes as reported by the alignment sub entity
        const int SpiralClothoid = 256;
        const int SpiralBloss = 259;
        const int SpiralCubicParabola = 260;
        const int SpiralSinusoidal = 261;
        const int SpiralBiquadratic = 262;
        const int SpiralTfnswCubicParabola = 264;

        /// <summary>
        /// Returns true only for the clothoid code and the TFNSW cubic parabola code. Every other
        /// spiral definition gives false, including the ones SegmentType can map.
        /// </summary>
        internal static bool SupportedIfcExportSpiral(this AlignmentSubEntitySpiral spiral)
        {
            // Supported by IfcAlignmentHorizontalSegmentTypeEnum
            if ((int)spiral.SpiralDefinition == SpiralClothoid
                || (int)spiral.SpiralDefinition == SpiralTfnswCubicParabola
                )
                return true;
            
            return false;
        }

        /// <summary>
        /// Maps the spiral definition code to an IFC segment type. objectType is reset to empty
        /// first and is set to "TFNSW" only for that variant. That variant shares CUBIC with the
        /// plain cubic parabola, so the string is what keeps the two apart. Any code not listed
        /// throws.
        /// </summary>
        internal static IfcAlignmentHorizontalSegmentTypeEnum SegmentType(this AlignmentSubEntitySpiral spiral, out string objectType)
        {
            objectType = "";
            if ((int)spiral.SpiralDefinition == SpiralClothoid )
                return IfcAlignmentHorizontalSegmentTypeEnum.CLOTHOID; // Clothoid/Euler
            else if ((int)spiral.SpiralDefinition == SpiralBiquadratic )
                return IfcAlignmentHorizontalSegmentTypeEnum.HELMERTCURVE; // Biquadratic
            else if ((int)spiral.SpiralDefinition == SpiralBloss )
                return IfcAlignmentHorizontalSegmentTypeEnum.BLOSSCURVE; // Bloss
            else if ((int)spiral.SpiralDefinition == SpiralSinusoidal )
                return IfcAlignmentHorizontalSegmentTypeEnum.SINECURVE; // Sinusoidal
            else if ((int)spiral.SpiralDefinition == SpiralCubicParabola )
                return IfcAlignmentHorizontalSegmentTypeEnum.CUBIC; // Cubic Parabola
            else if ((int)spiral.SpiralDefinition == SpiralTfnswCubicParabola)
            {
                objectType = "TFNSW";
                return IfcAlignmentHorizontalSegmentTypeEnum.CUBIC;
            }

            throw new Exception("Unsupported spiral");
        }

        /// <summary>
        /// Builds one IFC horizontal segment for a sub-entity. It returns null for a line shorter
        /// than the database tolerance, and in that case counter is left unchanged. previous and
        /// next are consulted only when a spiral's Direction cannot be read. On success counter is
        /// incremented, so each returned segment gets its own hashed GlobalId.
        /// </summary>
        internal static IfcAlignmentHorizontalSegment AdoptEntity(this IfcAlignmentHorizontal alignmentHorizontalIfc, 
            Alignment alignment, AlignmentSubEntity current, AlignmentSubEntity previous,  AlignmentSubEntity next, Vector2d translation, ref int counter, ExportFactory exportFactory)
        {
            DatabaseIfc database = alignmentHorizontalIfc.Database;
            double tol = database.Tolerance;

            // The start point is shifted by translation; the closing segment in AdoptAlignment
            // applies the same shift to its end point.
            IfcCartesianPoint point = new(database, current.StartPoint.X + translation.X, current.StartPoint.Y + translation.Y);

            // also interesting about non clockwise arc
            // in arc: Tangent Length for circular curve is the same both direction, dunno about bearing
            // in arc: Start and End radius the same reading
            // in spiral; strange tho, start don't have to be the same as the end

            IfcAlignmentHorizontalSegmentTypeEnum type = IfcAlignmentHorizontalSegmentTypeEnum.LINE;
            // These defaults give a LINE with zero direction, radii and length for a sub-entity
            // that is none of arc, line or spiral.
            double start_dir = 0, radius_in = 0, radius_out = 0;
            double length = 0;

            string objectType = "";

            if (current is AlignmentSubEntityArc a_arc)
            {
                start_dir = ConvertDirection(a_arc.StartDirection);
                length = current.Length;
                // Arc radii carry a sign, and clockwise gives a negative value. For example, a
                // clockwise arc of radius 250 becomes -250 for both start and end.
                radius_in = radius_out = a_arc.Radius * (a_arc.Clockwise ? -1 : 1);
                type = IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC;
            }
            else if (current is AlignmentSubEntityLine a_line)
            {
                if (current.Length < tol)
                    return null; // this just empty.

                start_dir = ConvertDirection(a_line.Direction);
                length = current.Length;
            }
            else if (current is AlignmentSubEntitySpiral a_spiral)
            {
                // https://forums.augi.com/showthread.php?14358-Need-Help-with-spiral-quot-clockwise-quot-issue

                SpiralDirectionType d = SpiralDirectionType.Right;
                // If reading Direction throws, the side is taken from an adjacent arc, checking
                // the previous one first. A clockwise arc gives Left and any other arc gives
                // Right. With no adjacent arc the side stays Right.
                try
                { d = a_spiral.Direction; }
                catch
                {
                    if (previous is AlignmentSubEntityArc p && p != null)
                        d = p.Clockwise ? SpiralDirectionType.Left : SpiralDirectionType.Right;
                    else if (next is AlignmentSubEntityArc n && n != null)
                        d = n.Clockwise ? SpiralDirectionType.Left : SpiralDirectionType.Right;
                }


                // Throws for spiral codes SegmentType does not map, so no segment is produced for
                // this sub-entity.
                type = a_spiral.SegmentType(out objectType);

                start_dir = ConvertDirection(a_spiral.StartDirection);

                // Infinite value assigned by iCAD driver. In our assumption, it should be a radius in a circular arc.
                if (!double.IsInfinity(a_spiral.RadiusIn))
                    radius_in = a_spiral.RadiusIn * (d == SpiralDirectionType.Right ? 1 : -1);
                // An infinite radius is left at 0. Finite radii are positive for a Right spiral
                // and negative otherwise; for example, RadiusOut 300 on a Left spiral becomes
                // -300.
                if (!double.IsInfinity(a_spiral.RadiusOut))
                    radius_out = a_spiral.RadiusOut * (d == SpiralDirectionType.Right ? 1 : -1);
                
                    
                // don't know about radius in/out, seems to be different
                // radius Out assumed CCW in clothoid of IFC (assumed)

                length = current.Length;
            }

            IfcAlignmentHorizontalSegment segmentIfc = 
                new(point, 
                    start_dir, radius_in, radius_out,
                    length,
                     type);
            // Station tags use the alignment's station equations. If formatting throws, the tag is
            // left unset and export continues.
            try
            {
                segmentIfc.StartTag = alignment.GetStationStringWithEquations(current.StartStation);
            }
            catch { }
            try
            {
                segmentIfc.EndTag = alignment.GetStationStringWithEquations(current.EndStation);
            }
            catch { }

            IfcAlignmentSegment segmentParentIfc = new IfcAlignmentSegment(alignmentHorizontalIfc, segmentIfc);
            segmentParentIfc.ObjectType = objectType;
            // The GlobalId is hashed from the parent GlobalId joined with the counter. Exporting
            // the same alignment again therefore yields the same ids, as long as the segments come
            // out in the same order.
            exportFactory.UpdateObjectIfcGlobalIdDeterministic(segmentParentIfc, ParserIfc.HashGlobalID(alignmentHorizontalIfc.GlobalId + counter), null);


            counter++;
            return segmentIfc;
        }

        /// <summary>
        /// Returns the parent curve from ComputeHorizontalGeometry, which may be null. Segments are
        /// attached to alignmentHorizontalIfc as a side effect.
        /// </summary>
        internal static IfcCompositeCurve AdoptAlignment(
        this IfcAlignmentHorizontal alignmentHorizontalIfc, IfcAlignment ifcAlignment,
        Alignment alignment, List<AlignmentSubEntity> subEntities,
        Vector2d translation, ExportFactory exportFactory)
        {
            DatabaseIfc database = alignmentHorizontalIfc.Database;
            int counter = 0;
            AlignmentSubEntity previous = null;
            IfcAlignmentHorizontalSegment prevSegment = null;
            for(int i = 0; i < subEntities.Count; i++)
            {
                var current = subEntities[i];
                var next = (i + 1) < subEntities.Count ? subEntities[i+1] : null;
                // next is the raw following sub-entity, even if that one later turns out to be an
                // empty line. previous only advances past entities that produced a segment.
                var segment = alignmentHorizontalIfc.AdoptEntity(alignment, current, previous, next, translation, ref counter, exportFactory);
                if (segment != null)
                {
                    previous = current;
                    prevSegment = segment;
                }
            }

            // With at least one segment present, a zero-length segment is added at the end point
            // of the last one. It carries that segment's end radius and a direction matching its
            // end.
            if (previous != null)
            {
                Point2d finish = previous.EndPoint;
                IfcCartesianPoint point = new(database, finish.X + translation.X, finish.Y + translation.Y);

                IfcAlignmentHorizontalSegmentTypeEnum type = IfcAlignmentHorizontalSegmentTypeEnum.LINE;

                // For a final line the start direction is reused, since it is also the line's end
                // direction.
                double direction = prevSegment.StartDirection;
                double radiusOut = prevSegment.EndRadiusOfCurvature;
                // For a final arc, the closing segment stays a CIRCULARARC with the arc's end
                // direction. For a final spiral, it becomes a LINE when the end radius is within
                // tolerance of zero and a CIRCULARARC otherwise.
                if (prevSegment.PredefinedType != IfcAlignmentHorizontalSegmentTypeEnum.LINE) // non line need an extension
                {
                    if (previous is AlignmentSubEntityArc pArc)
                    {
                        type = IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC;
                        direction = ConvertDirection(pArc.EndDirection);
                    }
                    else if (previous is AlignmentSubEntitySpiral pSpiral)
                    {
                        // use arc-like trick, maybe ??? shouldn't
                        type = Math.Abs(radiusOut) < database.Tolerance ? IfcAlignmentHorizontalSegmentTypeEnum.LINE : IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC;
                        direction = ConvertDirection(pSpiral.EndDirection);
                    }
                }
                IfcAlignmentHorizontalSegment segment = 
                    new(point, direction, radiusOut, radiusOut, 0, type);
                // Both tags repeat the last segment's EndTag, because the closing segment sits at
                // that station.
                segment.StartTag = segment.EndTag = prevSegment.EndTag;

                // new segment
                IfcAlignmentSegment segmentParentIfc = new IfcAlignmentSegment(alignmentHorizontalIfc, segment);
                // counter is not incremented here. Its value is the one after the last successful
                // AdoptEntity call, so this id differs from those of the earlier segments.
                exportFactory.UpdateObjectIfcGlobalIdDeterministic(segmentParentIfc, ParserIfc.HashGlobalID(alignmentHorizontalIfc.GlobalId + counter), null);
            }

            // ParentCurve - global representation
            var parentCurve = alignmentHorizontalIfc.ComputeHorizontalGeometry(ifcAlignment);
            // Trims are rewritten only when the configuration asks for polynomial geometry with
            // length measures.
            if (parentCurve != null 
                && exportFactory.Configuration.Export.ExportAlignmentPolynomialGeometryWithLengthMeasures)         
                foreach (var curveSegment in parentCurve.Segments.OfType<IfcCurveSegment>())
                    curveSegment.MakeCompliantTrims();   

            return parentCurve;
        }

        static double ConvertDirection(double direction)
        {
            // Turns an angle measured clockwise from the +Y axis into one measured
            // counterclockwise from +X. For example, 0 becomes π/2 and π/2 becomes 0.
            return (Math.PI / 2) - direction;
        }
    }
}
