/*
 * Builds one IFC product for a corridor shape, as a solid swept along a directrix through closed
 * cross-section profiles. createProduct rejects a shape with fewer than two profiles, or whose
 * first profile has no area. It then resolves the export mapping from the shape's corridor codes
 * and, through the corridor's code set style, from the shape style's layer and style; a mapping
 * that excludes export ends the call with null. Properties come from a Solid3d when the factory
 * holds one for this shape id, otherwise from the mappings. Geometry is a swept solid, a
 * tessellated fallback, or both, and user properties and classifications for each code finish the
 * product.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;

namespace Civil3D_IFC.Exporter.Civil {
    internal class SectionedSolidAggregate : SectionedAggregate {
        /// <summary>
        /// May be null; every use below is guarded, and without it code mapping, link style items,
        /// user properties and classifications are all skipped.
        /// </summary>
        CalculatedShape mShape;
        internal SectionedSolidAggregate(CalculatedShape shape, string codeKey, Subassembly subAssembly, CorridorShapeIdentification shapeId, List<System.Tuple<string, PointDictionary>> featureLinePoints) : base(codeKey, subAssembly, shapeId, featureLinePoints) {
            mShape = shape;
        }

        internal IfcProduct? createProduct(IfcProduct host, DirectrixWrapper directrix, ExportFactory exportFactory, CoordinateSystem3d coordinateSystem3D,  Corridor corridor, CorridorAggregate corridorAggregate, SubassemblyWrapper subassembly, ObjectLogExport log) {

            // Sweeping needs at least two sections to interpolate between; returning null means no
            // product is made for this shape.
            if (CrossSectionProfiles.Count < 2)
                return null;
            DatabaseIfc db = host.Database;
            double tol = db.Tolerance;
            if (CrossSectionProfiles.First().HasArea(tol) == false)
                return null;
            CodeSetStyleItemWrapper? csiw = null;
            List<CodeSetStyleItemWrapper> linkCSItems = new List<CodeSetStyleItemWrapper>();
            // A null solid means properties are built from the nominated mappings, and the
            // corridor property set is added after the product exists.
            Solid3d s = exportFactory.TryGetSolid(ShapeId);
            Mapping? cMapping = null;
            if (mShape != null) {
                log.Codes = mShape.CorridorCodes.ToList();
                // PriorityShapeCode chooses one of the shape's codes as log.Code and returns its
                // mapping through cMapping; that code is also the key for the shape style lookup
                // below.
                log.Code = exportFactory.MappingExport.PriorityShapeCode(mShape.CorridorCodes, out cMapping);
                if (cMapping != null) {
                    // A mapping that turns off export is recorded in the log before the early
                    // return.
                    if (cMapping.mExport == false) {
                        log.SetMapping(cMapping, ClassMapSource.Code);
                        return null;
                    } else if (String.IsNullOrEmpty(cMapping.mIfcExportAs) == false) {
                        log.SetMapping(cMapping, ClassMapSource.Code);
                    }
                }
            }
            NominatedMappings? nMappings = null;
            string codeSetName = corridor.CodeSetStyleName;
            ObjectProperties? properties = null;
            if (String.IsNullOrEmpty(codeSetName) == false) {
                if (corridorAggregate.mCodeSetStyles.TryGetValue(codeSetName, out CodeSetStyleWrapper? csw)) {
                    // The shape style is found by the single priority code, while the items
                    // collected below come from mLinkStyles and are keyed by every corridor code
                    // of the shape.
                    if (String.IsNullOrEmpty(log.Code) == false && csw.mShapeStyles.TryGetValue(log.Code, out csiw)) {
                        // The item is initialized before its layer and style are read for the
                        // style mapping.
                        csiw.InitializeIfc(exportFactory, db, corridorAggregate);
                        string layer = csiw.IdentifyLayer();
                        Autodesk.Civil.DatabaseServices.Styles.StyleBase? style = null;
                        if (csiw.mStyleWrapper != null)
                            style = csiw.mStyleWrapper.mStyle;
                        nMappings = exportFactory.MappingExport.GetShapeStyleMapping(layer, style, log);
                        if (nMappings != null && nMappings.ExcludedForExport())
                            return null;
                    }
                    if (mShape != null) {
                        foreach (string shapeCode in mShape.CorridorCodes) {
                            if (csw.mLinkStyles.TryGetValue(shapeCode, out CodeSetStyleItemWrapper? value))
                                linkCSItems.Add(value);
                        }
                    }
                }
            }
            // The code mapping joins the style mapping as an additional mapping, or becomes the
            // only nominated mapping when no style matched.
            if (cMapping != null) {
                if (nMappings != null)
                    nMappings.mAdditionalMappings.Add(cMapping);
                else
                    nMappings = new NominatedMappings(cMapping);
            }
            // With a solid, the solid's own layer mapping decides exclusion and is the one passed
            // to property extraction, so nMappings is used only in the solid-less branch.
            if (s == null) {
                properties = new ObjectProperties(exportFactory, nMappings, log, coordinateSystem3D);
            } else {
                log.SetEntity(s);
                NominatedMappings? nm = exportFactory.MappingExport.LayerExportMapping(s, log);
                if (nm != null && nm.ExcludedForExport())
                    return null;
                properties = exportFactory.ExtractObjectProperties(s, nm, log, true);
                properties.SetCoordinateSystem(host.ObjectPlacement, coordinateSystem3D);
            }
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            List<IfcAxis2PlacementLinear> axis2Placements = new List<IfcAxis2PlacementLinear>();
            // ExportSweeps decides whether a swept solid can be written and fills axis2Placements
            // through the ref argument.
            bool doSweeps = ExportSweeps(exportFactory, db, ref axis2Placements);
            List<IfcShapeRepresentation> rep = new List<IfcShapeRepresentation>();
            if (doSweeps) {
                List<IfcProfileDef> crossSectionProfiles = new List<IfcProfileDef>();
                foreach (CrossSectionProfile pl in CrossSectionProfiles) {
                    // The flag passed here is true for these closed profiles; the surface exporter
                    // passes false for its open ones.
                    IfcIndexedPolyCurve lineString = pl.convertPointList2D(db, true, exportFactory, tol);
                    IfcProfileDef pfd = new IfcArbitraryClosedProfileDef("", lineString);
                    crossSectionProfiles.Add(pfd);
                }
                IfcSectionedSolidHorizontal swept = new IfcSectionedSolidHorizontal(directrix.GetIfcDirectrix(), crossSectionProfiles, axis2Placements);
                IfcShapeRepresentation sr = new IfcShapeRepresentation(context, swept, ShapeRepresentationType.SweptSolid);
                rep.Add(sr);
            }
            // The tessellation is built when sweeping is not possible, or as extra geometry when
            // the configuration asks for it; as extra geometry it goes in the FootPrint
            // sub-context instead of Body.
            if (doSweeps == false || exportFactory.Configuration.Export.ExportCorridorShapesAsFallBackGeometry) {
                if (doSweeps)
                    context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.FootPrint);
                // The fallback is transformed by the properties' geometry transformation, so
                // properties must already be set in both branches above.
                Matrix3d mat = properties.GeometryTransformation();
                IfcTessellatedItem? ifcshell = FallBackTessellation(db, mat);
                if (ifcshell != null) {
                    IfcShapeRepresentation sr = new IfcShapeRepresentation(context, ifcshell, ShapeRepresentationType.Tessellation);
                    rep.Add(sr);
                }
            }
            IfcProductDefinitionShape? prodRep = null;
            // With no representation the product is still constructed, with a null shape.
            if (rep.Count > 0)
                prodRep = new IfcProductDefinitionShape(rep);
            IfcProduct product = exportFactory.ConstructProduct(log, host, properties, prodRep);
	          // Only an empty ObjectType is replaced, so a value set while constructing the
	          // product is kept.
	          if (string.IsNullOrEmpty(product.ObjectType))
	          	product.ObjectType = "CorridorShape";
	          product.Name = CodeKey;
            if (csiw != null)
                csiw.SetProduct(product);
            // The corridor property set is added only when no solid supplied its own properties.
            if (s == null) {
                CorridorEntityPropertyDefinitions pset = CreateProperties(subassembly.mProperties, linkCSItems);
                pset.UpdateProperties(properties);
            }
            // For each corridor code, user properties are appended in this order: corridor-wide,
            // subassembly common, then subassembly specific; a classification reference for the
            // code, if any, is associated with the product.
            if (mShape != null) {
                foreach (string shapeCode  in mShape.CorridorCodes) {
                    if (corridorAggregate.mAllCorridorUserProperties.mShapeProperties.TryGetValue(shapeCode, out PropertyDictionary? allCorrProps))
                        properties.mProperties.AddRange(allCorrProps);
                    if (subassembly.mCommonProperties.mShapeProperties.TryGetValue(shapeCode, out ShapeUserProperties? allSubassemblyProps))
                        properties.mProperties.AddRange(allSubassemblyProps.mProperties);
                    if (subassembly.mSpecificProperties.mShapeProperties.TryGetValue(shapeCode, out ShapeUserProperties? partSubassemblyProps))
                        properties.mProperties.AddRange(partSubassemblyProps.mProperties);
                    IfcClassificationReference? cr = exportFactory.CodesShapeClassification(db, shapeCode);
                    if (cr != null) {
                        cr.Associate(product);
                    }
                }
            }
            // Runs after every property has been appended, so the update sees the complete list.
            exportFactory.UpdateIfcObject(product, s, properties);
            log.LogObject(product);
            return product;
        }
    }
}
