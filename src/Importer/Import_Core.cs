/*
 * Reads an IFC project into the active Civil 3D drawing in two phases. The constructor walks the
 * project's aggregation, containment and nesting tree, sorting each product into lists for sites,
 * surfaces, alignments, corridors and other products. Each entry is wrapped with inherited inputs
 * (site, alignment type) and a log node. Import then runs fixed stages through one shared
 * ImportFactory: property set templates, type products, drawing custom properties, one context
 * transform, then sites, surfaces, alignments, corridors and the remaining products. It ends by
 * finishing and disposing the factory.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.ExtensionMethods;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Civil3D_IFC.Importer.Alignments;
using Civil3D_IFC.Importer.Civil;
using Autodesk.AutoCAD.DatabaseServices.Filters;

namespace Civil3D_IFC.Importer
{
    /// <summary>
    /// Holds the sorted products between construction and Import, so the lists filled by the
    /// constructor are what ImportProject consumes, stage by stage.
    /// </summary>
    internal class Import_Core
    {
        /// <summary>
        /// Set once by the constructor; ImportProject reads it for custom properties, the context
        /// transform and the scan of its whole database.
        /// </summary>
        internal IfcProject mProject;
        /// <summary>
        /// The last IfcFacility met during traversal; it stays null when the tree holds none, and
        /// then no facility custom properties are written.
        /// </summary>
        internal IfcFacility mFacility;
        internal ImportFactory mImportFactory;

        /// <summary>
        /// Filled only by StoreProduct, in traversal order, and each list is imported in its own
        /// stage in the order declared here.
        /// </summary>
        internal List<IfcProductWrapper> mSites = new List<IfcProductWrapper>();
        internal List<IfcProductWrapper> mSurfaces = new List<IfcProductWrapper>();
        internal List<IfcAlignmentWrapper> mAlignments = new List<IfcAlignmentWrapper>();
        internal List<IfcProductWrapper> mCorridors = new List<IfcProductWrapper>();
        internal List<IfcProductWrapper> mProducts = new List<IfcProductWrapper>();

        /// <summary>
        /// Throws on a null project. Everything reachable from the project is sorted here, so the
        /// lists are complete before Import is called.
        /// </summary>
        internal Import_Core(IfcProject project, ImportFactory importFactory, ImportLog importLog)
        {
            if (project == null)
                throw new Exception("IfcProject to import is null");
            mProject = project;
            Autodesk.Civil.ApplicationServices.CivilDocument civilDocument = CivilApplication.ActiveDocument;
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Root of the log tree; TraverseProduct hangs every visited product below it,
            // mirroring the IFC hierarchy.
            ObjectLogImport projectLog = new ObjectLogImport(project);
            importLog.IfcObjects.Add(projectLog); // Add the project's log

            mImportFactory = importFactory;
            // Starting points are the objects aggregated directly under the project; only products
            // among them are walked.
            List<IfcProduct> topProducts = project.IsDecomposedBy.SelectMany(x => x.RelatedObjects).OfType<IfcProduct>().ToList();
            ProductInputs projectInputs = new ProductInputs();
            // The set exists only when orphan import is enabled; while it is null StoreProduct
            // does no duplicate check.
            HashSet<IfcProduct> encounteredProducts = null;
            if (mImportFactory.Configuration.Import.ImportOrphanedProducts)
                    encounteredProducts = new HashSet<IfcProduct>();
            foreach (IfcProduct product in topProducts)
                TraverseProduct(product, projectInputs, encounteredProducts, projectLog);
            if (encounteredProducts != null)
            {
                // Every product in the database, including those already stored; the set filters
                // out the ones the walk reached.
                List<IfcProduct> unfoundProducts = project.Database.OfType<IfcProduct>().ToList();
                ObjectLogImport orphans = new ObjectLogImport();
                orphans.Name = "Orphaned Objects";
                importLog.IfcObjects.Add(orphans);
                foreach (IfcProduct product in unfoundProducts)
                {
                    // Feature elements and alignment parts and segments are never stored as
                    // orphans.
                    if (!(product is IfcFeatureElement) && !(product is IfcAlignmentVertical) && !(product is IfcAlignmentVertical) &&
                        !(product is IfcAlignmentCant) && !(product is IfcAlignmentSegment))
                    {
                        // A nested alignment whose parent alignment was stored is skipped, because
                        // traversal stops at an IfcAlignment and the parent carries its nested
                        // children.
                        if ((product is IfcAlignment align) && (align.Decomposes != null))
                        {
                            IfcAlignment alignParent = align.Decomposes.RelatingObject as IfcAlignment;
                            if (alignParent != null && encounteredProducts.Contains(alignParent))
                                continue;
                        }
                        // The product is added to the set here and StoreProduct gets null, since
                        // passing the set would make its own Add fail and drop the product.
                        if (encounteredProducts.Add(product) == true)
                            StoreProduct(product, projectInputs, null, orphans);
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first walk: logs the product, stores it, then recurses into contained, aggregated
        /// and nested children with inputs that may have been overridden for this branch.
        /// </summary>
        void TraverseProduct(IfcProduct product, ProductInputs inputs, HashSet<IfcProduct> encounteredProducts, ObjectLog hostLog)
        {
            if ((product is IfcAlignmentHorizontal) || (product is IfcAlignmentVertical || (product is IfcAlignmentCant)))
                return; // Ignoring IfcAlignmentParts here, those are assumed to be bundled in the GenerationFactory.Alignment
            // Log the object being processed
            ObjectLogImport log = new ObjectLogImport(product);
            // Attaching the log to the host's log keeps the log tree in the same shape as the IFC
            // tree.
            hostLog.Entities.Add(log);
            StoreProduct(product, inputs, encounteredProducts, log);
            if (product is IfcAlignment)
                return; // Do not call nested ones (IfcAlignmentPart)
            // Children share the parent's inputs unless a railway or site needs an override; a
            // copy is made then, so the change reaches only this branch.
            ProductInputs newInputs = inputs;
            if (product is IfcSpatialStructureElement iss)
            {
                if (iss is IfcFacility fac)
                {
                    // With several facilities the last one walked overwrites earlier ones.
                    mFacility = fac;
                    if (iss is IfcRailway)
                    {
                        newInputs = new ProductInputs(newInputs);
                        // Alignments below a railway are created as rail alignments.
                        newInputs.TypeAlignment = Autodesk.Civil.DatabaseServices.AlignmentType.Rail;
                    }
                }
                else if (iss is IfcSite site)
                {
                    newInputs = new ProductInputs(newInputs);
                    // Products under this site record it as their site in the inputs.
                    newInputs.Site = site;
                }                                
                // Spatial elements also hand down their contained elements, not just their
                // aggregated parts.
                foreach (IfcProduct obj in iss.ContainsElements.SelectMany(x => x.RelatedElements))
                    TraverseProduct(obj, newInputs, encounteredProducts, log);
            }
            foreach (IfcProduct obj in product.IsDecomposedBy.SelectMany(x => x.RelatedObjects).OfType<IfcProduct>())
                TraverseProduct(obj, newInputs, encounteredProducts, log);
            foreach (IfcProduct obj in product.IsNestedBy.SelectMany(x => x.RelatedObjects).OfType<IfcProduct>())
                TraverseProduct(obj, newInputs, encounteredProducts, log);
        }

        /// <summary>
        /// Sorts one product into a list; the first matching rule wins and returns, and anything
        /// unmatched ends in mProducts.
        /// </summary>
        void StoreProduct(IfcProduct product, ProductInputs inputs, HashSet<IfcProduct> encounteredProducts, ObjectLog log)
        {
            // Returns early for a product already recorded in a non-null set.
            if ((encounteredProducts != null) && (encounteredProducts.Add(product) == false))
                return;
            if (product is IfcSite site)
            {
                mSites.Add(new IfcProductWrapper(site, inputs, log));
                return;
            }
            if (product is IfcAlignment align)
            {
                mAlignments.Add(new IfcAlignmentWrapper(align, inputs, log));
                return;
            }
            // Alignment segments, parts and referents are dropped here and not placed in any list.
            if (product is IfcAlignmentSegment || product is IfcAlignmentHorizontal || product is IfcAlignmentVertical ||
                    product is IfcAlignmentCant || product is IfcReferent)
                return;
            // A geographic element counts as a surface when its predefined type is TERRAIN (any
            // case) or its single representation item is a TIN; otherwise it falls through and
            // ends in mProducts.
            if (product is IfcGeographicElement og)
            {
                string predefinedType = og.GetPredefinedType();
                bool isSurface = false;
                if(string.Compare(predefinedType, "TERRAIN", true) == 0)
                    isSurface = true;
                else
                {
                    IfcRepresentationItem item = og.SingleRepresentationItem(out _);
                    if (item is IfcTriangulatedIrregularNetwork itin)
                        isSurface = true;
                }
                if(isSurface)
                {
                    mSurfaces.Add(new IfcProductWrapper(og, inputs, log));
                    return;
                }
            }
            // A geotechnical element becomes a surface only if every item of its primary shape
            // model is a TIN or a face-based surface model made wholly of triangles; the latter
            // are converted in place to triangulated face sets.
            if (product is IfcGeotechnicalElement ogt)
            {
                ogt.GetPredefinedType();
                if (ogt.Representation != null)
                {
                    IfcShapeModel sm = ogt.DetectPrimaryShapeModel(out _);
                    if(sm != null)
                    {
                        bool process = true;
                        // Iterates a copy because the loop adds and removes items of sm.Items.
                        foreach(IfcRepresentationItem item in sm.Items.ToList())
                        {
                            if(item is IfcTriangulatedFaceSet)
                            {
                                // A triangulated face set that is not a TIN rejects the element as
                                // a surface.
                                if(!(item is IfcTriangulatedIrregularNetwork itin))
                                    process = false;
                            }
                            else if(item is IfcFaceBasedSurfaceModel fbsm)
                            {
                                List<IfcTriangulatedFaceSet> added = new List<IfcTriangulatedFaceSet>();
                                foreach(IfcConnectedFaceSet ici in fbsm.FbsmFaces)
                                {
                                    // Each connected face set becomes its own face set; pts gets a
                                    // point only when CreateOrFind reports it new, so shared
                                    // vertices appear once.
                                    PointDictionary dict = new PointDictionary();
                                    List<Point3d> pts = new List<Point3d>();
                                    List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();
                                    foreach (IfcFace face in ici.CfsFaces)
                                    {                                        
                                        // Only a face with one bound that is a three-point poly
                                        // loop is accepted; holes, quads or other loop types
                                        // reject the whole model.
                                        if (face.Bounds.Count == 1 && ((face.Bounds.First().Bound) is IfcPolyLoop pl) && (pl.Polygon.Count == 3))
                                        {
                                            List<int> offsets = new List<int>();
                                            foreach (IfcCartesianPoint ips in pl.Polygon)
                                            {
                                                Point3d pt = ips.Location();
                                                bool created = false;
                                                int pos = dict.CreateOrFind(pt, out created);
                                                if (created)
                                                    pts.Add(pt);
                                                // Face set indices are 1-based, so a point at
                                                // position 0 is written as index 1.
                                                offsets.Add(pos + 1);
                                            }
                                            faces.Add(new Tuple<int, int, int>(offsets[0], offsets[1], offsets[2]));
                                        }
                                        else
                                        {
                                            // Clearing faces makes the count check below fail,
                                            // which triggers the rollback branch.
                                            faces.Clear();
                                            break;
                                        }
                                    }
                                    if (faces.Count > 0)
                                    {
                                        // The new face set is created in the same IFC database as
                                        // the source faces.
                                        IfcTriangulatedFaceSet tri = new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(ici.Database, pts.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z))), faces);
                                        sm.Items.Add(tri);
                                        // Kept so the sets added so far can be removed again if a
                                        // later face set fails.
                                        added.Add(tri);
                                    }
                                    else
                                    {
                                        // The sets already converted from this model are taken out
                                        // again, as the model itself stays.
                                        foreach (IfcTriangulatedFaceSet tri in added)
                                            sm.Items.Remove(tri);
                                        // A failed face set rejects the whole element and stops
                                        // converting this model.
                                        process = false;
                                        break;
                                    }
                                }
                                // After every face set converted, the original face-based model is
                                // removed so only triangulated sets remain.
                                if(process)
                                    sm.Items.Remove(item);
                            }
                            else
                            {
                                // Any other item type rejects the element as a surface.
                                process = false;
                            }
                        }
                        if(process)
                        {
                            mSurfaces.Add(new IfcProductWrapper(ogt, inputs, log));
                            return;
                        }
                    }
                }
            }            
            // Only spatial structure elements whose ObjectType is Corridor (any case) go to the
            // corridor list; everything else, including rejected surfaces, becomes a generic
            // product.
            if (product is IfcSpatialStructureElement iss && string.Compare(product.ObjectType, "Corridor", true) == 0)
                mCorridors.Add(new IfcProductWrapper(iss, inputs, log));
            else
                mProducts.Add(new IfcProductWrapper(product, inputs, log));
        }
        /// <summary>
        /// Reports active auto-attached property sets as an error event but still imports. Per-item
        /// failures are logged inside the stages, and the factory is disposed at the end.
        /// </summary>
        internal bool Import()
        {
            if (Civil3DUtils.IsAutoPropertiesEnabled())
                Civil3DEvent.AddErrorEvent("Civil 3D Settings", "Automatically attached property sets are active, disable using command AECPSDAUTOATTACH");
            ImportProject();
            mImportFactory.FinishImport();
            mImportFactory.UpdateProgress("Import Completed");
            mImportFactory.DisposeFactory();
            return true;
        }
        /// <summary>
        /// Runs the stages in a fixed order; the context transform is computed once and shared by
        /// the geometry stages.
        /// </summary>
        void ImportProject()
        {
            IfcProject project = mProject;

            List<IfcTypeObject> projectTypes = new List<IfcTypeObject>();
            List<IfcPropertySet> projectPsets = new List<IfcPropertySet>();            
            // One pass over the database collects type objects and, when enabled, property sets.
            foreach(BaseClassIfc obj in project.Database)
            {
                if (obj is IfcTypeObject typeObj)
                    projectTypes.Add(typeObj);
                else if (obj is IfcPropertySet pset && mImportFactory.Configuration.Import.ImportIfcProperties)
                {
                    // Only process those that relate to an object (Level - 5 test), orphaned property sets are discared currently.
                    IfcProduct refObj = pset.DefinesOccurrence.SelectMany(x => x.RelatedObjects.OfType<IfcProduct>()).FirstOrDefault();
                    if (refObj != null)
                        projectPsets.Add(pset);
                }
            }

            // Called before every stage, including stages that are skipped, so the calls always
            // occur in the same sequence.
            mImportFactory.GenerateStagePrefix();
            if (projectPsets.Count > 0)
            {
                mImportFactory.UpdateProgress("Generating Property Sets");
                // Property templates are set up before any type or product is created.
                mImportFactory.EstablishPropertyTemplates(projectPsets);
            }
            mImportFactory.GenerateStagePrefix();
            if (projectTypes.Count > 0)
            {
                mImportFactory.UpdateProgress("Generating Block References");
                foreach (IfcTypeObject typeObj in projectTypes)
                {
                    // Only type products are imported; other collected type objects are ignored.
                    if (typeObj is IfcTypeProduct itp)
                    {
                        try
                        {
                            // Any exception from one type is logged, so a single bad type does not
                            // block the others.
                            ExtensionImport_IfcTypeProduct.DocumentImport(itp, mImportFactory);
                        }
                        catch (Exception ex)
                        {
                            // Logged against the type, and the loop continues with the next type.
                            Civil3DEvent.AddErrorEvent(itp, ex.Message);
                        }
                    }
                }
            }

            // Store some project level environment props
            if (string.IsNullOrEmpty(mImportFactory.DrawingProperties.GetCustomProperty("IfcProject_ShortName")))
                mImportFactory.DrawingProperties.SetCustomProperty("IfcProject_ShortName", project.Name);
            // The short name is written only when none exists, so an existing value survives; the
            // GlobalId is overwritten on every import.
            mImportFactory.DrawingProperties.SetCustomProperty("IfcProject_GlobalId", project.GlobalId);
            if (mFacility != null)
            { // Store some project "environment" props for placing new objects back into this project
                // The facility's IFC class, GlobalId and name are stored so new objects can be
                // placed back into this facility.
                mImportFactory.DrawingProperties.SetCustomProperty("IfcFacility_ExportAs", mFacility.StepClassName);
                mImportFactory.DrawingProperties.SetCustomProperty("IfcFacility_GlobalId", mFacility.GlobalId);
                if (!string.IsNullOrEmpty(mFacility.Name))
                    mImportFactory.DrawingProperties.SetCustomProperty("IfcFacility_Name", mFacility.Name);
            }

            // Computed after the property and type stages; sites, surfaces, alignments and other
            // products all use it, and corridors do not.
            Matrix3d m = ContextTransform(project, mImportFactory);

            mImportFactory.GenerateStagePrefix();
            if (mSites.Count > 0)
            {
                mImportFactory.UpdateProgress("Importing Sites");
                foreach (IfcProductWrapper site in mSites)
                    ImportSite(site, mImportFactory, m);
            }

            mImportFactory.GenerateStagePrefix();
            if (mSurfaces.Count > 0)
            {
                mImportFactory.UpdateProgress("Importing Surfaces");
                foreach (IfcProductWrapper surface in mSurfaces)
                    ImportSurface(surface, mImportFactory, m);
            }

            mImportFactory.GenerateStagePrefix();
            if (mAlignments.Count > 0)
            {
                mImportFactory.UpdateProgress("Importing Alignments");
                // Pair up any IfcAlignmentCurve based harizontal and vertical parts
                if(mAlignments.Select(x => x.mProduct).Where(x => x.Axis is IfcAlignmentCurve).FirstOrDefault() != null)
                {
                    // An alignment whose axis is an IfcAlignmentCurve gets its horizontal part
                    // upgraded and nested under the host, and its vertical part too when present.
                    foreach (IfcAlignment iaHost in mAlignments.Select(x => x.mProduct))
                    {
                        if (iaHost.Axis is IfcAlignmentCurve iac)
                        {
                            iaHost.AddNested(iac.Horizontal.upgrade(iaHost));
                            if (iac.Vertical != null)
                            {
                                // The vertical upgrade receives the horizontal start distance
                                // along.
                                IfcAlignmentVertical vrt = iac.Vertical.upgrade(iac.Horizontal.StartDistAlong);
                                // A vertical part that upgrades to null is not nested.
                                if (vrt != null)
                                    iaHost.AddNested(vrt);
                            }
                        }
                    }
                }

                foreach (IfcAlignmentWrapper ia  in mAlignments)
                {
                    try
                    {
                        // Each alignment is imported on its own, and a failure is logged against
                        // it without stopping the rest.
                        ia.mProduct.DocumentImportAlignment(m, ia, mImportFactory);
                    }
                    catch(Exception ex)
                    {
                        Civil3DEvent.AddErrorEvent(ia.mProduct, ex.Message);
                    }
                }
                
            }

            mImportFactory.GenerateStagePrefix();
            if (mCorridors.Count > 0)
            {
                mImportFactory.UpdateProgress("Importing Corridors");
                // Corridors get no transform, as they are created by name only.
                foreach (IfcProductWrapper corridor in mCorridors)
                    ImportCorridor(corridor.mProduct, mImportFactory);
            }

            mImportFactory.GenerateStagePrefix();
            if (mProducts.Count > 0)
            {
                mImportFactory.UpdateProgress("Importing Other Elements");
                foreach (IfcProductWrapper iop in mProducts)
                {
                    try
                    {
                        // Each remaining product is imported with the shared transform; failures
                        // are logged with a prefix and the loop continues.
                        iop.mProduct.DocumentImportRepresentation(m, iop, mImportFactory);
                    }
                    catch (Exception ex)
                    {
                        Civil3DEvent.AddErrorEvent(iop.mProduct, "Failed to import : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// An unnamed site is skipped entirely. A named site reuses a Civil 3D site of the same
        /// name, compared case-insensitively, or creates one, then imports its geometry.
        /// </summary>
        void ImportSite(IfcProductWrapper siteWrapper, ImportFactory importFactory, Matrix3d contextTransform)
        {
            CivilDocument civilDocument = importFactory.CivilDocument;
            IfcProduct product = siteWrapper.mProduct;
            string sName = product.Name;
            if (!string.IsNullOrEmpty(sName))
            {
                ObjectId siteId = ObjectId.Null;
                ObjectIdCollection sites = civilDocument.GetSiteIds();
                foreach (ObjectId id in sites)
                {
                    // The first site whose name matches ignoring case is reused.
                    if (string.Compare((id.GetObject(OpenMode.ForRead) as Site).Name, sName, true) == 0)
                    {
                        siteId = id;
                        break;
                    }
                }
                if (siteId.IsNull)
                    siteId = Site.Create(civilDocument, sName);
                // The IfcSite is recorded against the Civil site in the factory's entity
                // repository.
                importFactory.mImportEntityRepository.StoreSite((IfcSite)product, siteId.GetObject(OpenMode.ForRead) as Site);
                IfcPresentationLayerAssignment surfaceStyle;
                // surfaceStyle receives the layer assignment found with the single item and is
                // passed on to the TIN import.
                IfcRepresentationItem item = product.SingleRepresentationItem(out surfaceStyle);
                if(item != null)
                {
                    if(item is IfcTriangulatedFaceSet faceset)
                    {
                        // Placement is applied to points before the context transform, as
                        // PostMultiplyBy puts it on the right.
                        Matrix3d m = contextTransform.PostMultiplyBy(product.ProductPlacement(importFactory));
                        // A site whose item is a triangulated face set becomes a TIN surface named
                        // after the site.
                        Civil.Import_Surface.ImportTinSurface(faceset, sName, siteWrapper, m, importFactory, surfaceStyle);
                    } 
                    else
                        product.DocumentImportRepresentation(contextTransform, siteWrapper, importFactory);
                }
            }
        }        

        /// <summary>
        /// Only a single item that is a triangulated face set (TINs and converted geotechnical sets
        /// included) is imported; any other item produces nothing.
        /// </summary>
        void ImportSurface(IfcProductWrapper surfaceWrapper, ImportFactory importFactory, Matrix3d contextTransform)
        {
            IfcProduct product = surfaceWrapper.mProduct;
            string sName = product.Name;
            IfcPresentationLayerAssignment surfaceStyle = null;
            IfcRepresentationItem item = product.SingleRepresentationItem(out surfaceStyle);
            if (item is IfcTriangulatedFaceSet faceset)
            {
                Matrix3d m = product.ProductPlacement(importFactory);
                // Same composition as for sites: placement first, then the context transform.
                Matrix3d m2 = contextTransform.PostMultiplyBy(m);
                Civil.Import_Surface.ImportTinSurface(faceset, sName, surfaceWrapper, m2, importFactory, surfaceStyle);
            }
        }
        void ImportCorridor(IfcProduct corridor, ImportFactory importFactory)
        {
            string sName = corridor.Name;
            if (!string.IsNullOrEmpty(sName))
            {
                try
                {
                    CivilDocument civilDocument = importFactory.CivilDocument;
                    Autodesk.AutoCAD.DatabaseServices.Transaction t = importFactory.Transaction;
                    // An empty corridor is created only by name, with no geometry. An unnamed
                    // corridor is skipped, and any failure is logged.
                    ObjectId id = civilDocument.CorridorCollection.Add(sName);
                    // Opened for write inside the factory's transaction before it is handed on.
                    Corridor newCorridor = t.GetObject(id, OpenMode.ForWrite) as Corridor;
                    // Passes the new corridor together with its source product to the factory's
                    // finishing step.
                    importFactory.FinishObjectImport(newCorridor, corridor, true);
                }
                catch (Exception ex)
                {
                    Civil3DEvent.AddErrorEvent(corridor, ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the matrix from IFC model coordinates to drawing coordinates: unit scaling first,
        /// then the map conversion or world placement. It may also create a project base point.
        /// </summary>
        Matrix3d ContextTransform(IfcProject project, ImportFactory importFactory)
        {
            double modelTol = project.Database.Tolerance;
            GeoLocationData glData = null;
            // The drawing's geographic coordinate system is read only to compare its EPSG code
            // with the IFC one.
            GeoCoordinateSystem civilGeoCoordinateSystem = Civil3DUtils.getGeoCoordinateSystem(importFactory.Document.Database, importFactory.Transaction, OpenMode.ForRead, out glData);
            
            Matrix3d civilScaling = CalculateScaling(project, importFactory.CivilDocument);  
            
            Matrix3d originTransform = Matrix3d.Identity;
            Point3d originDisplaced = Point3d.Origin;
            //-- Scale and translate to survey coordinates as defined in Worldmap in the given geometric representation context
            IfcGeometricRepresentationContext geoContext = project.RepresentationContexts.OfType<IfcGeometricRepresentationContext>().FirstOrDefault();
            if(geoContext != null)
            {
                IfcAxis2Placement worldCoords = geoContext.WorldCoordinateSystem;
                IfcCoordinateOperation mapOp = geoContext.HasCoordinateOperation;
                if (mapOp != null)
                {
                    // Stays 1.0 when the projected CRS has no map unit or the operation has no
                    // projected CRS.
                    double modelUnitFactor = 1.0;
                    if (mapOp.TargetCRS is IfcProjectedCRS po)
                    {
                        string crsName = po.Name.Trim();
                        if (crsName.StartsWith("EPSG:"))
                        {
                            int epsg = 0;
                            // A name such as EPSG:1234 parses to 1234; a mismatch is logged as an
                            // error and the import continues.
                            if (int.TryParse(crsName.Substring(5), out epsg))
                            {
                                if ((civilGeoCoordinateSystem != null) && (civilGeoCoordinateSystem.EPSGcode != epsg))
                                {
                                    Civil3DEvent.AddErrorEvent(project, "Mismatch in EPSG Codes for Projected CRS, please review location.  DWG " + civilGeoCoordinateSystem.EPSGcode.ToString() + " IFC " + crsName);
                                }
                            }
                        }

                        IfcNamedUnit unit = po.MapUnit;
                        if (unit != null)
                            modelUnitFactor = unit.SIFactor();
                    }

                    // NaN-valued attributes are treated as unset and leave their offset at 0.
                    double deltaT = 0;
                    double deltaN = 0;
                    double deltaE = 0;
                    Vector3d localX = Vector3d.XAxis;
                    if (mapOp is IfcMapConversion mc)
                    {
                        if (!double.IsNaN(mc.Eastings))
                            deltaE = mc.Eastings * modelUnitFactor;
                        if (!double.IsNaN(mc.Northings))
                            deltaN = mc.Northings * modelUnitFactor;
                        if (!double.IsNaN(mc.OrthogonalHeight))
                            deltaT = mc.OrthogonalHeight * modelUnitFactor;
                        if (!double.IsNaN(mc.XAxisAbscissa) && !double.IsNaN(mc.XAxisOrdinate))
                        {
                            double deltakxy = 1E-8;
                            // The direction is used only when either component exceeds 1E-8, so a
                            // zero vector is never normalised. Example: abscissa 3, ordinate 4
                            // gives localX (0.6, 0.8, 0).
                            if ((Math.Abs(mc.XAxisAbscissa) > deltakxy) || (Math.Abs(mc.XAxisOrdinate) > deltakxy))
                            {
                                localX = new Vector3d(mc.XAxisAbscissa, mc.XAxisOrdinate, 0);
                                localX /= localX.Length;
                            }
                        }
                    }
                    else if (mapOp is IfcRigidOperation ro)
                    {
                        // This needs care, no guarantee that this is in map units
                        if (ro.FirstCoordinate is IfcLengthMeasure ilm1)
                            deltaE = ilm1.Measure * modelUnitFactor;
                        if (ro.SecondCoordinate is IfcLengthMeasure ilm2)
                            deltaN = ilm2.Measure * modelUnitFactor;
                        // The height is taken as is and scaled by the map unit factor.
                        deltaT = ro.Height * modelUnitFactor;
                    }
                    originDisplaced = new Point3d(deltaE, deltaN, deltaT);

                    // Z cross X gives the plan-perpendicular axis: for localX (0.6, 0.8, 0) this
                    // is (-0.8, 0.6, 0), a right-handed frame.
                    Vector3d localY = Vector3d.ZAxis.CrossProduct(localX);

                    // Maps the world frame onto a frame at the false origin, rotated so its X axis
                    // follows the map conversion direction.
                    originTransform = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        originDisplaced, localX, localY, Vector3d.ZAxis);

                    if (worldCoords != null)
                    {
                        Matrix3d m = worldCoords.Matrix();
                        // Matrix3d is a value type and PostMultiplyBy returns a new matrix, so the
                        // result is assigned back to originTransform.
                        originTransform = originTransform.PostMultiplyBy(m);
                    }
                }
                else
                {
                    // Without a coordinate operation, a world coordinate system that is not the
                    // plain XY plane supplies the origin, scaled into drawing units.
                    IfcAxis2Placement placement = geoContext.WorldCoordinateSystem;
                    if (placement != null && !placement.IsXYPlane(modelTol))
                    {
                        originTransform = placement.Matrix();
                        originDisplaced = originTransform.CoordinateSystem3d.Origin;
                        originDisplaced = originDisplaced.TransformBy(civilScaling);
                    }
                    else
                    {
                        // Otherwise the placement origin of the project's root spatial element,
                        // times the uniform scale, gives the displaced origin.
                        IfcSpatialElement rootElement = project.RootElement();
                        if (rootElement != null && rootElement.ObjectPlacement != null)
                        {
                            double scale = civilScaling.GetScale();
                            originDisplaced = rootElement.ProductPlacement(importFactory).CoordinateSystem3d.Origin * scale;
                        }
                    }
                }

                if (worldCoords != null)
                    originTransform.PostMultiplyBy(worldCoords.Matrix());

                // A project base point is created only when the displaced origin lies farther than
                // the model tolerance from the drawing origin.
                if (originDisplaced.DistanceTo(Point3d.Origin) > modelTol)
                    BaseFactory.CreateProjectBasePoint(importFactory.CivilDocument, importFactory.Transaction, originDisplaced, project);
            }
            // Right-multiplying puts the unit scaling first, so points are scaled to drawing units
            // before being moved.
            return originTransform.PostMultiplyBy(civilScaling);
        }
        /// <summary>
        /// Returns a uniform scaling from the IFC length unit to the drawing's units. It warns on
        /// inconsistent units and on measure-valued properties or quantities, which this scaling
        /// does not convert.
        /// </summary>
        Matrix3d CalculateScaling(IfcProject project, Autodesk.Civil.ApplicationServices.CivilDocument doc)
        {
            Autodesk.Civil.Settings.DrawingUnitType unitType = doc.Settings.DrawingSettings.UnitZoneSettings.DrawingUnits;
            IfcNamedUnit unitLength = null;
            IfcUnitAssignment iua = project.UnitsInContext;
            // The length unit comes from the project's unit assignment; if there is none, metres
            // are assumed and an error event is logged.
            if (iua != null)
                unitLength = iua[IfcUnitEnum.LENGTHUNIT];
            if (unitLength == null)
            {
                unitLength = new IfcSIUnit(null, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.NONE, IfcSIUnitName.METRE);
                Civil3DEvent.AddErrorEvent(project, "No nominated units in IFC context, assumed to be meters.");
            }

            bool foundData = false;
            // Stops at the first measure-valued property or physical quantity, so at most one
            // warning is raised.
            foreach(BaseClassIfc obj in project.Database)
            {
                if(obj is IfcPropertySingleValue pval)
                {
                    if (pval.NominalValue is IfcMeasureValue)
                    {
                        foundData = true;
                        break;
                    }
                    else if (pval.NominalValue is IfcDerivedMeasureValue)
                    {
                        foundData = true;
                        break;
                    }
                }
                else if(obj is IfcPhysicalSimpleQuantity)
                {
                    foundData = true;
                    break;
                }
            }
            if(foundData)
                Civil3DEvent.AddWarningEvent(project, "Project contains element properties or quantites, please review magnitude and units");
            
            string name = "";
            IfcSIUnit length = unitLength as IfcSIUnit;
            IfcConversionBasedUnit clength = unitLength as IfcConversionBasedUnit;
            if (length != null)
                name = (length.Prefix == IfcSIPrefix.NONE ? "" : length.Prefix.ToString()) + length.Name.ToString();
            else if (clength != null)
                name = clength.Name;

            if (unitType == Autodesk.Civil.Settings.DrawingUnitType.Feet)
            {
                // For feet drawings, only a unit named Feet or Foot (any case) avoids the warning;
                // scaling is applied either way.
                if (!(string.Compare(name, "Feet", true) == 0 || string.Compare(name, "Foot", true) == 0))
                    Civil3DEvent.AddWarningEvent(project, name + " Units in IFC file not consistent with dwg feet.  Please review scaled geometry and properties.");
                // The unit's SI factor is divided by IfcUnitAssignment.FeetToMetre to get drawing
                // feet.
                return Matrix3d.Scaling(unitLength.SIFactor() / IfcUnitAssignment.FeetToMetre, Point3d.Origin);
            }
            else
            {
                // Warns for any conversion-based or prefixed unit, but scaling still follows the
                // SI factor.
                if(length == null || length.Prefix != IfcSIPrefix.NONE)
                    Civil3DEvent.AddWarningEvent(project, name + " Units in IFC file not consistent with dwg meters.  Please review geometry and properties.");
                // Scales by the SI factor alone: millimetres give 0.001, so 5000 model units
                // become 5 metres.
                return Matrix3d.Scaling(unitLength.SIFactor(), Point3d.Origin);
            }

        }
    }
}
