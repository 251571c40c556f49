// Replacement of the IFC library: sectioned solids and surfaces along a directrix.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes("Directrix", "CrossSections")]
	public abstract class IfcSectionedSolid : IfcSolidModel
	{
		protected IfcSectionedSolid() { }
		protected IfcSectionedSolid(IfcCurve directrix, IEnumerable<IfcProfileDef> crossSections) : base(directrix.Database)
		{
			Directrix = directrix;
			CrossSections.AddRange(crossSections);
		}
		public IfcCurve Directrix { get; set; }
		public LIST<IfcProfileDef> CrossSections { get; } = new LIST<IfcProfileDef>();
	}

	[StepAttributes("CrossSectionPositions")]
	public class IfcSectionedSolidHorizontal : IfcSectionedSolid
	{
		protected IfcSectionedSolidHorizontal() { }
		public IfcSectionedSolidHorizontal(IfcCurve directrix, IEnumerable<IfcProfileDef> crossSections, IEnumerable<IfcAxis2PlacementLinear> crossSectionPositions)
			: base(directrix, crossSections)
		{
			CrossSectionPositions.AddRange(crossSectionPositions);
		}
		public LIST<IfcAxis2PlacementLinear> CrossSectionPositions { get; } = new LIST<IfcAxis2PlacementLinear>();
	}

	[StepAttributes("Directrix", "CrossSectionPositions", "CrossSections")]
	public class IfcSectionedSurface : IfcSurface
	{
		protected IfcSectionedSurface() { }
		public IfcSectionedSurface(IfcCurve directrix, IEnumerable<IfcAxis2PlacementLinear> crossSectionPositions, IEnumerable<IfcProfileDef> crossSections, bool fixedAxisVertical)
			: base(directrix.Database)
		{
			Directrix = directrix;
			CrossSectionPositions.AddRange(crossSectionPositions);
			CrossSections.AddRange(crossSections);
			FixedAxisVertical = fixedAxisVertical;
		}
		public IfcCurve Directrix { get; set; }
		public LIST<IfcAxis2PlacementLinear> CrossSectionPositions { get; } = new LIST<IfcAxis2PlacementLinear>();
		public LIST<IfcProfileDef> CrossSections { get; } = new LIST<IfcProfileDef>();
		// Not an IFC4x3 ADD2 attribute (kept from the release candidates).
		public bool FixedAxisVertical { get; set; }
		// Cross section positions of older release-candidate files (points by distance); empty otherwise.
		public LIST<IfcPointByDistanceExpression> CrossSectionPositions_OBSOLETE { get; } = new LIST<IfcPointByDistanceExpression>();
	}
}
