/*
 * Feeds an IfcSectionedSurface to the shared sectioned-shape base, supplying its directrix, its
 * profiles and their placements, and marks the result as not solid.
 */
using Autodesk.AutoCAD.Geometry;
using GeometryGym.Ifc;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Importer.Geometry
{
    internal class SectionedShapeSurface : SectionedShapeConverter<IfcSectionedSurface>
    {
        internal SectionedShapeSurface(IfcSectionedSurface sectionedSurface, ImportFactory factory, Matrix3d transform) : 
            base(sectionedSurface, sectionedSurface.Directrix, factory, transform)
        {
            // Tells the base converter that the result is not a solid.
            mIsSolid = false;
        }

        internal override List<IfcProfileDef> GetCrossSections() => mSectionedShape.CrossSections.ToList();

        internal override List<IfcAxis2PlacementLinear> GetCrossSectionPlacements()
        {
            var placements = mSectionedShape.CrossSectionPositions.ToList();
            // When the current list is empty, falls back to the obsolete positions, each wrapped
            // as a linear placement.
            if (placements.Count == 0)
            {
                placements = mSectionedShape.CrossSectionPositions_OBSOLETE.Select(x => new IfcAxis2PlacementLinear(x)).ToList();
            }

            return placements;
        }
    }
}
