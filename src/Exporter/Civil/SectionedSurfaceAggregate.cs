/*
 * Builds one IFC product for a corridor link, as a surface swept along a directrix through open
 * cross-section profiles. Before any mapping work, TrimExtremeSingularLinks removes runs of
 * zero-length profiles at both ends, and the call returns null if nothing remains. Mapping follows
 * the link's priority code and the code set's link style for that code; the code mapping only logs
 * or vetoes export, and a layer mapping from an existing body replaces the style mapping. Geometry
 * is an Axis-context surface when sweeping succeeds, with a tessellated fallback whose failure is
 * swallowed, then properties and classifications for each link code are attached.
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
    internal class SectionedSurfaceAggregate : SectionedAggregate {
        /// <summary>
        /// May be null; every use below is guarded, and without it code mapping, link style items,
        /// user properties and classifications are all skipped.
        /// </summary>
        CalculatedLink mLink;
        internal SectionedSurfaceAggregate(CalculatedLink link, string codeKey, Subassembly subassembly, CorridorShapeIdentification shapeId, List<System.Tuple<string, PointDictionary>> featureLinePoints) : base(codeKey, subassembly, shapeId, featureLinePoints) {
            mLink = link;
        }

        // For link points which cross one another there is a distance tolerance to acquisition of the points defining the link in the acquisition of 
        // the directrix. This creates 3d lines which do not join perfectly spatialy.  The sweeping of these skew line elements  causes sweeping issues
        // when two relatively long facets in skew orientations vey close to one another are interpolated between two separate profiles.  Removal solves 
        // this issue.
        void TrimExtremeSingularLinks(double tol) {
            //find first without length
            int start = 0;
            // end starts at the last index and moves down past trailing profiles that have no
            // length.
            int end = CrossSectionProfiles.Count - 1;
            // start counts leading profiles without length; it stops at the first profile with
            // length, or reaches Count when none has length.
            foreach (CrossSectionProfile pl in CrossSectionProfiles) {
                if (pl.HasLength(tol))
                    break;
                start++;
            }
            //all short lines
            if (start >= end) {
                // This also clears when only the last profile has length: with 3 profiles of which
                // the first two are degenerate, start and end are both 2. Placements are cleared
                // too, so both lists stay the same length.
                CrossSectionProfiles.Clear();
                Placements.Clear();
                return;
            }
            foreach (CrossSectionProfile pl in CrossSectionProfiles.AsEnumerable().Reverse()) {
                if (pl.HasLength(tol))
                    break;
                end--;
            }
            // One degenerate profile is kept at each end as a closing section, so trimming only
            // happens when more than one lies at either end. For example, with 10 profiles, start
            // 3 and end 7, skip is 2 and take is 7, keeping profiles 2 to 8. Placements are cut
            // identically so they stay paired with their profiles.
            if (start > 1 || end < CrossSectionProfiles.Count - 2) {
                //remove last n, but then replace with last one
                int skip = Math.Max(start - 1, 0);
                // Another case: with 10 profiles, start 1 and end 5, only the end trims; skip is 0
                // and take is min(6, 9) - 0 + 1 = 7, keeping profiles 0 to 6.
                int take = Math.Min(end + 1, CrossSectionProfiles.Count - 1) - skip + 1;
                CrossSectionProfiles = CrossSectionProfiles.Skip(skip).Take(take).ToList();
                Placements = Placements.Skip(skip).Take(take).ToList();
            }
        }


        internal IfcProduct? createProduct(IfcProduct host, DirectrixWrapper directrix, ExportFactory exportFactory, CoordinateSystem3d coordinateSystem3d, Corridor corridor, CorridorAggregate corridorAggregate, SubassemblyWrapper subassembly, ObjectLogExport log) {
            // Checked before trimming; after trimming only an emptied list is rejected.
            if (CrossSectionProfiles.Count < 2)
                return null;
            DatabaseIfc db = host.Database;
            double tol = db.Tolerance;
            // Trimming runs before the sweep, so the profiles and the Placements used by
            // ExportSweeps are already cut to match.
            TrimExtremeSingularLinks(tol);
            if (CrossSectionProfiles.Count == 0)
                return null;
            // A found body supplies its own layer mapping and properties; a null one leaves
            // properties to the style mapping and the corridor property set.
            Body? s = exportFactory.TryGetBody(ShapeId);
            CodeSetStyleItemWrapper? csiw = null;
            List<CodeSetStyleItemWrapper> linkCSItems = new List<CodeSetStyleItemWrapper>();
            Mapping? lMapping = null;
            if (mLink != null) {
                // PriorityLinkCode chooses one of the link's codes as log.Code, the key for the
                // link style lookup below, and returns its mapping through lMapping.
                log.Code = exportFactory.MappingExport.PriorityLinkCode(mLink.CorridorCodes, out lMapping);
                log.Codes = mLink.CorridorCodes.ToList();
                if (lMapping != null) {
                    if (lMapping.mExport == false) {
                        log.SetMapping(lMapping, ClassMapSource.Code);
                        return null;
                    } else if (String.IsNullOrEmpty(lMapping.mIfcExportAs) == false) {
                        log.SetMapping(lMapping, ClassMapSource.Code);
                    }
                }
            }
            // Unlike the solid exporter, lMapping is not merged into nMappings; it only logs or
            // stops the export above.
            NominatedMappings? nMappings = null;
            string codeSetName = corridor.CodeSetStyleName;
            ObjectProperties? properties = null;

            if (String.IsNullOrEmpty(codeSetName) == false) {
                if (corridorAggregate.mCodeSetStyles.TryGetValue(codeSetName, out CodeSetStyleWrapper? csw)) {
                    // Both the style item and the collected items come from mLinkStyles: the first
                    // by the priority code, the others by every code of the link.
                    if (String.IsNullOrEmpty(log.Code) == false && csw.mLinkStyles.TryGetValue(log.Code, out csiw)) {
                        csiw.InitializeIfc(exportFactory, db, corridorAggregate);
                        string layer = csiw.IdentifyLayer();
                        Autodesk.Civil.DatabaseServices.Styles.StyleBase? style = null;
                        if (csiw.mStyleWrapper != null)
                            style = csiw.mStyleWrapper.mStyle;
                        // The item is initialized before its layer and style are read for the link
                        // style mapping.
                        nMappings = exportFactory.MappingExport.GetLinkStyleMapping(layer, style, log);
                        if (nMappings != null && nMappings.ExcludedForExport())
                            return null;
                    }
                    if (mLink != null) {
                        foreach (string linkCode in mLink.CorridorCodes) {
                            if (csw.mLinkStyles.TryGetValue(linkCode, out CodeSetStyleItemWrapper? value))
                                linkCSItems.Add(value);
                        }
                    }
                }
            }
            if (s == null) {
                properties = new ObjectProperties(exportFactory, nMappings, log, coordinateSystem3d);
            } else {
                log.SetEntity(s);
                NominatedMappings? nm = exportFactory.MappingExport.LayerExportMapping(s, log);
                // A layer mapping from the body replaces the style mapping; without one, the style
                // mapping is still passed to property extraction.
                if (nm != null) {
                    nMappings = nm;
                    if (nMappings.ExcludedForExport())
                        return null;
                }
                properties = exportFactory.ExtractObjectProperties(s, nMappings, log, true);
                properties.SetCoordinateSystem(host.ObjectPlacement, coordinateSystem3d);
            }
	          // The swept surface goes in the Axis sub-context, unlike the solid exporter, which
	          // uses Body.
	          IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            List<IfcAxis2PlacementLinear> axis2Placements = new List<IfcAxis2PlacementLinear>();
            bool doSweeps = ExportSweeps(exportFactory, db, ref axis2Placements);
            List<IfcShapeRepresentation> rep = new List<IfcShapeRepresentation>();
            if (doSweeps) {
                List<IfcProfileDef> crossSectionProfiles = new List<IfcProfileDef>();
                foreach (CrossSectionProfile pl in CrossSectionProfiles) {
                    // false pairs with the open profile built from this curve, since a link is a
                    // line string, not a closed area.
                    IfcIndexedPolyCurve lineString = pl.convertPointList2D(db, false, exportFactory, tol);
                    IfcArbitraryOpenProfileDef pfd = new IfcArbitraryOpenProfileDef("", lineString);
                    crossSectionProfiles.Add(pfd);
                }
                // This constructor takes the placements before the profiles, the reverse of the
                // order used for the sectioned solid.
                IfcSectionedSurface swept = new IfcSectionedSurface(directrix.GetIfcDirectrix(), axis2Placements, crossSectionProfiles, true);
                IfcShapeRepresentation sr = new IfcShapeRepresentation(context, swept, ShapeRepresentationType.Surface3D);
                rep.Add(sr);
            }
            if (doSweeps == false || exportFactory.Configuration.Export.ExportCorridorShapesAsFallBackGeometry) {
                // Any exception while building the fallback is swallowed. The product then keeps
                // only the swept surface, or has no shape at all when sweeping was also
                // unavailable.
                try {
                    if (doSweeps)
                        context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.FootPrint);
                    // The fallback is transformed by the properties' geometry transformation, so
                    // properties must already be set in both branches above.
                    Matrix3d mat = properties.GeometryTransformation();
                    IfcTessellatedItem? shell = FallBackTessellation(db, mat);
                    if (shell != null) {
                        IfcShapeRepresentation sr = new IfcShapeRepresentation(context, shell, ShapeRepresentationType.Tessellation);
                        rep.Add(sr);
                    }
                }
                catch {
                    //ignore - do not create fall back geometry
                }
            }
            IfcProductDefinitionShape? shapeRep = null;
            if (rep.Count > 0)
                shapeRep = new IfcProductDefinitionShape(rep);
            IfcProduct product = exportFactory.ConstructProduct(log, host, properties, shapeRep);
	          // Only an empty ObjectType is replaced, so a value set while constructing the
	          // product is kept.
	          if (string.IsNullOrEmpty(product.ObjectType))
	          	product.ObjectType = "CorridorSurface";
	          product.Name = CodeKey;
            if (csiw != null)
                csiw.SetProduct(product);
            // The corridor property set is added only when no body supplied its own properties.
            if (s == null) {
                CorridorEntityPropertyDefinitions pset = CreateProperties(subassembly.mProperties, linkCSItems);
                pset.UpdateProperties(properties);
            }
            // For each link code, user properties are appended in this order: corridor-wide,
            // subassembly common, then subassembly specific; a classification reference for the
            // code, if any, is associated with the product.
            if (mLink != null) {
                foreach (string linkCode in mLink.CorridorCodes) {
                    if (corridorAggregate.mAllCorridorUserProperties.mLinkProperties.TryGetValue(linkCode, out PropertyDictionary? allCorrProps)) {
                        properties.mProperties.AddRange(allCorrProps);
                    }
                    if (subassembly.mCommonProperties.mLinkProperties.TryGetValue(linkCode, out LinkUserProperties? allSubassemblyProps)) {
                        properties.mProperties.AddRange(allSubassemblyProps.mProperties);
                    }
                    if (subassembly.mSpecificProperties.mLinkProperties.TryGetValue(linkCode, out LinkUserProperties? partSubassemblyProps)) {
                        properties.mProperties.AddRange(partSubassemblyProps.mProperties);
                    }
                    IfcClassificationReference? cr = exportFactory.CodesLinkClassification(db, linkCode);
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
