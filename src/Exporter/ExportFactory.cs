/*
 * Converts the objects of a Civil 3D drawing into an IFC model through GeometryGym. It first
 * creates the IfcProject, aggregates the root facility under it, chooses or creates a project base
 * point and georeferences that point. It then turns points, curves, block references, meshes,
 * solids and bodies into IfcProducts with curve or tessellated geometry. Products are built
 * through ConstructProduct, which tries linear placements along alignments and profiles, exporting
 * missing alignments on demand. Otherwise it builds local placements against a parent whose world
 * coordinate system is recorded by placement StepId. UpdateIfcObject then attaches properties,
 * GlobalIds, materials, layers and styles, while dictionaries cache layers, styles, materials,
 * type products and folder hosts so that each is created once; CreateProjectAndContexts must run
 * before any product is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Civil3D_IFC.Civil3D;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.DatabaseServices;

using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Newtonsoft.Json;
using Civil3D_IFC.Common;
using System.Collections.Specialized;
using GeometryGym.Ifc;
using GeometryGym.STEP;
using Microsoft.VisualBasic.FileIO;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;


namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Factory to export a generic model.  Uses factories for alignments and corridors.
    /// </summary>
    /// <example>
    /// Terminology
    /// Most settings are stored in the Civil3D drawing, which is stored as a file with a .dwg extension, or in a database.  (The informal terms "drawing" or "file" are both used interchangeablu herein.)
    /// Any model that is exported is exported to an Industry Foundation Class (IFC) file, which is stored with a .ifc extension
    /// 
    /// Stages of export
    /// 1
    /// Instantiate an ExportFactory
    ///		At this point the Civil3D drawing is recorded as the CivilDatabase and CivilDocument.  The output IFC file is recorded as mDatabaseIfc.
    ///		Later methods will access both the drawing and the IFC file in deciding what to export and how.
    /// 2 
    /// Construct the IFC Project and Spatial Structure.  
    ///		The Project, initial model Facility, with auxiliary templates for Property Sets and Classifications, and Base Point location are constructed based on settings in the drawing and app.config.  
    ///		The base point location must respect the maximum distance from base point setting.
    ///	3
    /// Exporting alignments
    ///		With the pieces in place IFC alignments can be exported, so that subsequent pieces can be located against IfcLinearPlacement.
    ///	4
    /// Exporting corridor links and solids
    ///		Next the corridor links and solids are exported, so that subsequent pieces can ignore exported links and solids, and subsequent non corridor objects can be located at corridor link and solid locations
    /// 5
    /// Exporting other Civil 3D objects
    ///		Then the Civil 3D objects are partitioned, then converted into IFC.  Partitioning means that each store and migrate the objects to the appropriate collection, and record the reason for that partitioning.
    ///	6
    /// Exporting AIM (non Civil 3D) objects
    ///		Last of all the AIM (non Civil 3D) objects are partitioned then exported to IFC.
    ///		At the end of this stage the export is complete, but there remains various rationalisation and cleanup tasks.
    ///	7
    /// Finish the export 
    ///		This adds various materials and properties.
    /// </example>
    public partial class ExportFactory : BaseFactory
    {
        /// <summary>
        /// The IFC model being written. ForceExportPostioningAlignment reads its Project to host
        /// alignments exported on demand, so it must be set before any product with linear
        /// positioning references is constructed.
        /// </summary>
        internal DatabaseIfc mDatabaseIfc { get; set; }
        /// <summary>
        /// Export-wide log; ConstructProduct records non-compliance here when a product hosted by
        /// the project cannot be moved into the project's spatial structure.
        /// </summary>
        internal Common.Log.ExportLog mExportLog;
        
        /// <summary>
        /// Property set templates for entities other than the project, one wrapper per distinct
        /// template name, filled by InitializePropertyDefinitions. While this list is empty,
        /// CreatePropertySets lets the PropertyDictionary build its own sets instead of going
        /// through templates.
        /// </summary>
        private List<PropertySetTemplateWrapper> PropertySetTemplates = new List<PropertySetTemplateWrapper>(20);
        /// <summary>
        /// Templates whose ApplicableEntity is IfcProject, compared case-insensitively; only
        /// CreateProjectPropertySets uses them, with the same empty-list fallback.
        /// </summary>
        private List<PropertySetTemplateWrapper> PropertySetTemplatesProject = new List<PropertySetTemplateWrapper>(10);

        /// <summary>
        /// Finds the reflected .NET properties of an entity and converts each to a PropertyCivil3D
        /// value for CreateElementProperties.
        /// </summary>
        internal PropertyTemplateFactory mPropertyTemplateFactory;
        /// <summary>
        /// Exported alignments keyed by the GlobalId of their IfcAlignment, filled by MapAlignment
        /// and searched by TryGetAlignment when a product is linearly positioned.
        /// </summary>
        private Dictionary<string, AlignmentWrapper> mDictionaryAlignmentsByGlobalId;
        /// <summary>
        /// Profile wrappers keyed by drawing ObjectId; profileFromId fills it lazily so that each
        /// profile is wrapped once.
        /// </summary>
        private Dictionary<ObjectId, ProfileWrapper> mDictionaryProfiles;
        /// <summary>
        /// The same profile wrappers keyed by the GlobalId of their vertical alignment, so that a
        /// positioning reference given as a GlobalId resolves to the profile and, through it, to
        /// its alignment.
        /// </summary>
        private Dictionary<string, ProfileWrapper> mDictionaryProfilesByGlobalId;

        /// <summary>
        /// IFC products created for Civil surfaces, keyed by surface ObjectId through MapSurface,
        /// so that other exporters can find them with surfaceFromId.
        /// </summary>
        private Dictionary<ObjectId, IfcProduct> mDictionarySurfaces;
        /// <summary>
        /// Type products per part family ObjectId, so that every part of one family relates to the
        /// same IfcTypeProduct.
        /// </summary>
        private Dictionary<ObjectId, IfcTypeProduct> mDictionaryProductTypes;
        /// <summary>
        /// Folder products keyed by folder ObjectId; HostByFolderId returns a hit directly, without
        /// reading the folder again.
        /// </summary>
        private Dictionary<ObjectId, IfcProduct> mDictionaryFolderProducts;
        /// <summary>
        /// Folder products keyed by folder name. The name is checked before a product is created,
        /// so two folders with the same name share one IFC product.
        /// </summary>
        private Dictionary<string, IfcProduct> mDictionaryFolderNames;
        /// <summary>
        /// IfcPropertyEnumeration per list definition ObjectId; only non-empty lists are stored.
        /// </summary>
        private Dictionary<ObjectId, IfcPropertyEnumeration> mPropertyEnumerations;
        
        /// <summary>
        /// Every layer record of the drawing by name, read once in the constructor.
        /// PresentationLayer uses membership here to choose between a styled layer and a plain
        /// layer assignment.
        /// </summary>
        private Dictionary<string, LayerTableRecord> Layers;
        /// <summary>
        /// One presentation layer assignment per layer name, created on first use so that all items
        /// on a layer share it.
        /// </summary>
        private Dictionary<string, IfcPresentationLayerAssignment> DictionaryPresentationLayers;
        /// <summary>
        /// Colour-derived surface styles keyed by a name built from the RGB components and, when
        /// not solid, the transparency ratio, so that entities with the same explicit colour share
        /// one style.
        /// </summary>
        private Dictionary<string, IfcSurfaceStyle> mDictionarySurfaceStyles;
        /// <summary>
        /// Materials by name, shared by AssociateMaterial and CreateOrFindMaterial, so that a
        /// material name maps to a single IfcMaterial.
        /// </summary>
        private Dictionary<string, IfcMaterial> mDictionaryMaterials;

        /// <summary>
        /// Converted Civil object styles keyed by style ObjectId; an entry is stored only when
        /// conversion produced a surface style.
        /// </summary>
        private Dictionary<ObjectId, StyleWrapper> DictionaryStyles;
        /// <summary>
        /// Objects chosen for export. ForceExportPostioningAlignment builds its own whole-document
        /// collection when this one does not cover the entire document.
        /// </summary>
        internal CivilObjectCollections mCivilObjectCollection;
        /// <summary>
        /// World coordinate system realised by each placement, keyed by the placement's StepId.
        /// CreatePlacement looks the parent up here to express a child relative to it. A parent
        /// with no entry is replaced by the root placement, so every placement that may act as a
        /// parent has to be recorded.
        /// </summary>
        private Dictionary<int, CoordinateSystem3d> mDictionaryProductCoordinateSystems;
        /// <summary>
        /// Identity placement per parent placement StepId. It is reused for every object whose
        /// coordinate system coincides with its parent's, so such objects share one
        /// IfcLocalPlacement.
        /// </summary>
        private Dictionary<int, IfcLocalPlacement> mDictionaryCommonPlacement;
        /// <summary>
        /// Property data formats by format ObjectId, including null results, so each format is read
        /// from the transaction once.
        /// </summary>
        private Dictionary<ObjectId, PropertyDataFormat> mDictionaryPropertyDataFormats;

        /// <summary>
        /// Old id pointers of solids claimed through TryGetSolid. ExportSolids skips these, so a
        /// solid already taken for a corridor shape is not exported again.
        /// </summary>
        private HashSet<long> mCorridorSolidIds;
        /// <summary>
        /// Old id pointers of bodies claimed through TryGetBody, skipped by ExportBodies in the
        /// same way.
        /// </summary>
        private HashSet<long> mCorridorBodyIds;

        /// <summary>
        /// Entity type names already reported as unsupported, so getSingleGeometry raises one error
        /// event per type rather than one per entity.
        /// </summary>
        internal HashSet<string> mGeometryTypesNotSupported;

        /// <summary>
        /// Lazily built index from the GlobalId of each not-yet-exported alignment, and of each of
        /// its active profiles, to the alignment wrapper; it is null until the first forced export.
        /// </summary>
        private Dictionary<string, AlignmentWrapper> mNotExportedAlignments;
        /// <summary>
        /// Starts at zero, so the first GenerateStagePrefix call yields "Stage 0 of 22" and the
        /// next one "Stage 1 of 22".
        /// </summary>
        private int mStageCounter;
        /// <summary>
        /// Fixed denominator of the stage prefix; it does not change with the number of
        /// GenerateStagePrefix calls.
        /// </summary>
        private const int mStageCount = 22;

        /// <summary>
        /// Resolved from Document on every access rather than stored.
        /// </summary>
        internal Database CivilDatabase { get { return Document.Database; } }
        internal UnitFactory mUnitFactory { get; private set; }
        /// <summary>
        /// Set by CreateProjectAndContexts. CreatePlacement uses it as the origin of the default
        /// host coordinate system with world axes, so placements computed before it is set would be
        /// relative to the world origin.
        /// </summary>
        internal Point3d ProjectBasePoint { get; private set; }
        /// <summary>
        /// Set by CreateProjectAndContexts to the facility. ConstructProduct and CreatePlacement
        /// read its ObjectPlacement, so that method must run before any product is built.
        /// </summary>
        internal IfcSpatialStructureElement RootElement { get; private set; }

        /// <summary>
        /// Export rules identified from the drawing and IFC paths, consulted for layer, block and
        /// folder mappings, including whether an object is excluded from export.
        /// </summary>
        internal InfraIfcExportMapping MappingExport;
        /// <summary>
        /// Holds a block reference together with the properties and log produced in the first pass
        /// of ExportSiblingBlocks, so the construction pass can group and build products without
        /// extracting again.
        /// </summary>
        private class BlockWrapper
        {
            internal BlockReference mBlockReference;
            internal Common.Log.ObjectLogExport mObjectLog;
            internal ObjectProperties mObjectProperties;
            internal BlockWrapper(BlockReference blockReference, ObjectProperties objectProperties, Common.Log.ObjectLogExport objectLog)
            {
                mBlockReference = blockReference;
                mObjectProperties = objectProperties;
                mObjectLog = objectLog;
            }
        }
        /// <summary>
        /// Pairs a multi-view block reference with its extracted properties and export log, in the
        /// same shape as BlockWrapper.
        /// </summary>
        private class BlockWrapperMultiView
        {
            internal MultiViewBlockReference mBlockReference;
            internal Common.Log.ObjectLogExport mObjectLog;
            internal ObjectProperties mObjectProperties;
            internal BlockWrapperMultiView(MultiViewBlockReference blockReference, ObjectProperties objectProperties, Common.Log.ObjectLogExport objectLog)
            {
                mBlockReference = blockReference;
                mObjectProperties = objectProperties;
                mObjectLog = objectLog;
            }
        }
        /// <summary>
        /// Classification tree in which each node is created on first request. The "Civil 3D"
        /// classification holds "Civil 3D Styles" and "Civil 3D Codes". The codes reference holds
        /// "Shapes", "Links" and "FeatureLines", and under each of these one reference is added per
        /// code.
        /// </summary>
        private IfcClassification mClassificationCivil3D = null;
        private IfcClassificationReference mClassificationCivil3DStyles = null;
        private IfcClassificationReference mClassificationCivil3DCodes = null;
        private IfcClassificationReference mClassificationCivil3DCodesShapes = null;
        private IfcClassificationReference mClassificationCivil3DCodesLinks = null;
        private IfcClassificationReference mClassificationCivil3DCodesFeatureLines = null;
        
        #region constructor 
        /// <summary>
        /// Extents whose diagonal is zero, or at least this length in drawing units, are ignored by
        /// the distance checks, so empty or outsized extents cannot decide the base point limits.
        /// </summary>
        private const double mMaximumExtentsDiagonal = 1000000.0;
        /// <summary>
        /// Pairs a Civil style name with its IFC surface style; the name becomes the Name of each
        /// IfcStyledItem created from it.
        /// </summary>
        private class StyleWrapper
        {
            internal string Name;
            internal IfcSurfaceStyle SurfaceStyle;
            internal StyleWrapper(string name, IfcSurfaceStyle style)
            { Name = name; SurfaceStyle = style; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Stores the log and the object collection, identifies the export mapping and creates
        /// every cache. It then reads all layers before property definitions are initialised and
        /// the layer mapping is applied. The layer read must come first, because SetLayerMapping
        /// receives the layer list built here.
        /// </summary>
        internal ExportFactory(CivilDocument civilDocument, Autodesk.AutoCAD.ApplicationServices.Document document, CivilObjectCollections civilObjects, Transaction transaction,
            string ifcFilePath, IfcInfraConfiguration config, Common.Log.ExportLog log, bool silentInitialization)
            : base(document, civilDocument, transaction, config)
        {
            mExportLog = log;
            mCivilObjectCollection = civilObjects;
            string dwgPath = DrawingPath(document);
            // The mapping configuration is located from both the drawing path and the target IFC
            // path; silentInitialization is passed through unchanged.
            MappingExport = InfraIfcExportMapping.IdentifyConfig(dwgPath, ifcFilePath, this, silentInitialization);
            mPropertyTemplateFactory = new PropertyTemplateFactory();
            mUnitFactory = new UnitFactory(this);
            AlignmentExporter = new Export_IfcAlignments(this);
            mDictionaryAlignmentsByGlobalId = new Dictionary<string, AlignmentWrapper>();
            mDictionaryProfiles = new Dictionary<ObjectId, ProfileWrapper>();
            mDictionaryProfilesByGlobalId = new Dictionary<string, ProfileWrapper>();
            mDictionarySurfaces = new Dictionary<ObjectId, IfcProduct>();
            mDictionaryProductTypes = new Dictionary<ObjectId, IfcTypeProduct>();
            mDictionaryFolderProducts = new Dictionary<ObjectId, IfcProduct>();
            mDictionaryFolderNames = new Dictionary<string, IfcProduct>();
            mPropertyEnumerations = new Dictionary<ObjectId, IfcPropertyEnumeration>();
            DictionaryPresentationLayers = new Dictionary<string, IfcPresentationLayerAssignment>();
            mDictionarySurfaceStyles = new Dictionary<string, IfcSurfaceStyle>();
            mDictionaryMaterials = new Dictionary<string, IfcMaterial>();
            DictionaryStyles = new Dictionary<ObjectId, StyleWrapper>();
            mDictionaryProductCoordinateSystems = new Dictionary<int, CoordinateSystem3d>();
            mDictionaryCommonPlacement = new Dictionary<int, IfcLocalPlacement>();
            mDictionaryPropertyDataFormats = new Dictionary<ObjectId, PropertyDataFormat>();
            mCorridorSolidIds = new HashSet<long>();
            mCorridorBodyIds = new HashSet<long>();
            mGeometryTypesNotSupported = new HashSet<string>();
            Layers = new Dictionary<string, LayerTableRecord>();
            // Every layer record is opened for read through the caller's transaction, so the
            // cached records are usable only while that transaction stays open.
            LayerTable layerTable = transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
            foreach (ObjectId layerId in layerTable)
            {
                LayerTableRecord layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                // Assigning through the indexer means a repeated name replaces the earlier record
                // instead of throwing.
                Layers[layer.Name] = layer;
            }
            // Templates and CSV mappings are loaded here, before any product is exported, because
            // CreatePropertySets consults the template lists for every object.
            InitializePropertyDefinitions(dwgPath, ifcFilePath, log);
            // The mapping receives all layers; the VisibleLayersOnly setting decides whether
            // hidden layers count.
            MappingExport.SetLayerMapping(Layers.Values.ToList(), Configuration.Export.VisibleLayersOnly);
        }

        /// <summary>
        /// Delegates the closing work of the export to FinishProcess in the base factory.
        /// </summary>
        internal void FinishExport() { 
            FinishProcess(); 
        }
        #endregion

        #region Construction of Project


        /// <summary>
        /// Creates the project, adds units and property sets, aggregates the facility and locates the project base point.
        /// </summary>
        /// <param name="facility">The root spatial element.</param>
        /// <param name="collections">The objects to be exported.</param>
        /// <returns>The IfcProject.</returns>
        /// <exception cref="System.Exception">If the location of the base point exceeds settings specified in
        /// <see cref="Configuration.Export"/>.</exception>        
        internal IfcProject CreateProjectAndContexts(IfcSpatialStructureElement facility, CivilObjectCollections collections)
        {
            DatabaseIfc db = facility.Database;
            CivilDocument cd = CivilDocument;
            AutoCADDrawingCustomProperties adp = DrawingProperties;
            Transaction t = Transaction;
            double tolerance = db.Tolerance;
            // The base units decide the unit of the distance limits: metric drawings compare in
            // metres, others in feet.
            List<IfcUnit> baseUnits = mUnitFactory.createBaseUnits(out bool metric);
            // Kilometre settings are multiplied by 1000, so a warning at 10 km becomes 10000. The
            // imperial branch below uses 5280 feet per mile, so 2 miles becomes 10560.
            double baseLimitWarning = Configuration.Export.BasePointWarningKilometers * 1000.0;
            double baseLimitException = Configuration.Export.BasePointErrorKilometers * 1000.0;
            if(!metric)
            {
                baseLimitWarning = Configuration.Export.BasePointWarningMiles * 5280.0;
                baseLimitException = Configuration.Export.BasePointErrorMiles * 5280.0;
            }
            string projectName = "";
            // The project takes the drawing's summary Title as its name, which may be empty.
            DatabaseSummaryInfo dsi = adp.SummaryInfo();
            projectName = dsi.Title;
            // Owner history generation is forced on only while the project is constructed, and the
            // previous option is restored right after, so later entities follow the original
            // setting.
            bool ownerHistory = db.Factory.Options.GenerateOwnerHistory;
            db.Factory.Options.GenerateOwnerHistory = true;
            IfcProject p = new IfcProject(db, projectName);
            db.Factory.Options.GenerateOwnerHistory = ownerHistory;
            p.UnitsInContext = new IfcUnitAssignment(baseUnits);
            // Configured project attributes are applied before the facility is aggregated and
            // before the project property sets are created.
            Configuration.Export.ProjectAttributes.SetProject(p, adp, this);
            p.AddAggregated(facility);
            CreateProjectPropertySets(p);

            Database amdb = Document.Database;

            Point3d p3d = Point3d.Origin;
            // The base point is searched by a name derived from the project and by a fixed
            // description, both compared case-insensitively below.
            string pbName = BaseFactory.ProjectBasePointName(p);
            string pbDesc = BaseFactory.ProjectBasePointDescription();
            CogoPoint basePoint = null;
   
            // A description match is required. A point whose name also matches wins at once;
            // otherwise the first description match is kept. Given point A (description only)
            // followed by point B (description and name), B is chosen; with only A, A is used.
            foreach (ObjectId ptId in cd.CogoPoints)
            {
                CogoPoint cp = t.GetObject(ptId, OpenMode.ForRead) as CogoPoint;
                if (string.Compare(cp.RawDescription, pbDesc, true) == 0)
                {
                    if (string.Compare(cp.PointName, pbName, true) == 0)
                    {
                        basePoint = cp;
                        break;
                    }
                    else if (basePoint == null)
                        basePoint = cp;
                }
            }
            // No base point exists in the drawing, so one is derived from model extents. The
            // priority is the largest non-empty surface, then the largest corridor, then the
            // longest alignment, then the drawing extents.
            if (basePoint == null)
            {
                Extents3d extents = new Extents3d(Point3d.Origin, Point3d.Origin);
                Autodesk.Civil.DatabaseServices.Surface elementSurface = null;
                double maxDist = 0.0;
                foreach (Autodesk.Civil.DatabaseServices.Surface srf in collections.mSurfaces)
                {
                    // A TIN surface with no vertices is skipped, so its extents never compete.
                    if(srf is TinSurface ts && ts.Vertices.Count == 0)
                        continue;
                    Extents3d ext = srf.GeometricExtents;
                    double dist = ext.MaxPoint.DistanceTo(ext.MinPoint);
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        elementSurface = srf;
                    }
                }

                // Standalone and site alignments are gathered together; they matter only when
                // neither a surface nor a corridor supplied extents.
                List<Alignment> aligns = new List<Alignment>();
                aligns.AddRange(collections.mAlignments.Values.Select(a => a.mAlignment));
                aligns.AddRange(collections.mSites.Values.SelectMany(a => a.mAlignments.Values).Select(a => a.mAlignment));

                if (elementSurface != null)
                    extents = elementSurface.GeometricExtents;
                else if (collections.mCorridors.Count > 0)
                {
                    // Corridors whose world extents cannot be computed are skipped by the empty
                    // catch; the largest diagonal among the rest sets the extents.
                    BoundBlock3d bb = new BoundBlock3d();
                    foreach (Autodesk.Civil.DatabaseServices.Corridor corridor in collections.mCorridors.Select(c => c.Corridor))
                    {
                        try
                        {
                            corridor.GetWorldExtents(ref bb);
                            Point3d maxPt = bb.GetMaximumPoint();
                            Point3d minPt = bb.GetMinimumPoint();
                            double dist = maxPt.DistanceTo(minPt);
                            if (dist > maxDist)
                            {
                                maxDist = dist;
                                extents = new Extents3d(minPt, maxPt);
                            }
                        }
                        catch { }
                    }
                }
                else if (aligns.Count > 0)
                {
                    // OrderBy followed by Last picks the alignment with the greatest Length.
                    extents = aligns.OrderBy(a => a.Length).Last().GeometricExtents;
                }
                // If the chosen extents have a diagonal below tolerance, for example because
                // nothing usable was found and they are still the zero box at the origin, the
                // drawing's own Extmin and Extmax are used instead.
                if (extents.MaxPoint.DistanceTo(extents.MinPoint) < tolerance)
                {
                    extents = new Extents3d(amdb.Extmin, amdb.Extmax);
                }
                // The anchor is the minimum corner, or the plan centre when BasePointMinExtents is
                // off; its elevation is always zero.
                Point3d placementAnchor = new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0);
                if (!Configuration.Export.BasePointMinExtents)
                    placementAnchor = new Point3d((extents.MaxPoint.X + extents.MinPoint.X) / 2.0, (extents.MaxPoint.Y + extents.MinPoint.Y) / 2.0, 0);
                // Each coordinate is floored to a multiple of ten to the configured power, so with
                // 3 an X of 123456.7 becomes 123000. Z is zero here, so the elevation setting has
                // no effect in this branch.
                double x = roundDown(placementAnchor.X, Configuration.Export.BasePointPlanSignificantFigures);
                double y = roundDown(placementAnchor.Y, Configuration.Export.BasePointPlanSignificantFigures);
                double z = roundDown(placementAnchor.Z, Configuration.Export.BasePointElevationSignificantFigures);
                p3d = new Point3d(x, y, z);
                // The derived point is written back to the drawing as a base point, so a later
                // export finds it by name and description instead of computing it again.
                BaseFactory.CreateProjectBasePoint(cd, Transaction, p3d, p);
            }
            else
                p3d = basePoint.Location;

            // Farthest distance from the base point to any corner of the surface, corridor or
            // alignment extents; zero if there are none.
            double distance = maxDistanceFromBasePoint(p3d, collections);            
            // The error limit throws only when the base point lies away from the origin in plan. A
            // base point at (0, 0, 50) with the model beyond the error limit raises no exception
            // and falls through to the warning instead.
            if (distance > baseLimitException)
            {
                Point3d other = new Point3d(p3d.X, p3d.Y, 0);
                if(other.DistanceTo(new Point3d(0,0,0)) > db.Tolerance)
                {
                    string strLimit = (metric) ? Configuration.Export.BasePointErrorKilometers.ToString() + " kilometers" : Configuration.Export.BasePointErrorMiles.ToString() + " miles";
                    throw new System.Exception("Model Distance from project base point " + p3d.ToString() + " exceeds " + strLimit);
                }
            }
            if (distance > baseLimitWarning)
            {

                string strLimit = (metric) ? Configuration.Export.BasePointWarningKilometers.ToString() + " kilometers" : Configuration.Export.BasePointWarningMiles.ToString() + " miles";
                Civil3DEvent.AddWarningEvent("Project Base Point", "Model Distance from project base point " + p3d.ToString() + " exceeds " + strLimit + " and might lead to problems in other applications");
            }

            // From here on, the chosen point is the reference for every default host system built
            // by CreatePlacement.
            ProjectBasePoint = p3d;
            Point3d p3dPlacement = p3d;
            IfcLocalPlacement pl = null;
            // With ProjectBasePointOnRootPlacement, the root placement carries the base point and
            // the coordinate operation receives the origin. Otherwise the coordinate operation
            // carries the base point and the root placement is left as it is.
            if (Configuration.Export.ProjectBasePointOnRootPlacement)
            {
                p3dPlacement = new Point3d();
                pl = facility.ObjectPlacement as IfcLocalPlacement;
            }

            RootElement = facility;
            // Without a projected CRS, a warning is raised. Unless the root placement already
            // receives the base point, the base point is written into the root placement, so the
            // location is still recorded.
            if (detectProjectedCRS(db, p3dPlacement) == null)
            {

                Civil3DEvent.AddWarningEvent(facility, "Model not georeferenced to projected coordinate system");
                if (!Configuration.Export.ProjectBasePointOnRootPlacement)
                    pl = facility.ObjectPlacement as IfcLocalPlacement;
            }
            if (pl != null)
            {
                // The root placement's location point is modified in place, which requires its
                // relative placement to be an IfcAxis2Placement3D.
                IfcCartesianPoint cp = (pl.RelativePlacement as IfcAxis2Placement3D).Location;
                cp.CoordinateX = p3d.X;
                cp.CoordinateY = p3d.Y;
                cp.CoordinateZ = p3d.Z;
            }

            return p;
        }


        /// <summary>
        /// Scans surfaces, corridors and alignments, both standalone and in sites, and keeps the
        /// farthest corner distance. Any object whose extents throw is skipped; empty TINs and
        /// alignments without entities are left out.
        /// </summary>
        private double maxDistanceFromBasePoint(Point3d basePoint, CivilObjectCollections objects)
        {
            double result = 0.0;
            foreach (Autodesk.Civil.DatabaseServices.Surface s in objects.mSurfaces)
            {
                if(s is TinSurface ts && ts.Vertices.Count == 0)
                    continue;
                try
                {
                    result = maxDistanceFromBasePoint(result, basePoint, s.GeometricExtents);
                }
                catch { }
            }

            foreach (Autodesk.Civil.DatabaseServices.Corridor c in objects.mCorridors.Select(x => x.Corridor))
            {
                try
                {
                    result = maxDistanceFromBasePoint(result, basePoint, c.GeometricExtents);
                }
                catch { }
            }

            List<Alignment> aligns = objects.mAlignments.Values.Select(x => x.mAlignment).ToList();
            aligns.AddRange(objects.mSites.SelectMany(x => x.Value.mAlignments.Values).Select(x => x.mAlignment));
            foreach (Alignment s in aligns)
            {
                if (s.Entities.Count == 0)
                    continue;
                try
                {
                    result = maxDistanceFromBasePoint(result, basePoint, s.GeometricExtents);
                }
                catch { }
            }
            return result;
        }


        /// <summary>
        /// Returns the larger of the running maximum and this box's diagonal, and leaves the
        /// maximum unchanged when the diagonal is zero or not below mMaximumExtentsDiagonal.
        /// </summary>
        private double maxDistance(double existingMaximum, Extents3d extents)
        {
            Vector3d diagonal = extents.MaxPoint - extents.MinPoint;
            double diagonalLength = diagonal.Length;
            if (diagonalLength > 0 && diagonalLength < mMaximumExtentsDiagonal)
            {
                return Math.Max(existingMaximum, diagonalLength);
            }
            return existingMaximum;
        }

        /// <summary>
        /// Measures from the base point to all eight box corners and returns the larger of that
        /// value and the running maximum. Example: base (0,0,0) and box (0,0,0)–(3,4,12) give 13,
        /// from the corner (3,4,12). Boxes with zero or oversized diagonals leave the maximum
        /// unchanged.
        /// </summary>
        private double maxDistanceFromBasePoint(double existingMaximum, Point3d basePoint, Extents3d extents)
        {
            Point3d bb0 = extents.MinPoint;
            Point3d bb1 = extents.MaxPoint;
            Vector3d diagonal = extents.MaxPoint - extents.MinPoint;
            double diagonalLength = diagonal.Length;
            if (diagonalLength > 0 && diagonalLength < mMaximumExtentsDiagonal)
            {
                double distance = basePoint.DistanceTo(bb0);
                distance = Math.Max(distance, basePoint.DistanceTo(bb1));

                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb1.X, bb0.Y, bb0.Z)));
                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb1.X, bb1.Y, bb0.Z)));
                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb0.X, bb1.Y, bb0.Z)));

                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb0.X, bb1.Y, bb1.Z)));
                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb1.X, bb0.Y, bb1.Z)));
                distance = Math.Max(distance, basePoint.DistanceTo(new Point3d(bb0.X, bb0.Y, bb1.Z)));

                return Math.Max(existingMaximum, distance);
            }
            return existingMaximum;
        }


        /// <summary>
        /// Floors to a multiple of 10 to the power significantFigures: with 2, 1234 becomes 1200
        /// and -1234 becomes -1300, because Math.Floor rounds toward negative infinity. With 0,
        /// whole numbers stay unchanged and fractions are dropped.
        /// </summary>
        private double roundDown(double d, int significantFigures)
        {
            double power = Math.Pow(10, significantFigures);
            return (Math.Floor(d / power) * power);
        }        

        /// <summary>
        /// Builds an IfcProjectedCRS from the drawing's geo coordinate system and attaches it to
        /// the model context, either through a rigid operation or through a map conversion offset
        /// by projectBasePoint. It returns null when there is no coordinate system, when a non-EPSG
        /// system is not allowed or has no WKT, or when anything throws.
        /// </summary>
        private IfcProjectedCRS detectProjectedCRS(DatabaseIfc db, Point3d projectBasePoint)
        {
            try
            {
                Database database = CivilDatabase;
                GeoLocationData geoLocationData = null;
                // The coordinate system is requested with write access through the export
                // transaction, and geoLocationData is filled alongside it.
                GeoCoordinateSystem gc = Civil3DUtils.getGeoCoordinateSystem(database, Transaction, OpenMode.ForWrite, out geoLocationData);
                if (gc != null)
                {
                    IfcProjectedCRS prCRS = null;
                    int epsg = gc.EPSGcode;
                    // A positive EPSG code names the CRS directly; for example, code 1234 gives
                    // "EPSG:1234".
                    if (epsg > 0)
                    {
                        prCRS = new IfcProjectedCRS(db, "EPSG:" + epsg.ToString());
                        prCRS.Description = gc.Description;
                    }
                    else
                    {
                        // Systems without an EPSG code are exported under their description, and
                        // only when configuration allows it and a WKT representation exists.
                        if (!Configuration.Export.ExportNonEPSGProjectedCoordinateSystem)
                            return null;
                        if (string.IsNullOrEmpty(gc.WktRepresentation))
                            return null;
                        prCRS = new IfcProjectedCRS(db, gc.Description);
                    }
                    // The datum id and the projection code are copied for both naming routes.
                    prCRS.GeodeticDatum = gc.Datum.Id;
                    prCRS.MapProjection = gc.ProjectionCode.ToString();

                    IfcGeometricRepresentationContext con = db.Factory.GeometricRepresentationContext();
                    Point3d planCoordinates = projectBasePoint;

                    // The rigid operation form records easting, northing and height and sets no
                    // map unit. The map conversion form also sets the map unit for US survey feet
                    // or metres, and leaves it unset for any other unit.
                    if(Configuration.Export.ExportRigidOperationCoordinateSystem)
                    {
                        IfcLengthMeasure easting = new IfcLengthMeasure(planCoordinates.X);
                        IfcLengthMeasure northing = new IfcLengthMeasure(planCoordinates.Y);
                        new IfcRigidOperation(con, prCRS, easting, northing, planCoordinates.Z);
                    }
                    else
                    {
                        Vector3d northDirection = geoLocationData.NorthDirectionVector;
                        new IfcMapConversion(con, prCRS, planCoordinates.X, planCoordinates.Y, planCoordinates.Z);
                        if (gc.Unit == UnitsValue.USSurveyFeet)
                        {
                            // US survey feet become a conversion-based unit whose factor is the
                            // coordinate system's UnitScale in SI length.
                            IfcMeasureWithUnit denominator = new IfcMeasureWithUnit(new IfcLengthMeasure(gc.UnitScale), db.Factory.SILength);
                            prCRS.MapUnit = new IfcConversionBasedUnit(IfcUnitEnum.LENGTHUNIT, "USSurveyFeet", denominator);
                        }
                        else if (gc.Unit == UnitsValue.Meters)
                        {
                            prCRS.MapUnit = db.Factory.SILength;
                        }
                    }
                    return prCRS;
                }
            }
            catch { }
            return null;
        }
		
		/// <summary>
		/// Builds "Stage n of 22", passes it to SetProgressPrefix and only then advances the
		/// counter, so the returned text shows the value before the increment.
		/// </summary>
		internal  string GenerateStagePrefix()
        {
            string prefixStage = "Stage " + mStageCounter.ToString() + " of " + mStageCount.ToString();
            SetProgressPrefix(prefixStage);
            mStageCounter++;
            return prefixStage;
        }
        #endregion

        #region Construction of spatial elements

        /// <summary>
        /// Add a product in the appropriate place to the model
        /// </summary>
        /// <param name="objectLog">The results for this exercise</param>
        /// <param name="properties">Properties for the IFC element</param>
        /// <param name="representation">Geometric representation (3D Graph) for this object</param>
        /// <returns>IfcProduct</returns>
        internal IfcProduct ConstructProduct(Common.Log.ObjectLogExport objectLog, IfcObjectDefinition host, ObjectProperties properties, IfcProductDefinitionShape representation = null)
        {
            // Positioning references are resolved first. CreatePlacement tries linear placements
            // before any local placement, and each wrapper positions the product once it has been
            // constructed.
            List<LinearPositionWrapper> positioningAlignments = GetPositioning(properties);

            // Without properties, the product goes on the root placement.
            IfcObjectPlacement placement = RootElement.ObjectPlacement;
            if(properties != null)
                placement = CreatePlacement(host, properties, objectLog, positioningAlignments);

            // When no placement could be built, a new identity placement under the host's
            // placement is used. It inherits the host's recorded coordinate system, so the new
            // product can still serve as a parent. If the host is not a product with a placement,
            // the placement stays null.
            if (placement == null)
            {
                IfcProduct hostProduct = host as IfcProduct;
                if (hostProduct != null && hostProduct.ObjectPlacement != null)
                {
                    IfcLocalPlacement newPlacement = new IfcLocalPlacement(hostProduct.ObjectPlacement, hostProduct.Database.Factory.XYPlanePlacement);
                    if (mDictionaryProductCoordinateSystems.TryGetValue(hostProduct.ObjectPlacement.StepId, out CoordinateSystem3d cs3d))
                    {
                        mDictionaryProductCoordinateSystems[newPlacement.StepId] = cs3d;
                    }
                    placement = newPlacement;
                }
            }
            // The private overload builds the product and moves it under the spatial structure
            // when the host is the project.
            IfcProduct result = ConstructProduct(objectLog, host, placement, representation);
            if(result != null)
            {
                // Positioning wrappers are applied only when construction returned a product.
                foreach(LinearPositionWrapper lpw in positioningAlignments)
                {
                    lpw.PositionProduct(result, objectLog, this);
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the GeometryGym factory for the class named by objectLog.ExportAs. If that throws,
        /// the message is logged. If no product results, an IfcBuiltElement is created whose
        /// ObjectType holds the requested name, so an unrecognised class name still exports.
        /// </summary>
        private IfcProduct ConstructProduct(Common.Log.ObjectLogExport objectLog, IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation)
        {
            IfcProduct result = null;
            DatabaseIfc db = host.Database;
            try
            {
            
                result = db.Factory.ConstructProduct(objectLog.ExportAs, host, placement,
                representation);
            }
            catch (Exception ex)
            {
                objectLog.ExceptionMessage = ex.Message;
            }
            if (result == null)
            {
                IfcElement element = db.Factory.ConstructElement("IfcBuiltElement", host, placement, representation);
                element.ObjectType = objectLog.ExportAs;
                result = element;
            }

            // Only spatial types may sit directly under the project. Anything else is moved to the
            // first spatial structure element the project aggregates: aggregated if it is spatial,
            // contained otherwise. Without such an element, the product stays as built and
            // non-compliance is logged.
            IfcProject project = host as IfcProject;
            if (project != null)
            {
                if (!(result is IfcAlignment || result is IfcBridge || result is IfcBuilding || result is IfcExternalSpatialElement || result is IfcFacility || result is IfcSite ||
                    result is IfcSpace))
                {
                    IEnumerable<IfcObjectDefinition> items = project.IsDecomposedBy.SelectMany(x => x.RelatedObjects);
                    IfcSpatialStructureElement sse = items.OfType<IfcSpatialStructureElement>().FirstOrDefault();
                    if (sse == null)
                    {
                        mExportLog.LogNonCompliance(result.ToString() + " is not valid to be aggregated into IfcProject");
                    }
                    else
                    {
                        if (result is IfcSpatialElement ss)
                            sse.AddAggregated(ss);
                        else
                            sse.AddElement(result);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one positioning wrapper per distinct referenced profile or alignment, all
        /// anchored at the origin of the object's coordinate system. It returns an empty list when
        /// there are no properties or no references.
        /// </summary>
        private List<LinearPositionWrapper> GetPositioning(ObjectProperties properties)
        {
            List<LinearPositionWrapper> positioningAlignments = new List<LinearPositionWrapper>();
            if (properties != null)
            {
                if (properties.LinearPositioningElementGlobalIds.Count > 0)
                {

                    Point3d origin = properties.mCoordinateSystem3d.Origin;
                    double x = origin.X;
                    double y = origin.Y;
                    double z = origin.Z;

                    

                    HashSet<string> added = new HashSet<string>();
                    HashSet<string> forceCreate = new HashSet<string>();
                    // Each GlobalId is first tried as a profile. Success also marks the GlobalId
                    // of the profile's alignment as used, so that alignment is not added again.
                    // Ids that are not profiles are retried as alignments after the loop.
                    foreach (string linearGlobalId in properties.LinearPositioningElementGlobalIds)
                    {
                        if (!added.Contains(linearGlobalId))
                        {
                            ProfileWrapper pw = TryGetProfile(linearGlobalId);
                            if (pw != null)
                            {
                                added.Add(linearGlobalId);
                                positioningAlignments.Add(new LinearPositionWrapper(pw, x, y, z));
                                if(pw.Alignment.mAlignmentIfc != null)
                                    added.Add(pw.Alignment.mAlignmentIfc.GlobalId);
                            }
                            else
                            {
                                forceCreate.Add(linearGlobalId);
                            }
                        }
                    }
                    // Forced ids are checked against the added set only here, so their order does
                    // not matter. For ids [A1, P1], where P1 is a profile on alignment A1, A1 goes
                    // to forceCreate, P1 then marks A1, and this retry skips A1, leaving one
                    // wrapper.
                    foreach(string id in forceCreate)
                    {
                        if(added.Add(id))
                        {
                            AlignmentWrapper aw = TryGetAlignment(id);
                            if (aw != null)
                                positioningAlignments.Add(new LinearPositionWrapper(aw, x, y, z));
                        }
                    }
                }
            }
            return positioningAlignments;
        }

        /// <summary>
        /// Looks up an exported alignment. On a miss it attempts an on-demand export and looks
        /// again, which succeeds only if that export registered the alignment through MapAlignment;
        /// otherwise it returns null.
        /// </summary>
        private AlignmentWrapper TryGetAlignment(string globalId)
        {
            if (mDictionaryAlignmentsByGlobalId.TryGetValue(globalId, out var alignment)) return alignment;

            ForceExportPostioningAlignment(globalId);
            if (mDictionaryAlignmentsByGlobalId.TryGetValue(globalId, out alignment)) return alignment;

            return null;
        }

        /// <summary>
        /// The same two-step lookup for profiles, keyed by vertical alignment GlobalId through
        /// MapProfile.
        /// </summary>
        private ProfileWrapper TryGetProfile(string globalId)
        {
            if (mDictionaryProfilesByGlobalId.TryGetValue(globalId, out var profile)) return profile;

            ForceExportPostioningAlignment(globalId);
            if (mDictionaryProfilesByGlobalId.TryGetValue(globalId, out profile)) return profile;

            return null;
        }

        /// <summary>
        /// On the first call, builds the index of unexported alignments and their active profiles
        /// by GlobalId. Then, if the requested id is in the index, exports that alignment under the
        /// project and the root element so it can act as a positioning reference.
        /// </summary>
        private void ForceExportPostioningAlignment(string globalId)
        {
            if (mNotExportedAlignments == null)
            {
                mNotExportedAlignments = new Dictionary<string, AlignmentWrapper>();
                CivilObjectCollections cos = mCivilObjectCollection;
                // A partial collection lacks alignments outside the selection, so a collection
                // over the entire document is created and opened for write.
                if (!cos.IsEntireDocument)
                {
                    cos = new CivilObjectCollections(CivilDocument, Document, Transaction, OpenMode.ForWrite);
                }

                Common.Log.ObjectLogExport log = new Common.Log.ObjectLogExport();
                List<AlignmentWrapper> aw = new List<AlignmentWrapper>();
                aw.AddRange(cos.mAlignments.Values);
                foreach (SiteWrapper sw in cos.mSites.Values)
                {
                    aw.AddRange(sw.mAlignments.Values);
                }

                // Only alignments without an IFC alignment are indexed, under the GlobalIds
                // extracted from the drawing objects. Dictionary.Add throws if two indexed objects
                // report the same GlobalId, and that exception leaves this method.
                foreach (AlignmentWrapper a in aw.Where(x => x.mAlignmentIfc == null))
                {
                    ObjectProperties op = ExtractObjectProperties(a.mAlignment, null, log, true);
                    if (!string.IsNullOrEmpty(op.GlobalId))
                        mNotExportedAlignments.Add(op.GlobalId, a);
						
                    foreach (Profile p in a.mActiveProfiles.Values)
                    {
                        op = ExtractObjectProperties(p, null, log, true);
                        if (!string.IsNullOrEmpty(op.GlobalId))
                            mNotExportedAlignments.Add(op.GlobalId, a);
                    }
                }
            }

            // The forced export is logged into a throwaway collection, so it is recorded against
            // no existing object log.
            if(mNotExportedAlignments.TryGetValue(globalId, out AlignmentWrapper activeWrapper))
            {
                Common.Log.CollectionEntities collection = new Common.Log.CollectionEntities("");
                AlignmentExporter.ExportAlignment(mDatabaseIfc.Project, RootElement, activeWrapper, collection);
            }
        }

        /// <summary>
        /// Returns a linear placement from the first positioning wrapper that can compute one.
        /// Otherwise it expresses the object's coordinate system relative to a parent. The parent
        /// is the mHostObjectPlacement if given, else the host product's placement, each usable
        /// only if its world system is recorded; the root placement with the base point system is
        /// the fallback.
        /// </summary>
        private IfcObjectPlacement CreatePlacement(IfcObjectDefinition host, ObjectProperties objectProperties, Common.Log.ObjectLogExport log, List<LinearPositionWrapper> positioningAlignments)
        {
            DatabaseIfc db = host.Database;
            IfcProduct hostProduct = host as IfcProduct;
            IfcObjectPlacement parentPlacement = objectProperties.mHostObjectPlacement;            
            // Default parent system, with its origin at the project base point and world axes. It
            // stays in force whenever the parent's system is not in the coordinate system
            // dictionary.
            CoordinateSystem3d host3d = new CoordinateSystem3d(ProjectBasePoint, Vector3d.XAxis, Vector3d.YAxis);
            CoordinateSystem3d object3d = objectProperties.mCoordinateSystem3d;

            foreach (LinearPositionWrapper lpw in positioningAlignments)
            {
                // The computed placement's StepId is recorded with the object's system, so
                // children can later be placed relative to it.
                IfcLinearPlacement plinear = lpw.ComputePlacement(db, object3d, this, log);
                if(plinear != null)
                {
                    mDictionaryProductCoordinateSystems[plinear.StepId] = object3d;
                    return plinear;
                }
            }

            if (parentPlacement == null && hostProduct != null)
                parentPlacement = hostProduct.ObjectPlacement;
            if (parentPlacement != null)
            {
                if (mDictionaryProductCoordinateSystems.TryGetValue(parentPlacement.StepId, out var parentSystem))
                {
                    host3d = parentSystem;
                }
                else
                {
                    // A parent whose world system is unknown cannot give relative coordinates, so
                    // the root placement is used instead, paired with the base point system held
                    // in host3d.
                    parentPlacement = RootElement.ObjectPlacement;
                }
            }
            Point3d objectOrigin = object3d.Origin;
            Point3d xBase = objectOrigin + object3d.Xaxis;
            Point3d zBase = objectOrigin + object3d.Zaxis;
            // mat maps the world axes at the origin onto the host system, and its inverse takes
            // world points into host coordinates. Example: a host origin of (1000, 2000, 0) with
            // world axes and an object origin of (1010, 2005, 3) give the relative point (10, 5,
            // 3).
            Matrix3d mat = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                host3d.Origin, host3d.Xaxis, host3d.Yaxis, host3d.Zaxis);
            Matrix3d inverse = mat.Inverse();
            Point3d ptObjectRelative = objectOrigin.TransformBy(inverse);
            Point3d xRelative = xBase.TransformBy(inverse);
            Point3d zRelative = zBase.TransformBy(inverse);
            // Axis directions are recovered as differences of transformed points, which cancels
            // the translation in the inverse.
            Vector3d vRelativeX = xRelative - ptObjectRelative;
            Vector3d vRelativeZ = zRelative - ptObjectRelative;
            bool isXAxis = vRelativeX.IsCodirectionalTo(Vector3d.XAxis);
            bool isZAxis = vRelativeZ.IsCodirectionalTo(Vector3d.ZAxis);
            // An object at its parent's origin with matching X and Z axes needs no new transform,
            // so it shares the identity placement cached for that parent.
            if (ptObjectRelative.DistanceTo(Point3d.Origin) < db.Tolerance && isXAxis && isZAxis)
            {
                // Without a host or a parent placement, the root placement itself is returned.
                if (host == null)
                    return RootElement.ObjectPlacement;
                if (parentPlacement == null)
                    return RootElement.ObjectPlacement;
                if (mDictionaryCommonPlacement.TryGetValue(parentPlacement.StepId, out var common))
                    return common;
                // The first coinciding child of a parent creates the shared identity placement and
                // records its own system for it.
                common = new IfcLocalPlacement(parentPlacement, db.Factory.XYPlanePlacement);
                mDictionaryCommonPlacement[parentPlacement.StepId] = common;
                mDictionaryProductCoordinateSystems[common.StepId] = object3d;
                return common;
            }
            // Only directions that differ from the defaults are written: RefDirection when X does
            // not point along +X, and Axis when Z does not point along +Z.
            IfcAxis2Placement3D placement = new IfcAxis2Placement3D(new IfcCartesianPoint(db,
                    ptObjectRelative.X, ptObjectRelative.Y, ptObjectRelative.Z));
            if (!isXAxis)
                placement.RefDirection = new IfcDirection(db, vRelativeX.X, vRelativeX.Y, vRelativeX.Z);
            if (!isZAxis)
                placement.Axis = new IfcDirection(db, vRelativeZ.X, vRelativeZ.Y, vRelativeZ.Z);
            IfcLocalPlacement plocal = null;
            // The relative coordinates were computed against host3d, the system of parentPlacement.
            if (parentPlacement != null)
            {
                plocal = new IfcLocalPlacement(parentPlacement, placement);
            }
            else
            {
                // Without any parent, the placement is absolute, so its coordinates are relative
                // to the base point system still held in host3d.
                plocal = new IfcLocalPlacement(placement);
            }
            // Recorded so that objects hosted on this one can later be placed relative to it.
            mDictionaryProductCoordinateSystems[plocal.StepId] = object3d;
            return plocal;
        }
        #endregion
        #region conversion of specialized spatial elements

        #region convert Point

        /// <summary>
        /// Exports DBPoints as annotations whose location comes entirely from the placement. One
        /// representation holding the origin point is created lazily and shared by every exported
        /// point. A failure is logged on its point and the loop continues.
        /// </summary>
        internal void ExportPoints(IfcSpatialStructureElement facility, List<DBPoint> points, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            IfcProductDefinitionShape representation = null;
            foreach (DBPoint pt in points)
            {
                // The log entry is created before the mapping check, so excluded points still
                // appear in the log.
                Common.Log.ObjectLogExport ptLog = log.AddEntity(pt, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(pt, ptLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;
                    ObjectProperties ptProperties = ExtractObjectProperties(pt, entityMapping, ptLog);

                    // Created at the first exported point; if every point is excluded, no
                    // representation is made.
                    if (representation == null)
                    {
                        IfcCartesianPoint cp = db.Factory.Origin;
                        representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, cp, IfcShapeRepresentation.ShapeRepresentationType.Annotation2D));
                    }
                    IfcProduct prod = ConstructProduct(ptLog, facility, ptProperties, representation);

                    UpdateIfcObject(prod, pt, ptProperties);
                    ptLog.LogObject(prod);

                }
                catch (Exception ex)
                {
                    ptLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Point " + pt.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region convert Line
        /// <summary>
        /// Exports lines as two-point indexed polycurves; a failure on one line is logged and the
        /// remaining lines continue.
        /// </summary>
        internal void ExportLines(IfcSpatialStructureElement facility, List<Line> lines, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Line l in lines)
            {
                Common.Log.ObjectLogExport lineLog = log.AddEntity(l, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(l, lineLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;
                    ObjectProperties lineProperties = ExtractObjectProperties(l, entityMapping, lineLog);
                    // Endpoints are transformed by the matrix from the same ObjectProperties that
                    // ConstructProduct later uses to build the placement.
                    Matrix3d m3d = lineProperties.GeometryTransformation();
                    List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>(2);
                    Point3d p = l.StartPoint.TransformBy(m3d);
                    points.Add(new Tuple<double, double, double>(p.X, p.Y, p.Z));
                    p = l.EndPoint.TransformBy(m3d);
                    points.Add(new Tuple<double, double, double>(p.X, p.Y, p.Z));                    
                    // Without segment indices, the polycurve joins its points with straight
                    // segments.
                    IfcIndexedPolyCurve polyline = new IfcIndexedPolyCurve(new IfcCartesianPointList3D(db, points));
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, polyline, IfcShapeRepresentation.ShapeRepresentationType.Curve2D));
                    IfcProduct prod = ConstructProduct(lineLog, facility, lineProperties, representation);

                    UpdateIfcObject(prod, l, lineProperties);
                    lineLog.LogObject(prod);

                }
                catch (Exception ex)
                {
                    lineLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Line " + l.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region convert Polyline
        /// <summary>
        /// Exports 2D and 3D polylines as one sequence of curves, each becoming an indexed
        /// polycurve of line and arc segments.
        /// </summary>
        internal void ExportPolylines(IfcSpatialStructureElement facility, List<Polyline> polylines, List<Polyline3d> polylines3d, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Curve pl in polylines.Cast<Curve>().Concat(polylines3d))
            {
                Common.Log.ObjectLogExport plLog = log.AddEntity(pl, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(pl, plLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;
                    ObjectProperties plProperties = ExtractObjectProperties(pl, entityMapping, plLog);
                    // Vertices sit at whole parameters. A bulged segment of a polyline becomes an arc
                    // through the point at its middle parameter; the other segments stay lines.
                    Matrix3d m3d = plProperties.GeometryTransformation();
                    // Trace for three vertices with a bulge on the second segment: points v0, v1,
                    // the midpoint and v2 get indices 1 to 4, giving line (1,2) and arc (2,3,4).
                    // Segment indices are 1-based, matching IFC point list indexing.
                    List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>();
                    List<IfcSegmentIndexSelect> segments = new List<IfcSegmentIndexSelect>();
                    // Rounding EndParam gives the segment count. For a closed polyline, the last
                    // parameter returns to the start point, which is added again as a point of its
                    // own.
                    int segmentCount = (int)Math.Round(pl.EndParam);
                    for (int i = 0; i <= segmentCount; i++)
                    {
                        Point3d p = pl.GetPointAtParameter(i).TransformBy(m3d);
                        points.Add(new Tuple<double, double, double>(p.X, p.Y, p.Z));
                        if (i == segmentCount)
                            break;
                        // Bulges are read only from 2D polylines; every segment of a 3D polyline
                        // becomes a line.
                        if (pl is Polyline polyline && polyline.GetBulgeAt(i) != 0)
                        {
                            p = pl.GetPointAtParameter(i + 0.5).TransformBy(m3d);
                            points.Add(new Tuple<double, double, double>(p.X, p.Y, p.Z));
                            // After the midpoint is added, Count-1 is the segment start, Count is
                            // the midpoint and Count+1 is the next vertex, which the following
                            // iteration adds.
                            segments.Add(new IfcArcIndex(points.Count - 1, points.Count, points.Count + 1));
                        }
                        else
                            segments.Add(new IfcLineIndex(new int[] { points.Count, points.Count + 1 }));
                    }
                    IfcIndexedPolyCurve curve = new IfcIndexedPolyCurve(new IfcCartesianPointList3D(db, points), segments);
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, curve, IfcShapeRepresentation.ShapeRepresentationType.Curve));
                    IfcProduct prod = ConstructProduct(plLog, facility, plProperties, representation);
                    UpdateIfcObject(prod, pl, plProperties);
                    plLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    plLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Polyline " + pl.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region convert Arc
        /// <summary>
        /// Exports arcs as a circle on the XY plane, trimmed by parameter from 0 to TotalAngle, so
        /// a 90 degree arc is trimmed at about 1.5708. The centre and the start direction therefore
        /// have to come from the product placement.
        /// </summary>
        internal void ExportArcs(IfcSpatialStructureElement facility, List<Arc> arcs, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Arc arc in arcs)
            {
                Common.Log.ObjectLogExport arcLog = log.AddEntity(arc, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(arc, arcLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;
                    IfcCircle circle = new IfcCircle(db.Factory.XYPlanePlacement, arc.Radius);
                    IfcTrimmingSelect trimBeg = new IfcTrimmingSelect(0.0);
                    IfcTrimmingSelect trimEnd = new IfcTrimmingSelect(arc.TotalAngle);
                    IfcTrimmedCurve curve = new IfcTrimmedCurve(circle, trimBeg, trimEnd, true, IfcTrimmingPreference.Parameter);
                    IfcShapeRepresentation shape = new IfcShapeRepresentation(context, curve, IfcShapeRepresentation.ShapeRepresentationType.Curve2D);
                    ObjectProperties arcProperties = ExtractObjectProperties(arc, entityMapping, arcLog);
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(shape);
                    IfcProduct prod = ConstructProduct(arcLog, facility, arcProperties, representation);
                    UpdateIfcObject(prod, arc, arcProperties);
                    arcLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    arcLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Arc " + arc.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }

        #endregion

        #region convert Circle
        /// <summary>
        /// Exports circles as full circles of the entity's radius, centred on the local origin, so
        /// position and orientation depend on the placement built from the circle's properties.
        /// </summary>
        internal void ExportCircles(IfcSpatialStructureElement facility, List<Circle> circles, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Circle c in circles)
            {
                Common.Log.ObjectLogExport cLog = log.AddEntity(c, "IfcAnnotation");
                try
                {                    
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(c, cLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;
                    ObjectProperties cProperties = ExtractObjectProperties(c, entityMapping, cLog);
                    IfcCircle circle = new IfcCircle(db.Factory.XYPlanePlacement, c.Radius);
                    IfcShapeRepresentation shape = new IfcShapeRepresentation(context, circle, IfcShapeRepresentation.ShapeRepresentationType.Curve2D);
                    IfcLocalPlacement p = new IfcLocalPlacement(facility.ObjectPlacement, db.Factory.XYPlanePlacement);
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(shape);
                    IfcProduct prod = ConstructProduct(cLog, facility, cProperties, representation);
                    UpdateIfcObject(prod, c, cProperties);
                    cLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    cLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Circle " + c.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region Converter Ellipse

        /// <summary>
        /// Exports ellipses from their major and minor radii, centred on the local origin, so
        /// position and axis direction depend on the placement.
        /// </summary>
        internal void ExportEllipses(IfcSpatialStructureElement facility, List<Ellipse> ellipses, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Ellipse e in ellipses)
            {
                Common.Log.ObjectLogExport eLog = log.AddEntity(e, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(e, eLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;

                    IfcEllipse ellipse = new IfcEllipse(db.Factory.XYPlanePlacement, e.MajorRadius, e.MinorRadius);
                    IfcShapeRepresentation shape = new IfcShapeRepresentation(context, ellipse, IfcShapeRepresentation.ShapeRepresentationType.Curve2D);
                    ObjectProperties eProperties = ExtractObjectProperties(e, entityMapping, eLog);
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(shape);
                    IfcProduct prod = ConstructProduct(eLog, facility, eProperties, representation);
                    UpdateIfcObject(prod, e, eProperties);
                    eLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    eLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Ellipse " + e.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region Converter Spline
        /// <summary>
        /// Exports splines as IFC B-spline curves with transformed control points, collapsing
        /// repeated knots into distinct values with multiplicities. Rational splines also carry
        /// their weights.
        /// </summary>
        internal void ExportSplines(IfcSpatialStructureElement facility, List<Spline> splines, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
            foreach (Spline s in splines)
            {
                Common.Log.ObjectLogExport sLog = log.AddEntity(s, "IfcAnnotation");
                try
                {
                    NominatedMappings entityMapping = MappingExport.LayerExportMapping(s, sLog);
                    if (entityMapping != null && entityMapping.ExcludedForExport())
                        continue;

                    ObjectProperties sProperties = ExtractObjectProperties(s, entityMapping, sLog);
                    Matrix3d m3d = sProperties.GeometryTransformation();
                    IfcBSplineCurve bSpline = null;
                    NurbsData nd = s.NurbsData;
                    List<IfcCartesianPoint> ncps = new List<IfcCartesianPoint>();
                    foreach (Point3d pt in nd.GetControlPoints())
                    {
                        Point3d nc = pt.TransformBy(m3d);
                        IfcCartesianPoint cp = new IfcCartesianPoint(db, nc.X, nc.Y, nc.Z);
                        ncps.Add(cp);
                    }
            
                    // Knots within KnotTolerance of the current value add to its multiplicity. For
                    // [0,0,0,0,1,2,2,2,2] the result is knots [0,1,2] with multiplicities [4,1,4].
                    // The start value double.MinValue, with a count of zero, keeps the first
                    // iteration from emitting anything.
                    DoubleCollection collection = nd.GetKnots();
                    List<int> mults = new List<int>();
                    List<double> knots = new List<double>();
                    int count = 0;
                    double currentKnot = double.MinValue;
                    double tol = nd.KnotTolerance;
                    foreach (double d in collection)
                    {
                        if (Math.Abs(d - currentKnot) < tol)
                            count++;
                        else
                        {
                            if (count > 0)
                            {
                                mults.Add(count);
                                knots.Add(currentKnot);
                            }
                            currentKnot = d;
                            count = 1;
                        }
                    }
                    // The last distinct knot is flushed after the loop, because inside it only a
                    // change of value flushes.
                    knots.Add(currentKnot);
                    mults.Add(count);
                    
                    if (nd.Rational)
                    {
                        double[] weights = nd.GetWeights().ToArray();
                        bSpline = new IfcRationalBSplineCurveWithKnots(nd.Degree, ncps, mults, knots, IfcKnotType.Unspecified, weights);
                    }
                    else
                        bSpline = new IfcBSplineCurveWithKnots(nd.Degree, ncps, mults, knots, IfcKnotType.Unspecified);
                    IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, bSpline, IfcShapeRepresentation.ShapeRepresentationType.Curve2D));
                    IfcProduct prod = ConstructProduct(sLog, facility, sProperties, representation);
                    UpdateIfcObject(prod, s, sProperties);
                    sLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    sLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("Spline " + s.Id.OldIdPtr.ToString(), ex.Message);
                }
            }
        }
        #endregion

        #region Converter Other

        /// <summary>
        /// Exports other entities through convertAutoCADEntity together with their exploded parts,
        /// unless their layer mapping excludes them; errors are handled inside that method.
        /// </summary>
        internal void ExportOtherEntities(IfcSpatialStructureElement facility, List<EntityWrapper> otherEntities, Common.Log.CollectionEntities log)
        {
            foreach (EntityWrapper eWrap in otherEntities)
            {
                Common.Log.ObjectLogExport otherLog = log.AddEntity(eWrap.mEntity, "IfcBuiltElement");
                NominatedMappings entityMapping = MappingExport.LayerExportMapping(eWrap.mEntity, otherLog);

                if (entityMapping == null || !entityMapping.ExcludedForExport())
                    convertAutoCADEntity(eWrap.mEntity, eWrap.mExplodedObjects, facility, entityMapping, otherLog);
            }
        }

        #endregion

        #region BlockReference Converter

        /// <summary>
        /// Ordinary references are grouped by block definition, so siblings share one geometry map
        /// and one type. Each dynamic reference is exported alone, against its dynamic block
        /// definition.
        /// </summary>
        internal void ExportBlockReferences(IfcSpatialStructureElement facility, List<BlockReference> blockReferences, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            List<BlockReference> dynamicBlocks = new List<BlockReference>();
            List<BlockReference> blocks = new List<BlockReference>();
            foreach (BlockReference blockRef in blockReferences)
            {
                if (blockRef.IsDynamicBlock)
                    dynamicBlocks.Add(blockRef);
                else
                    blocks.Add(blockRef);
            }

            foreach (IGrouping<ObjectId, BlockReference> grp in blocks.GroupBy(x => x.BlockTableRecord))
            {
                ExportSiblingBlocks(grp.Key, grp, db, facility, log);
            }
            foreach(BlockReference blockRef in dynamicBlocks)
            {
                ExportSiblingBlocks(blockRef.DynamicBlockTableRecord, new List<BlockReference>() { blockRef }, db, facility, log);
            }
        }
        /// <summary>
        /// Multi-view block references are grouped by style and exported through the same sibling
        /// routine, with the style id in place of the block definition.
        /// </summary>
        internal void ExportBlockReferences(IfcSpatialStructureElement facility, List<MultiViewBlockReference> blockReferences, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            foreach (IGrouping<ObjectId, MultiViewBlockReference> grp in blockReferences.GroupBy(x => x.StyleId))
            {
                ExportSiblingBlocks(grp.Key, grp, db, facility, log);
            }
        }
        /// <summary>
        /// Works in two passes. The first extracts properties and drops excluded references; the
        /// second builds one tessellated representation map from the definition and instances it
        /// for each reference with its scale. Each reference reaching the second pass is disposed
        /// in finally; excluded ones, and all of them when geometry fails, are disposed earlier.
        /// </summary>
        private void ExportSiblingBlocks(ObjectId blockTableRecordId, IEnumerable<BlockReference> siblingBlockReferences, DatabaseIfc db, IfcProduct host, Common.Log.CollectionEntities log)
        {
            // The first reference serves as the sample for geometry and for resolving ByBlock
            // colours; an empty group exports nothing.
            BlockReference dbr = siblingBlockReferences.FirstOrDefault();
            if (dbr == null)
                return;
            BlockTableRecord btr = Transaction.GetObject(blockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;
            string blockName = btr.Name;

            List<BlockWrapper> blockWrappers = new List<BlockWrapper>();
            foreach (BlockReference blockRef in siblingBlockReferences)
            {
                Common.Log.ObjectLogExport blockLog = log.AddEntity(blockRef, "IfcBuiltElementType");
                try
                {

                    NominatedMappings bMapping = MappingExport.GetBlockMapping(blockRef, blockName, blockLog);
                    if (bMapping != null && bMapping.ExcludedForExport())
                    {
                        // Excluded references are disposed here, since they never reach the
                        // construction pass.
                        blockRef.Dispose();
                        continue;
                    }
                    ObjectProperties blockProperties = ExtractObjectProperties(blockRef, bMapping, blockLog);
                    blockWrappers.Add(new BlockWrapper(blockRef, blockProperties, blockLog));
                }
                catch(Exception ex)
                {
                    blockLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent(blockRef.Id.ToString(), ex.Message);
                }
            }
            if (blockWrappers.Count == 0)
                return;

            Matrix3d m3d = Matrix3d.Identity;
            // Geometry is built in definition coordinates with an identity transform. Each
            // reference's scale is applied through the mapped item operator.
            List<IfcTriangulatedFaceSet> itfs = getGeometry(btr, dbr, db, m3d);
            // If the definition yields no geometry, nothing is exported for any sibling; each one
            // gets a fresh log entry with the failure and is disposed.
            if (itfs == null || itfs.Count == 0)
            {
                foreach (BlockReference blockRef in siblingBlockReferences)
                {
                    Common.Log.ObjectLogExport blockLog = log.AddEntity(blockRef, "");
                    blockLog.ExceptionMessage = "Failed to convert Geometry for block " + blockName;
                    blockRef.Dispose();
                }
                return;
            }
            IfcGeometricRepresentationContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            IfcShapeRepresentation shape = new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation);
            // One representation map is shared by every reference in the group.
            IfcRepresentationMap map = new IfcRepresentationMap(db.Factory.XYPlanePlacement, shape);

            // References are grouped by the class they export as, so a block used under two
            // mappings gets one type product per class.
            foreach (IGrouping<string, BlockWrapper> grp in blockWrappers.GroupBy(x => x.mObjectLog.ExportAs))
            {
                string blockExportAs = grp.Key;
                IfcTypeProduct typeProduct = null;
                // Anonymous or unnamed definitions get no type product; their instances still
                // export with the shared map.
                if (!btr.IsAnonymous && !string.IsNullOrEmpty(blockName))
                {
                    typeProduct = IfcTypeProduct.ConstructType(db, blockExportAs, blockName);
                    if (typeProduct != null)
                    {
                        typeProduct.RepresentationMaps.Add(map);
                        db.Project.AddDeclared(typeProduct);
                        // Instances use the type's class with a trailing "Type" removed; for
                        // example, IfcWallType becomes IfcWall.
                        blockExportAs = typeProduct.StepClassName;
                        if (blockExportAs.ToLower().EndsWith("type"))
                            blockExportAs = blockExportAs.Substring(0, blockExportAs.Length - 4);
                    }
                }
                foreach(BlockWrapper bw in grp)
                {
                    BlockReference blockRef = bw.mBlockReference;
                    Common.Log.ObjectLogExport blockLog = bw.mObjectLog;
                    ObjectProperties blockProperties = bw.mObjectProperties;

                    try
                    { 
                        double scaleX = blockRef.ScaleFactors.X;
                        double scaleY = blockRef.ScaleFactors.Y;
                        double scaleZ = blockRef.ScaleFactors.Z;                        
                        // Only the reference's scale factors go into the operator; rotation and
                        // insertion point are not part of it.
                        IfcCartesianTransformationOperator trans = computeTransformation(db, scaleX, scaleY, scaleZ);
                        IfcMappedItem mapItem = new IfcMappedItem(map, trans);
                        IfcShapeRepresentation iRepShape = new IfcShapeRepresentation(mapItem);
                        IfcProductDefinitionShape representation = new IfcProductDefinitionShape(iRepShape);
                        blockLog.ExportAs = blockExportAs;
                        IfcProduct prod = ConstructProduct(blockLog, host, blockProperties, representation);
                        if (typeProduct != null)
                        {
                            // Typed instances take the type's name, replacing any name set
                            // earlier.
                            prod.Name = typeProduct.Name;
                            prod.setRelatingType(typeProduct);
                        }
                        UpdateIfcObject(prod, blockRef, blockProperties);
                        blockLog.LogObject(prod);
                    }
                    catch (Exception ex)
                    {
                        blockLog.ExceptionMessage = ex.Message;
                    }
                    finally
                    {
                        blockRef.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Chooses the mapped item operator from the three scale factors, with a tolerance of 1e-9.
        /// (1,1,1) returns the factory's shared identity operator; (2,2,2) gives a uniform operator
        /// with Scale 2; (-2,-2,-2) gives Scale 2 with all three axes negated; (1,2,-1) gives a
        /// non-uniform operator with scales 1, 2 and 1 and only Axis3 negated.
        /// </summary>
        private IfcCartesianTransformationOperator computeTransformation(DatabaseIfc db, double scaleX, double scaleY, double scaleZ)
        {
            double tolerance = 0.000000001;
            bool nonUnity = false;
            bool uniform = true;

            if (Math.Abs(scaleX - 1.0) > tolerance || Math.Abs(scaleY - 1.0) > tolerance || Math.Abs(scaleZ - 1.0) > tolerance)
            {
                nonUnity = true;
                if (Math.Abs(scaleY - scaleX) > tolerance || Math.Abs(scaleZ - scaleX) > tolerance)
                    uniform = false;
            }
            if (nonUnity)
            {
                if (uniform)
                {
                    IfcCartesianTransformationOperator3D transUnifom = new IfcCartesianTransformationOperator3D(db.Factory.Origin);
                    transUnifom.Scale = Math.Abs(scaleX);
                    if (scaleX < 0)
                    {
                        transUnifom.Axis1 = db.Factory.XAxisNegative;
                        transUnifom.Axis2 = db.Factory.YAxisNegative;
                        transUnifom.Axis3 = db.Factory.ZAxisNegative;
                    }
                    return transUnifom;
                }
                IfcCartesianTransformationOperator3DnonUniform trans = new IfcCartesianTransformationOperator3DnonUniform(db.Factory.Origin);
                trans.Scale = Math.Abs(scaleX);
                trans.Scale2 = Math.Abs(scaleY);
                trans.Scale3 = Math.Abs(scaleZ);
                if (scaleX < 0)
                    trans.Axis1 = db.Factory.XAxisNegative;
                if (scaleY < 0)
                    trans.Axis2 = db.Factory.YAxisNegative;
                if (scaleZ < 0)
                    trans.Axis3 = db.Factory.ZAxisNegative;
                return trans;
            }
            return db.Factory.XYPlaneTransformation;
        }
        #endregion

        #region convert Mesh


        /// <summary>
        /// Exports polyface meshes as triangulated face sets in the Body context. There is no
        /// per-entity catch here, so an exception ends the loop. An entity whose geometry comes
        /// back null is logged but gets no product.
        /// </summary>
        internal void ExportPolyFaceMeshObjects(IfcSpatialStructureElement facility, List<PolyFaceMesh> polyFaceMeshEntities, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            foreach (PolyFaceMesh e in polyFaceMeshEntities)
            {
                Common.Log.ObjectLogExport eLog = log.AddEntity(e, "IfcBuiltElement");
                NominatedMappings eMapping = MappingExport.LayerExportMapping(e, eLog);
                if (eMapping == null || !eMapping.ExcludedForExport())
                {
                    ObjectProperties eProperties = ExtractObjectProperties(e, eMapping, eLog);

                    Matrix3d m3d = eProperties.GeometryTransformation();
                    IfcTriangulatedFaceSet itfs = getSingleGeometry(e, db, m3d);
                    if(itfs != null)
                    {
                        IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation));
                        IfcProduct prod = ConstructProduct(eLog, facility, eProperties, representation);
                        UpdateIfcObject(prod, e, eProperties);
                        eLog.LogObject(prod);
                    }
                }
            }
        }
        /// <summary>
        /// Follows the polyface mesh flow for subdivision meshes, whose faces are triangulated by
        /// getSingleGeometry.
        /// </summary>
        internal void ExportSubDMeshObjects(IfcSpatialStructureElement facility, List<SubDMesh> subDMeshEntities, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            foreach (SubDMesh e in subDMeshEntities)
            {
                Common.Log.ObjectLogExport eLog = log.AddEntity(e, "IfcBuiltElement");
                NominatedMappings eMapping = MappingExport.LayerExportMapping(e, eLog);
                if (eMapping == null || !eMapping.ExcludedForExport())
                {
                    ObjectProperties eProperties = ExtractObjectProperties(e, eMapping, eLog);

                    Matrix3d m3d = eProperties.GeometryTransformation();
                    IfcTriangulatedFaceSet itfs = getSingleGeometry(e, db, m3d);
                    if (itfs != null)
                    {
                        IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation));
                        IfcProduct prod = ConstructProduct(eLog, facility, eProperties, representation);
                        UpdateIfcObject(prod, e, eProperties);
                        eLog.LogObject(prod);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow for AutoCAD surface entities, which getSingleGeometry tessellates
        /// through their boundary representation.
        /// </summary>
        internal void ExportAutoCADSurfaceObjects(IfcSpatialStructureElement facility, List<Autodesk.AutoCAD.DatabaseServices.Surface> surfaceEntities, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            foreach (Autodesk.AutoCAD.DatabaseServices.Surface e in surfaceEntities)
            {
                Common.Log.ObjectLogExport eLog = log.AddEntity(e, "IfcBuiltElement");
                NominatedMappings eMapping = MappingExport.LayerExportMapping(e, eLog);
                if (eMapping == null || !eMapping.ExcludedForExport())
                {
                    ObjectProperties eProperties = ExtractObjectProperties(e, eMapping, eLog);

                    Matrix3d m3d = eProperties.GeometryTransformation();
                    IfcTriangulatedFaceSet itfs = getSingleGeometry(e, db, m3d);
                    if (itfs != null)
                    {
                        IfcProductDefinitionShape representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation));
                        IfcProduct prod = ConstructProduct(eLog, facility, eProperties, representation);
                        UpdateIfcObject(prod, e, eProperties);
                        eLog.LogObject(prod);
                    }
                }
            }
        }
        #endregion

        #region Convert Solid

        /// <summary>
        /// Exports solids not already claimed for corridor shapes as tessellated products named
        /// after their layer. The claimed ids come from TryGetSolid, so those calls must happen
        /// first.
        /// </summary>
        internal void ExportSolids(IfcSpatialStructureElement facility, List<Solid3d> solids, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            double tolerance = db.Tolerance;
            
            IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            if (mCorridorSolidIds.Count > 0)
            {
                List<Solid3d> sld = new List<Solid3d>();
                foreach (Solid3d solid in solids)
                {
                    long id = solid.Id.OldIdPtr.ToInt64();
                    if (!mCorridorSolidIds.Contains(id))
                    {
                        sld.Add(solid);
                    }
                }
                solids = sld;
            }
            foreach (Solid3d solid in solids)
            {
                Common.Log.ObjectLogExport solidLog = log.AddEntity(solid, "IfcBuiltElement");
                NominatedMappings entityMapping = MappingExport.LayerExportMapping(solid, solidLog);
                if (entityMapping != null && entityMapping.ExcludedForExport())
                    continue;
                try
                {
                    // Solids with an area below the IFC tolerance are skipped; if Area throws, the
                    // solid is kept and exported.
                    if (solid.Area < tolerance)
                        continue;
                }
                catch { }
                try
                {

                    ObjectProperties solidProperties = ExtractObjectProperties(solid, entityMapping, solidLog);

                    Matrix3d m3d = solidProperties.GeometryTransformation();
                    IfcProductDefinitionShape representation = null;
                    // A failed tessellation still produces a product, only without a
                    // representation.
                    IfcTriangulatedFaceSet itfs = CreateTesselation(db, solid, m3d, solidLog);
                    if (itfs != null)
                        representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation));
                    IfcProduct prod = ConstructProduct(solidLog, facility, solidProperties, representation);
                    prod.Name = solid.Layer;
                    UpdateIfcObject(prod, solid, solidProperties);
                    solidLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    solidLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent(solid.Id.OldIdPtr.ToInt64().ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the solid for a corridor shape and records its id, so ExportSolids later skips
        /// it. It returns null when the shape is unknown or has no solid.
        /// </summary>
        internal Solid3d TryGetSolid(CorridorShapeIdentification shapeId)
        {
            ShapePropertySetWrapper<Solid3d> wrapper = mCivilObjectCollection.mDictionaryOfSolids.TryGetShape(shapeId);
            if (wrapper != null)
            {
                Solid3d result = wrapper.mShape;
                if (result != null)
                {                    
                    mCorridorSolidIds.Add(result.Id.OldIdPtr.ToInt64());
                }
                return result;
            }
            return null;
        }


        /// <summary>
        /// Applies the same filtering and export as ExportSolids to bodies claimed through
        /// TryGetBody, without the area check.
        /// </summary>
        internal void ExportBodies(IfcSpatialStructureElement facility, List<Body> bodies, Common.Log.CollectionEntities log)
        {
            DatabaseIfc db = facility.Database;
            IfcGeometricRepresentationSubContext context = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body);
            if (mCorridorBodyIds.Count > 0)
            {
                List<Body> sld = new List<Body>();
                foreach (Body body in bodies)
                {
                    long id = body.Id.OldIdPtr.ToInt64();
                    if (!mCorridorBodyIds.Contains(id))
                    {
                        sld.Add(body);
                    }
                }
                bodies = sld;
            }
            foreach (Body body in bodies)
            {
                Common.Log.ObjectLogExport bodyLog = log.AddEntity(body, "IfcBuiltElement");
                NominatedMappings entityMapping = MappingExport.LayerExportMapping(body, bodyLog);
                if (entityMapping != null && entityMapping.ExcludedForExport())
                    continue;


                try
                {
                    IfcProductDefinitionShape representation = null;
                    ObjectProperties bodyProperties = ExtractObjectProperties(body, entityMapping, bodyLog);

                    Matrix3d m3d = bodyProperties.GeometryTransformation();
                    IfcTriangulatedFaceSet itfs = CreateTesselation(db, body, m3d, bodyLog);
                    if (itfs != null)
                        representation = new IfcProductDefinitionShape(new IfcShapeRepresentation(context, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation));
                    IfcProduct prod = ConstructProduct(bodyLog, facility, bodyProperties, representation);
                    prod.Name = body.Layer;
                    UpdateIfcObject(prod, body, bodyProperties);
                    bodyLog.LogObject(prod);
                }
                catch (Exception ex)
                {
                    bodyLog.ExceptionMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent(body.Id.OldIdPtr.ToInt64().ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Body counterpart of TryGetSolid; it looks in the links dictionary.
        /// </summary>
        internal Body TryGetBody(CorridorShapeIdentification shapeId)
        {
            ShapePropertySetWrapper<Body> wrapper = mCivilObjectCollection.mDictionaryOfLinks.TryGetShape(shapeId);
            if (wrapper != null)
            {
                Body result = wrapper.mShape;
                if (result != null)
                {
                    mCorridorBodyIds.Add(result.Id.OldIdPtr.ToInt64());
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Meshes the entity's boundary representation with the facet distance tolerance for its
        /// unit system and converts the elements into a triangle set. Nodes are merged by
        /// untransformed location, transformed only when first created and referenced with 1-based
        /// indices. Any exception is reported, using the log handle when available, and yields
        /// null.
        /// </summary>
        internal IfcTriangulatedFaceSet CreateTesselation(DatabaseIfc db, Entity entity, Matrix3d transform, Common.Log.ObjectLogExport objectLog)
        {
            IfcTriangulatedFaceSet result = null;
            try
            {
                using (Autodesk.AutoCAD.BoundaryRepresentation.Brep brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(entity))
                {
                    using (Autodesk.AutoCAD.BoundaryRepresentation.Mesh2dControl control = new Autodesk.AutoCAD.BoundaryRepresentation.Mesh2dControl())
                    {
                        // Drawings in feet use the imperial facet tolerance; any other unit type
                        // uses the metric one.
                        if (mDrawingUnitType == DrawingUnitType.Feet)
                            control.DistanceTolerance = Configuration.Export.FacetDistanceToleranceImperial;
                        else
                            control.DistanceTolerance = Configuration.Export.FacetDistanceToleranceMetric;

                        using (Autodesk.AutoCAD.BoundaryRepresentation.Mesh2dFilter filter = new Autodesk.AutoCAD.BoundaryRepresentation.Mesh2dFilter())
                        {
                            filter.Insert(brep, control);

                            using (Autodesk.AutoCAD.BoundaryRepresentation.Mesh2d mesh = new Autodesk.AutoCAD.BoundaryRepresentation.Mesh2d(filter))
                            {
                                List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>();

                                List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();

                                Common.PointDictionary pointDictionary = new Common.PointDictionary();
                                foreach (Autodesk.AutoCAD.BoundaryRepresentation.Element2d e2d in mesh.Element2ds)
                                {
                                    List<int> elementNodes = new List<int>(4);
                                    List<Point3d> nodeLocations = new List<Point3d>();
                                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Node n in e2d.Nodes)
                                    {
                                        bool created = false;
                                        Point3d loc = n.Point;
                                        nodeLocations.Add(loc);
                                        // Coordinates are appended only when created is set. The
                                        // 1-based face indices depend on the point list lining up
                                        // with the indices CreateOrFind returns.
                                        int index = pointDictionary.CreateOrFind(loc, out created);
                                        if (created)
                                        {
                                            Point3d ptFace = loc.TransformBy(transform);
                                            points.Add(new Tuple<double, double, double>(ptFace.X, ptFace.Y, ptFace.Z));
                                        }
                                        elementNodes.Add(index + 1);
                                        // Nodes and elements are disposed as soon as they have
                                        // been read.
                                        n.Dispose();
                                    }
                                    e2d.Dispose();
                                    // Triangles are kept and quads are split along their shorter
                                    // diagonal. With |0–2| = 5 and |1–3| = 4, the split runs along
                                    // 1–3, giving (0,1,3) and (3,1,2); otherwise it runs along
                                    // 0–2, giving (0,1,2) and (2,3,0). Elements of other sizes
                                    // take the quad branch, and one with fewer than three nodes
                                    // throws there, so the catch returns null.
                                    if(elementNodes.Count == 3)
                                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[2]));
                                    else if (nodeLocations[0].DistanceTo(nodeLocations[2]) > nodeLocations[1].DistanceTo(nodeLocations[3]))
                                    {
                                        // div into 2 triangles            

                                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[3]));
                                        faces.Add(new Tuple<int, int, int>(elementNodes[3], elementNodes[1], elementNodes[2]));
                                    }
                                    else
                                    {
                                        // div into 2 triangles  
                                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[2]));
                                        faces.Add(new Tuple<int, int, int>(elementNodes[2], elementNodes[3], elementNodes[0]));
                                    }

                                   
                                }
                                result = new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(db, points), faces);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string exMessage = "Exception occurred in exporting entity geometry " + ex.Message;
                string id = entity.ObjectId.ToString();
                if(objectLog != null)
                {
                    objectLog.ExceptionMessage = exMessage;
                    if (!string.IsNullOrEmpty(objectLog.Handle))
                        id = objectLog.Handle;
                }
                Civil3DEvent.AddErrorEvent(id, exMessage);
            }
            return result;
        }

        /// <summary>
        /// Triangulates AutoCAD Face entities, each read as four vertices merged by location, with
        /// 1-based indices into the transformed point list. Any exception gives null.
        /// </summary>
        internal IfcTriangulatedFaceSet CreateTesselation(DatabaseIfc db, List<Face> autoCADfaces, Matrix3d transform)
        {
            IfcTriangulatedFaceSet result = null;
            try
            {
                List<Tuple<double, double, double>> points = new List<Tuple<double, double, double>>();
                List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();
                Common.PointDictionary pointDictionary = new Common.PointDictionary();
                foreach (Face face in autoCADfaces)
                {
                    List<int> elementNodes = new List<int>(4);
                    List<Point3d> nodeLocations = new List<Point3d>(4);
                    foreach (int i in Enumerable.Range(0, 4))
                    {
                        Point3d loc = face.GetVertexAt((short)i);
                        bool created = false;
                        nodeLocations.Add(loc);
                        int index = pointDictionary.CreateOrFind(loc, out created);
                        if (created)
                        {
                            Point3d ptFace = loc.TransformBy(transform);
                            points.Add(new Tuple<double, double, double>(ptFace.X, ptFace.Y, ptFace.Z));
                        }
                        elementNodes.Add(index + 1);
                    }

                    // A face whose fourth vertex repeats the first or the third is a triangle;
                    // vertices A, B, C, C give the single triangle (A, B, C). True quads use the
                    // same shorter-diagonal split as the mesh version.
                    if (elementNodes[0] == elementNodes[3] || elementNodes[2] == elementNodes[3])
                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[2]));
                    else if (nodeLocations[0].DistanceTo(nodeLocations[2]) > nodeLocations[1].DistanceTo(nodeLocations[3]))
                    {
                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[3]));
                        faces.Add(new Tuple<int, int, int>(elementNodes[3], elementNodes[1], elementNodes[2]));
                    }
                    else
                    {
                        // div into 2 triangles  
                        faces.Add(new Tuple<int, int, int>(elementNodes[0], elementNodes[1], elementNodes[2]));
                        faces.Add(new Tuple<int, int, int>(elementNodes[2], elementNodes[3], elementNodes[0]));
                    }
                }
                result = new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(db, points), faces);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Decides which unsupported entities go unreported. Hatches, text and curves other than 2D
        /// and 3D polylines return true and are not reported; polylines and every other type return
        /// false and are reported.
        /// </summary>
        private bool IsExportPrevented(DBObject dbObject)
        {
            if (dbObject is Hatch || dbObject is DBText)
                return true;
            if (dbObject is Curve)
            {
                if (dbObject is Polyline || dbObject is Polyline3d)
                    return false;
                return true;
            }
            return false;
        }

        #endregion
        #endregion
        #region conversion of nonspecialized spatial elements

        /// <summary>
        /// Convert AutoCAD entity to IfcElement.  
        /// </summary>
        internal IfcProduct convertAutoCADEntity(Entity entity, List<DBObject> objectCollection, IfcProduct host, NominatedMappings mapping, Common.Log.ObjectLogExport log)
        {
            // Collects tessellations from the exploded objects: block references through their
            // definitions, after which they are disposed, and solids directly; other objects are
            // ignored. With no tessellation, a bounding box from the entity's transformed extents
            // stands in. If even that fails, the product has no representation.
            IfcProduct result = null;

            try
            {
                ObjectProperties objectProperties = ExtractObjectProperties(entity, mapping, log, true);
                DatabaseIfc db = host.Database;
                List<IfcTriangulatedFaceSet> itfs = new List<IfcTriangulatedFaceSet>();
                Matrix3d m3d = objectProperties.GeometryTransformation();

                foreach (DBObject obj in objectCollection)
                {
                    BlockReference blockRef = obj as BlockReference;
                    if (blockRef != null)
                    {
                        List<IfcTriangulatedFaceSet> itfss = getGeometry(blockRef, db, m3d);
                        if (itfss != null && itfss.Count > 0)
                        {
                            itfs.AddRange(itfss);
                        }
                        blockRef.Dispose();
                    }
                    else
                    {
                        Solid3d solid = obj as Solid3d;
                        if (solid != null)
                        {
                            IfcTriangulatedFaceSet faceSet = CreateTesselation(db, solid, m3d, log);
                            if (faceSet != null)
                                itfs.Add(faceSet);
                        }
                    }
                }
                IfcLocalPlacement p = new IfcLocalPlacement(host.ObjectPlacement, db.Factory.XYPlanePlacement);

                IfcShapeRepresentation shape = null;
                if (itfs.Count > 0)
                {
                    IfcGeometricRepresentationContext con = db.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Body); 
                    shape = new IfcShapeRepresentation(con, itfs, IfcShapeRepresentation.ShapeRepresentationType.Tessellation);
                }
                else
                {
                    try
                    {
                        Extents3d ext = entity.GeometricExtents;
                        Point3d min = ext.MinPoint.TransformBy(m3d);
                        Point3d max = ext.MaxPoint.TransformBy(m3d);
                        // Each box dimension is at least twice the tolerance, so a flat entity
                        // with zero height still gets a height of 2 × tolerance.
                        double dTol = db.Tolerance * 2;
                        double w = Math.Max(max.X - min.X, dTol);
                        double d = Math.Max(max.Y - min.Y, dTol);
                        double h = Math.Max(max.Z - min.Z, dTol);
                        shape = new IfcShapeRepresentation(new IfcBoundingBox(new IfcCartesianPoint(db, min.X, min.Y, min.Z), w, d, h));
                    }
                    catch { }
                }

                IfcProductDefinitionShape representation = null;
                if (shape != null)
                    representation = new IfcProductDefinitionShape(shape);
                result = ConstructProduct(log, host, objectProperties, representation);                

                // A bridge structure's own GUID, when it parses, replaces the product's GlobalId,
                // and the log records the Civil GUID as the source.
                Autodesk.Civil.DatabaseServices.BridgeStructure bs = entity as Autodesk.Civil.DatabaseServices.BridgeStructure;
                if(bs != null)
                {
                    if(Guid.TryParse(bs.BridgeStructureGuid, out Guid bridgeGuid))
                    {
                        result.Guid = bridgeGuid;
                        log.SourceIfcGlobalId = Common.Log.GlobalIdSource.CivilGuid;
                    }
                }

                UpdateIfcObject(result, entity, objectProperties);
                log.LogObject(result);
                return result;
            }
            catch (Exception ex)
            {
                // The error names the product when one was built, otherwise the entity id; the
                // result, possibly null, is returned.
                if (result != null)
                    Civil3DEvent.AddErrorEvent(result, "Error exporing IfcElement " + ex.Message);
                else
                    Civil3DEvent.AddErrorEvent(entity.Id.ToString(), "Error exporing IfcElement " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Dynamic references use their dynamic block definition; others use their block
        /// definition.
        /// </summary>
        internal List<IfcTriangulatedFaceSet> getGeometry(BlockReference blockReference, DatabaseIfc db, Matrix3d transform)
        {
            BlockTableRecord btr = null;
            if(blockReference.IsDynamicBlock)
            {
                btr = Transaction.GetObject(blockReference.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }
            else
            {
                btr = Transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }
            return getGeometry(btr, blockReference, db, transform);
        }

        /// <summary>
        /// Reads every entity of the definition. Face entities together become one face set; nested
        /// block references recurse with their block transform appended; other entities are
        /// tessellated one by one and styled. ByBlock-coloured entities take their layer and style
        /// from the referencing block reference.
        /// </summary>
        internal List<IfcTriangulatedFaceSet> getGeometry(BlockTableRecord blockTableRecord, BlockReference blockReference, DatabaseIfc db, Matrix3d transform)
        {
            List<Entity> entities = new List<Entity>();
            List<Face> faces = new List<Face>();
            foreach (ObjectId id in blockTableRecord)
            {
                Entity entity = Transaction.GetObject(id, OpenMode.ForRead) as Entity;
                Face f = entity as Face;
                if (f != null)
                    faces.Add(f);
                else
                    entities.Add(entity);
            }

            List<IfcTriangulatedFaceSet> itfs = new List<IfcTriangulatedFaceSet>();
            if (faces.Count > 0)
            {
                IfcTriangulatedFaceSet itf = CreateTesselation(db, faces, transform);
                if (itf != null)
                    itfs.Add(itf);
            }
            
            foreach (Entity ent in entities)
            {
                BlockReference dbr = ent as BlockReference;
                IfcTriangulatedFaceSet itf = null;
                if (dbr != null)
                {
                    // The nested block's own transform is applied first, then the outer transform.
                    Matrix3d m3d = transform * dbr.BlockTransform;
                    List<IfcTriangulatedFaceSet> nestedItfs = getGeometry(dbr, db, m3d);
                    if (nestedItfs.Count > 0)
                        itfs.AddRange(nestedItfs);
                }
                else
                {
                    MultiViewBlockReference dMbr = ent as MultiViewBlockReference;
                    if (dMbr != null)
                    {
                        // Multi-view references recurse with the current transform unchanged.
                        List<IfcTriangulatedFaceSet> nestedItfs = getGeometry(dMbr, db, transform);
                        if (nestedItfs != null && nestedItfs.Count > 0)
                            itfs.AddRange(nestedItfs);
                    }
                    else
                    {
                        itf = getSingleGeometry(ent, db, transform);
                        if (itf != null)
                        {
                            itfs.Add(itf);
                            Entity eLayer = ent;
                            if (ent.Color.IsByBlock)
                                eLayer = blockReference;
                            AssignPresentationLayerAndStyle(new List<IfcRepresentationItem>() { itf }, eLayer);
                        }
                    }
                }

            }
            return itfs;
        }
        /// <summary>
        /// Converts a single entity into a triangle set according to its type. Solids and surfaces
        /// go through boundary representation meshing; SubD meshes and polyface meshes are built
        /// from their own vertex and face lists. Other types return null, and the first entity of
        /// each such type not excluded by IsExportPrevented raises one error event.
        /// </summary>
        internal IfcTriangulatedFaceSet getSingleGeometry(Entity entity, DatabaseIfc db, Matrix3d transform)
        {
            Transaction t = Transaction;
            Solid3d solid = entity as Solid3d;
            if (solid != null)
                return CreateTesselation(db, solid, transform, null);
            
            Autodesk.AutoCAD.DatabaseServices.Surface surface = entity as Autodesk.AutoCAD.DatabaseServices.Surface;
            if (surface != null)
                return CreateTesselation(db, surface, transform, null);

            SubDMesh subD = entity as SubDMesh;
            if (subD != null)
            {

                List<Point3d> points = new List<Point3d>();
                foreach (Point3d pt in subD.Vertices)
                {
                    Point3d nc = pt.TransformBy(transform);
                    points.Add(nc);
                }
                IfcCartesianPointList3D pl = new IfcCartesianPointList3D(db, points.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
                
                // Edges are read as consecutive vertex pairs into EdgeWrapper entries.
                List<EdgeWrapper> edges = new List<EdgeWrapper>();
                int[] edgeArray = subD.EdgeArray.ToArray();
                int edgeCount = edgeArray.Length;
                int index = 0;
                for (int i = 0; i < edgeCount; i += 2)
                {
                    edges.Add(new EdgeWrapper(index++, edgeArray[i], edgeArray[i + 1]));
                }
                // FaceArray stores each face as a vertex count followed by that many 0-based
                // vertex indices. For [3,0,1,2,4,2,3,4,5], this gives triangle (1,2,3), then quad
                // 3,4,5,6 split into (3,4,6) and (6,4,5). Faces with other counts are reported and
                // skipped, and the loop still advances by count + 1.
                int[] faceArray = subD.FaceArray.ToArray();
                int vc = faceArray.Length;
                List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();

                int nbEdgeVertex = 0;
                for (int i = 0; i < vc; i += nbEdgeVertex + 1)
                {
                    nbEdgeVertex = faceArray[i];

                    List<int> vertice = new List<int>();
                    for (int i2 = 0; i2 < nbEdgeVertex; i2++)
                    {
                        int vertexIndex = faceArray[i2 + i + 1];
                        vertice.Add(vertexIndex + 1);
                    }
                    if (nbEdgeVertex == 3)
                    {
                        faces.Add(new Tuple<int, int, int>(vertice[0], vertice[1], vertice[2]));
                    }
                    else if(nbEdgeVertex == 4)
                    {
                        faces.Add(new Tuple<int, int, int>(vertice[0], vertice[1], vertice[3]));
                        faces.Add(new Tuple<int, int, int>(vertice[3], vertice[1], vertice[2]));
                    }
                    else
                    {
                        ObjectId id = entity.ObjectId;
                        Civil3DEvent.AddErrorEvent(id.ToString(), "SubDMesh with face with edge count not 3 or 4");
                    }
                }
                return new IfcTriangulatedFaceSet(pl, faces);
            }

            PolyFaceMesh polyMesh = entity as PolyFaceMesh;
            if(polyMesh != null)
            {
                List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();
                List<Point3d> points = new List<Point3d>();
                // Vertices and face records are visited in stored order; face record indices are
                // 1-based into those vertices, so they are used as they are.
                foreach (ObjectId obj in polyMesh)
                {
                    DBObject dbo = t.GetObject(obj, OpenMode.ForRead);
                    PolyFaceMeshVertex pm = dbo as PolyFaceMeshVertex;
                    if(pm != null)
                    {
                        Point3d pt = pm.Position.TransformBy(transform);
                        points.Add(pt);
                    }
                    else
                    {
                        FaceRecord fr = dbo as FaceRecord;
                        if(fr != null)
                        {
                            List<short> indices = new List<short>();
                            for (short i = 0; i < 4; i++)
                            {
                                // A zero index marks an unused corner and is dropped; a negative
                                // index marks a hidden edge, so its absolute value is taken.
                                short v = fr.GetVertexAt(i);
                                if (v != 0)
                                {
                                    v = Math.Abs(v);
                                    indices.Add(v);
                                }
                            }
                            // Three indices, or four with the last repeating the third, make a
                            // triangle; other quads are fanned into (0,1,2) and (0,2,3).
                            if (indices.Count == 3 || indices[3] == indices[2])
                            {
                                faces.Add(new Tuple<int, int, int>(indices[0], indices[1], indices[2]));
                            }
                            else
                            {
                                faces.Add(new Tuple<int, int, int>(indices[0], indices[1], indices[2]));
                                faces.Add(new Tuple<int, int, int>(indices[0], indices[2], indices[3]));
                            }
                        }
                    }
                }
                // Only a mesh with both vertices and faces returns a face set; otherwise null is
                // returned.
                if (points.Count > 0 && faces.Count > 0)
                {
                    return new IfcTriangulatedFaceSet(new IfcCartesianPointList3D(db, points.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z))), faces);
                }
            }
            else
            {
                if (!IsExportPrevented(entity))
                {
                    string geomType = entity.GetType().Name;
                    if (mGeometryTypesNotSupported.Add(geomType))
                        Civil3DEvent.AddErrorEvent(geomType, "Unsupported Geometry entity for export " + geomType);
                }
            }
            return null;
        }
        /// <summary>
        /// Extracts the properties of a drawing object.  
        /// </summary>
        internal ObjectProperties ExtractObjectProperties(DBObject obj, NominatedMappings mapping, Common.Log.ObjectLogExport log, bool extractIdentity = true)
        {
            // Builds ObjectProperties from the drawing database, the export transaction, the
            // property set definitions and the log, then extracts from obj, reading identity data
            // when extractIdentity is true.
            ObjectProperties objectProperties = new ObjectProperties(CivilDatabase, Transaction, mDictionaryPropertySetDefinitions, log);
            objectProperties.extract(obj, extractIdentity, this);
            return objectProperties;
        }
        /// <summary>
        /// Saves GlobalIds by default.
        /// </summary>
        internal void UpdateIfcObject(IfcObject objectIfc, Entity entity, ObjectProperties objectProperties)
        {
            UpdateIfcObject(objectIfc, entity, objectProperties, true);
        }
        /// <summary>
        /// Enriches an exported object from its drawing entity and extracted properties. It first
        /// adds entity-derived data: names, part data, point values, tag, hyperlinks, material,
        /// layer and style. It then merges the extracted values and attributes, reconciles
        /// GlobalIds with a writable drawing, and finally creates the property sets and pay item
        /// sets.
        /// </summary>
        internal void UpdateIfcObject(IfcObject objectIfc, Entity entity, ObjectProperties objectProperties, bool saveGlobalId)
        {
            IfcProduct product = objectIfc as IfcProduct;
            DatabaseIfc db = objectIfc.Database;
            CogoPoint cp = entity as CogoPoint;
            PropertyDictionary propsCivil3D = new PropertyDictionary();
            if (entity != null)
            {
                Autodesk.Civil.DatabaseServices.Entity civilEntity = entity as Autodesk.Civil.DatabaseServices.Entity;
                if (civilEntity != null)
                {
                    // Names and descriptions are filled only when empty, so names set by the
                    // caller take precedence.
                    if (string.IsNullOrEmpty(objectIfc.Name))
                        objectIfc.Name = civilEntity.Name;
                    if (string.IsNullOrEmpty(objectIfc.Description))
                        objectIfc.Description = civilEntity.Description;

                    if(product != null)
                    {
                        Part partEntity = entity as Part;
                        if (partEntity != null)
                        {
                            try
                            {
                                // Type product failures are swallowed, so part data properties are
                                // still collected.
                                IfcTypeProduct typeProduct = createOrFindTypeProduct(partEntity.PartFamilyId, product);
                                if (typeProduct != null)
                                    product.setRelatingType(typeProduct);
                            }
                            catch { }

                            CreatePartDataProperties(partEntity, db, propsCivil3D);
                        }
                        else
                        {
                            PressurePart pPart = entity as PressurePart;
                            if (pPart != null)
                            {
                                // Pressure part data is emitted under a "Part Data" label with no
                                // unit.
                                PressureNetworkPartData pnd = pPart.PartData;
                                if (pnd != null)
                                {
                                    string kvpOuterLabel = "Part Data";
                                    foreach (uint propId in pnd.GetAllPropertyIds())
                                    {
                                        PressurePartProperty ppp = pnd.GetProperty(propId);
                                        string propName = ppp.DisplayName;
                                        object propValue = ppp.Value;
                                        string propUnit = "";
                                        Common.PropertyCivil3D propC3D = Common.PropertyCivil3D.createProperty(Common.PropertySource.PartData, kvpOuterLabel, propName, db, propValue, propUnit);
                                        if (propC3D != null) propsCivil3D.Add(propC3D);
                                    }
                                }

                            }
                        }
                    }
                }
                if (cp != null)
                {
                    // Every UDP of every point classification is checked. String values count only
                    // when non-empty; boolean, integer, double and enumeration values are always
                    // added, and other UDP kinds are skipped. Doubles become a length for
                    // Distance, an area for Area and a plain real otherwise.
                    foreach (UDPClassification classification in CivilDocument.PointUDPClassifications)
                    {
                        foreach (UDP udp in classification.UDPs)
                        {
                            if (udp != null)
                            {
                                string name = udp.Name;
                                IfcValue value = null;
                                UDPString udps = udp as UDPString;
                                if (udps != null)
                                {
                                    string sv = cp.GetUDPValue(udps);
                                    if(!string.IsNullOrEmpty(sv))
                                        value = new IfcLabel(sv);
                                }
                                else
                                {
                                    UDPBoolean udpb = udp as UDPBoolean;
                                    if (udpb != null)
									{
										value = new IfcBoolean(cp.GetUDPValue(udpb));
                                    }
                                    else
                                    {
                                        UDPInteger udpi = udp as UDPInteger;
                                        if (udpi != null)
										{
											value = new IfcInteger(cp.GetUDPValue(udpi));
                                        }
                                        else
                                        {
                                            UDPDouble udpd = udp as UDPDouble;
                                            if (udpd != null)
                                            {
                                                double dValue = cp.GetUDPValue(udpd);
                                                if(udpd.DataType == AttributeTypeInfoDoubleDataType.Distance)
                                                    value = new IfcLengthMeasure(dValue);
                                                else if (udpd.DataType == AttributeTypeInfoDoubleDataType.Area)
                                                    value = new IfcAreaMeasure(dValue);
                                                else
                                                    value = new IfcReal(dValue);
                                            }
                                            else
                                            {
                                                UDPEnumeration udpe = udp as UDPEnumeration;
                                                if (udpe != null)
                                                {
                                                    value = new IfcLabel(cp.GetUDPValue(udpe));
                                                }
                                            }
                                        }
                                    }
                                }
                                if(value != null)
                                {
                                    Common.PropertyCivil3D pCiv3D = new Common.PropertyCivil3D(Common.PropertySource.UserDefined, name, classification.Name, value);
                                    propsCivil3D.Add(pCiv3D);
                                }
                            }
                        }
                    }

                }

                // Elements are tagged with the entity's handle string.
                IfcElement ifcElement = objectIfc as IfcElement;
                if (ifcElement != null)
                    ifcElement.Tag = Civil3DUtils.HandleToString(entity);
                // Reflected Civil entity properties are added only when enabled in configuration.
                if (Configuration.Export.ExportPropertiesFromCivilEntityProperties)
                {
                    foreach (Common.PropertyCivil3D pCiv3D in CreateElementProperties(entity, db))
                    {
                        propsCivil3D.Add(pCiv3D);
                    }
                }
                CreateHyperlinkProperties(entity, objectIfc);
                if (product != null)
                {
                    if (Configuration.Export.ExportMaterials)
                        AssociateMaterial(product, entity);
                    AssignPresentationLayerAndStyle(product, entity);
                }
            }
            if (objectProperties != null)
            {
                // Extracted property lists join the same dictionary, and extracted attributes
                // overwrite any attributes with the same key.
                foreach (List<PropertyCivil3D> lsProps in objectProperties.mProperties.Values)
                {
                    foreach (PropertyCivil3D prop in lsProps)
                        propsCivil3D.Add(prop);
                }
                foreach (KeyValuePair<ElementAttribute, string> kvp in objectProperties.mProperties.mAttributes)
                {
                    propsCivil3D.mAttributes[kvp.Key] = kvp.Value;
                }

                // GlobalIds are reconciled with the drawing only for entity-backed objects in a
                // writable document.
                if (entity != null && !Document.IsReadOnly)
                {

                    if (saveGlobalId)
                    {
                        // An object without a stored GlobalId adopts the one generated for the IFC
                        // object, recorded as generated and stored. An object with a stored id
                        // gets it applied, unless that id is already taken in the IFC model.
                        if (string.IsNullOrEmpty(objectProperties.GlobalId))
                        {
                            objectProperties.GlobalId = objectIfc.GlobalId;
                            objectProperties.mLog.SourceIfcGlobalId = Common.Log.GlobalIdSource.GeneratedAndStored;
                        }
                        else
                        {
                            UpdateObjectIfcGlobalId(objectIfc, objectProperties.GlobalId);
                        }
                    }
                    // The caller's saveGlobalId flag is passed on to UpdateObject.
                    objectProperties.UpdateObject(objectIfc, entity, this, saveGlobalId, false);
                }
            }

            // Property sets are created last, after every source of properties has been merged.
            CreatePropertySets(objectIfc, propsCivil3D);
            CreatePayItemPropertySets(objectIfc, entity);
        }


        /// <summary>
        /// Applies a GlobalId only if no object in the IFC database already has it; otherwise the
        /// existing id stays and false is returned. Of two drawing objects carrying the same stored
        /// id, the second therefore keeps its generated id.
        /// </summary>
        internal bool UpdateObjectIfcGlobalId(IfcRoot obj, string globalId)
        { 
            if(obj.Database[globalId] != null)
                return false;
            obj.GlobalId = globalId;
            return true;
        }
        /// <summary>
        /// Works like UpdateObjectIfcGlobalId, and on success also marks the log source as
        /// Deterministic.
        /// </summary>
        internal bool UpdateObjectIfcGlobalIdDeterministic(IfcRoot obj, string globalId, Common.Log.ObjectLogExport log)
        {
            if(UpdateObjectIfcGlobalId(obj, globalId))
            {
                if(log != null)
                {
                    log.SourceIfcGlobalId = Common.Log.GlobalIdSource.Deterministic;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the IFC host for a folder by walking up the folder tree. A null folder or host, or
        /// an unreadable folder or name, returns the nominated host; a folder id or name seen
        /// before returns the cached product. A product is built only when the folder's name
        /// mapping reports ExcludedForExport and gives a non-empty IFC class; otherwise the
        /// parent's host is returned and the folder adds no level.
        /// </summary>
        internal IfcProduct HostByFolderId(ObjectId folderId, IfcProduct nominatedHost, Common.Log.CollectionEntities hostLog)
        {
            if (folderId == ObjectId.Null || nominatedHost == null)
                return nominatedHost;
            if (mDictionaryFolderProducts.TryGetValue(folderId, out IfcProduct existing))
                return existing;
            Folder ifcParentFolder = Transaction.GetObject(folderId, OpenMode.ForRead) as Folder;
            if (ifcParentFolder == null)
                return nominatedHost;
            string folderName = "";
            try
            {
                folderName = ifcParentFolder.Name;
            }
            catch
            {
                return nominatedHost;
            }
            if (mDictionaryFolderNames.TryGetValue(folderName, out IfcProduct result))
                return result;
            
            ObjectId folderParentId = ifcParentFolder.GetParent();
            // Ancestors are resolved first, so the folder's product is created under its parent's
            // host.
            IfcProduct parentHost = HostByFolderId(folderParentId, nominatedHost, hostLog);
            NominatedMappings nm = MappingExport.GetFolderNameMapping(folderName);
            if(nm != null && nm.ExcludedForExport())
            {
                string ifcEntityName = nm.mNominatedMapping.IfcExportAs("");
                if(!string.IsNullOrEmpty(ifcEntityName))
                {
#pragma warning disable 168
                    DatabaseIfc db = nominatedHost.Database;
#pragma warning restore 168
                    Common.Log.ObjectLogExport objectLog = hostLog.AddEntity(null, ifcEntityName);
                    ObjectProperties objectProperties = new ObjectProperties(this, nm, objectLog, new CoordinateSystem3d(ProjectBasePoint, Vector3d.XAxis, Vector3d.YAxis));
                    IfcProduct product = ConstructProduct(objectLog, parentHost, objectProperties, null);
                    if(product != null)
                    {
                        product.Name = folderName;
                        // The GlobalId is hashed from the folder name, so the same folder name
                        // gives the same id in every export, unless another object already holds
                        // that id.
                        UpdateObjectIfcGlobalIdDeterministic(product, ParserIfc.HashGlobalID(product.Name), objectLog);
                        mDictionaryFolderProducts[folderId] = product;
                        mDictionaryFolderNames[folderName] = product;
                        return product;
                    }
                }
            }
            return parentHost;
        }

        /// <summary>
        /// Creates or reuses the type product for a part family, using the class of the product
        /// passed in. Families of type Other give null and are not cached, so they are read again
        /// each time.
        /// </summary>
        private IfcTypeProduct createOrFindTypeProduct(ObjectId partFamilyId, IfcProduct ifcProduct)
        {
            if (partFamilyId == ObjectId.Null)
                return null;
            DatabaseIfc db = ifcProduct.Database;
            IfcTypeProduct result = null;
            if (mDictionaryProductTypes.TryGetValue(partFamilyId, out var existing))
                return existing;

            PartFamily partFamily = Transaction.GetObject(partFamilyId, OpenMode.ForWrite) as PartFamily;
            if (partFamily == null)
                return null;
            PartType partFamilyType = partFamily.PartType;
            if (partFamilyType == PartType.Other) return null;

            result = IfcTypeProduct.ConstructType(db, ifcProduct.StepClassName, partFamily.Name);
            result.Description = partFamily.Description;
            db.Project.AddDeclared(result);
            mDictionaryProductTypes[partFamilyId] = result;

            try
            {
                Guid guid = new Guid(partFamily.GUID);
                // The family GUID, when it parses, becomes the type's GlobalId if that id is not
                // already taken; a parse failure leaves the generated id.
                UpdateObjectIfcGlobalId(result, ParserIfc.EncodeGuid(guid));
            }
            catch { }

            PropertyDictionary properties = new PropertyDictionary();
            SizeFilterRecord filterRecord = new SizeFilterRecord(partFamily);
            string kvpOuterLabel = "Part Data";

            // Size filter parameters at index 0 of each part context become type properties. Pipe
            // contexts apply only to pipe families, Struct contexts are skipped, and a context
            // that throws is ignored.
            foreach (PartContextType context in Enum.GetValues(typeof(PartContextType)))
            {
                string sContext = context.ToString();
                if (sContext.StartsWith("Pipe") && partFamilyType != PartType.Pipe)
                    continue;
                if (sContext.StartsWith("Struct"))
                    continue;

                try
                {
                    SizeFilterField sizeFilterF = filterRecord.GetParamByContextAndIndex(context, 0);
                    if (sizeFilterF != null)
                    {
                        string name = sizeFilterF.Description;
                        object value = sizeFilterF.Value;
                        string unit = sizeFilterF.Units;
                        Common.PropertyCivil3D propC3D = Common.PropertyCivil3D.createProperty(Common.PropertySource.PartData, kvpOuterLabel, name, db, value, unit);
                        if (propC3D != null) properties.Add(propC3D);
                    }
                }
                catch { }
            }
            CreatePropertySets(result, properties);

            return result;
        }

        #endregion
        #region Metadata conversion
        /// <summary>
        /// Gathers the entity's pay item ids into one list property in a "PayItem" set; no ids, or
        /// an error, creates nothing.
        /// </summary>
        internal void CreatePayItemPropertySets(IfcObjectDefinition objectIfc, Entity entity)
        {
            if (entity == null)
                return;
            try
            {
                StringCollection payItems = QTOUtility.GetPayItemIds(entity.ObjectId);
                if (payItems == null)
                    return;
                List<IfcLabel> payItemLabels = new List<IfcLabel>();
                foreach (string payItem in payItems)
                {
                    payItemLabels.Add(new IfcLabel(payItem));
                }
                if (payItemLabels.Count > 0)
                {
                    IfcPropertyListValue propertyValue = new IfcPropertyListValue(objectIfc.Database, "PayItem", payItemLabels);
                    new IfcPropertySet(objectIfc, "PayItem", propertyValue);
                }
            }
            catch { }
        }
        /// <summary>
        /// Attributes are set first. Then either every template gets a chance to build its set from
        /// the dictionary or, with no templates loaded, the dictionary builds its own sets.
        /// </summary>
        internal void CreatePropertySets(IfcObjectDefinition objectIfc, PropertyDictionary properties)
        {
            properties.SetAttributes(objectIfc, this);
        
            if (PropertySetTemplates.Count == 0)
            {
                properties.CreatePropertySets(objectIfc, this);
                return;
            }
            foreach(PropertySetTemplateWrapper template in PropertySetTemplates)
            {
                template.TryCreatePropertySet(objectIfc, properties);
            }
        }

        /// <summary>
        /// Project properties combine drawing summary data with the "Project" rows imported from
        /// CSV, then use the project template list with the same fallback as CreatePropertySets.
        /// </summary>
        internal void CreateProjectPropertySets(IfcProject project)
        {

            PropertyDictionary properties = DrawingPropertiesToDictionary();
            properties.ImportPropertiesFromCSV(this, "Project", project.Database);
            properties.SetAttributes(project, this);
            if (PropertySetTemplatesProject.Count == 0)
            {
                properties.CreatePropertySets(project, this);
                return;
            }
            foreach (PropertySetTemplateWrapper template in PropertySetTemplatesProject)
            {
                template.TryCreatePropertySet(project, properties);
            }
        }
        /// <summary>
        /// Drawing summary fields with text go into "Summary". Custom properties with non-empty
        /// text go into "Custom_Properties", except keys starting with IfcProject_ or IfcFacility_.
        /// A custom value that fails to convert is skipped.
        /// </summary>
        private PropertyDictionary DrawingPropertiesToDictionary()
        {
            string setName = "Summary";

            Database db = CivilDatabase;
            PropertyDictionary propertyDictionary = new PropertyDictionary();
            DatabaseSummaryInfo dsi = db.SummaryInfo;

            if (!string.IsNullOrEmpty(dsi.Title))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "Title", setName, new IfcLabel(dsi.Title)));

            if (!string.IsNullOrEmpty(dsi.Subject))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "Subject", setName, new IfcLabel(dsi.Subject)));

            if (!string.IsNullOrEmpty(dsi.Author))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "Author", setName, new IfcLabel(dsi.Author)));

            if (!string.IsNullOrEmpty(dsi.Keywords))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "Keywords", setName, new IfcLabel(dsi.Keywords)));

            if (!string.IsNullOrEmpty(dsi.Comments))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "Comments", setName, new IfcLabel(dsi.Comments)));

            if (!string.IsNullOrEmpty(dsi.HyperlinkBase))
                propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, "HyperlinkBase", setName, new IfcLabel(dsi.HyperlinkBase)));

            setName = "Custom_Properties";

            DatabaseSummaryInfoBuilder dsib = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
            System.Collections.IDictionary customProperties = dsib.CustomPropertyTable;
            foreach (string key in customProperties.Keys)
            {
                if (key.StartsWith("IfcProject_") || key.StartsWith("IfcFacility_"))
                    continue;
                try
                {
                    string txt = customProperties[key].ToString();
                    if (!string.IsNullOrEmpty(txt))
                        propertyDictionary.Add(new PropertyCivil3D(PropertySource.DrawingProperties, key, setName, new IfcLabel(txt)));
                }
                catch { }
            }
            return propertyDictionary;
        }
        /// <summary>
        /// Every part data field becomes a "Part Data" property with its units; failing fields are
        /// skipped one by one.
        /// </summary>
        private void CreatePartDataProperties(Part part, DatabaseIfc db, PropertyDictionary properties)
        {
            PartDataField[] fields = part.PartData.GetAllDataFields();
            string kvpOuterLabel = "Part Data";
            foreach (PartDataField field in fields)
            {
                try
                {
                    string name = field.Description;
                    object value = field.Value;
                    string unit = field.Units;
                    Common.PropertyCivil3D propC3D = Common.PropertyCivil3D.createProperty(Common.PropertySource.PartData, kvpOuterLabel, name, db, value, unit);
                    if (propC3D != null) properties.Add(propC3D);
                }
                catch { }
            }
        }
        /// <summary>
        /// Only properties that the template factory converts to a non-null value are returned.
        /// </summary>
        private List<PropertyCivil3D> CreateElementProperties(Entity entity, DatabaseIfc db)
        {
            List<PropertyCivil3D> properties = new List<PropertyCivil3D>();
            foreach (System.Reflection.PropertyInfo prop in mPropertyTemplateFactory.IdentifyProperties(entity))
            {
                PropertyCivil3D p = mPropertyTemplateFactory.convert(entity, prop);
                if (p != null)
                    properties.Add(p);
            }
            return properties;
        }
        /// <summary>
        /// Loads property set templates and property mapping CSVs. Templates come from the mapping
        /// configuration identified from the drawing and IFC paths, and from each configured
        /// template file: IFC files contribute the templates declared on their project, JSON files
        /// their converted mappings. Templates with the same name merge into the first one; those
        /// for IfcProject go to the project list. The mapping CSVs then deactivate properties or
        /// add source definitions.
        /// </summary>
        private void InitializePropertyDefinitions(string dwgPath, string ifcFilePath, Common.Log.ExportLog log)
        {
            InfraIfcExportPropertyMapping initPropertyMapping = InfraIfcExportPropertyMapping.IdentifyConfig(dwgPath, ifcFilePath, false);

            List<IfcPropertySetTemplate> lsPropertyTemplates = initPropertyMapping.convertToIfcTemplates();
            List<string> mappingCsvPaths = new List<string>();
            // Configured mapping paths are resolved against the IFC path, and missing files are
            // logged as errors. The raw configured paths and a .csv beside each candidate source
            // file are added too; every candidate is checked for existence again before it is
            // read.
            foreach (string path in Configuration.Export.PropertyManagementPaths)
            {
                string csvfile = BaseFactory.AbsolutePath(path, ifcFilePath);
                if (!File.Exists(csvfile))
                {
                    string msg = "Property Mapping File not found at " + csvfile;
                    log.Errors.Add(msg);
                    Civil3DEvent.AddErrorEvent(csvfile, "Property Mapping File not found at " + csvfile);
                }
                else
                {
                    mappingCsvPaths.Add(csvfile);
                }
            }
            mappingCsvPaths.AddRange(Configuration.Export.PropertyManagementPaths);
            foreach (string path in initPropertyMapping.mCandidateSourceFilePaths)
            {
                string csv = Path.GetFileNameWithoutExtension(path);
                string dir = Path.GetDirectoryName(path);
                mappingCsvPaths.Add(Path.Combine(dir, csv + ".csv"));
            }

            foreach (string path in Configuration.Export.PropertyTemplatePaths)
            {
                try
                {
                    string sAbs = BaseFactory.AbsolutePath(path, ifcFilePath);
                    if (!File.Exists(sAbs))
                    {
                        string msg = "Property Template File not found at " + sAbs;
                        log.Errors.Add(msg);
                        Civil3DEvent.AddErrorEvent(sAbs, msg);
                        continue;
                    }
                    
                    log.ExportConfiguration.PropertyTemplateSources.Add(sAbs);

                    string fileExt = Path.GetExtension(path).ToLower();
                    // The test uses Contains, so any extension with "ifc" in it is read as an IFC
                    // file.
                    if (fileExt.Contains("ifc"))
                    {
                        DatabaseIfc dbTemplates = new DatabaseIfc(sAbs);
                        foreach (IfcPropertySetTemplate ps in from r in dbTemplates.Project.Declares
                                                              from d in r.RelatedDefinitions.OfType<IfcPropertySetTemplate>()
                                                              select d)
                        {
                            lsPropertyTemplates.Add(ps);
                        }
                    }
                    else if (fileExt.Contains("json"))
                    {
                        InfraIfcExportPropertyMapping propTemplates = new InfraIfcExportPropertyMapping(sAbs, false);
                        lsPropertyTemplates.AddRange(propTemplates.convertToIfcTemplates());
                    }
                    else
                    {
                        Civil3DEvent.AddErrorEvent(path, "Unrecognized Property Template File at " + path);
                    }
                }
                catch (Exception ex)
                {
                    Civil3DEvent.AddErrorEvent(path, "Error reading Property Template File at " + path + " " + ex.Message);
                }
            }
            Dictionary<string, PropertySetTemplateWrapper> lookUpPropertySetTemplates = new Dictionary<string, PropertySetTemplateWrapper>();
            foreach (IfcPropertySetTemplate template in lsPropertyTemplates)
            {
                // A later template with a known name is absorbed into the first wrapper and never
                // creates a second list entry.
                if(lookUpPropertySetTemplates.TryGetValue(template.Name, out var wrapperTemplate))
                {
                     wrapperTemplate.Absorb(template);
                    continue;
                }
                PropertySetTemplateWrapper psw = new PropertySetTemplateWrapper(template);
                if (string.Compare(template.ApplicableEntity, "IfcProject", true) == 0)
                {
                    PropertySetTemplatesProject.Add(psw);
                }
                else
                {
                    PropertySetTemplates.Add(psw);
                }
                lookUpPropertySetTemplates[template.Name] = psw;
            }
            foreach (string mappingCsv in mappingCsvPaths.Distinct())
            {
                if (File.Exists(mappingCsv))
                {
                    log.ExportConfiguration.PropertyMappingSources.Add(mappingCsv);
                    try
                    {
                        TextFieldParser parser = new TextFieldParser(mappingCsv);
                        parser.TextFieldType = FieldType.Delimited;
                        parser.SetDelimiters(",");
                        // skip header
                        parser.ReadFields();
                        // A row needs at least a set, a property and an active flag. Only a value
                        // that parses as false deactivates; true or an unparsable value leaves the
                        // property as it was. With six or more fields, fields four to six add a
                        // source definition. Example: "Pset_A,Width,false" deactivates Width in
                        // Pset_A. Unknown sets or properties, and row errors, are ignored.
                        while (!parser.EndOfData)
                        {
                            string[] values = parser.ReadFields();
                            if(values.Length >= 3)
                            {
                                try
                                {
                                    string setName = values[0];
                                    string propertyName = values[1];
                                    if (lookUpPropertySetTemplates.TryGetValue(setName, out var psw))
                                    {
                                        if (psw.mHasPropertyTemplates.TryGetValue(propertyName, out var propertyTemplate))
                                        {
                                            if (bool.TryParse(values[2], out bool active))
                                            {
                                                if (!active)
                                                    propertyTemplate.mActive = active;
                                            }
                                            if (values.Length > 5)
                                            {
                                                string source = values[3];
                                                string sourceProperty = values[4];
                                                string sourceIfc = values[5];
                                                propertyTemplate.mCivil3DPropertySourceDefinitions.Add(new PropertySourceDefinition(source, sourceProperty, sourceIfc));
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        parser.Close();
                    }
                    catch (Exception ex)
                    {
                        Civil3DEvent.AddErrorEvent(mappingCsv, "Error reading Property Mapping File at " + mappingCsv + " " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Turns a list definition into an IfcPropertyEnumeration of its item names, cached per
        /// list. A null id or an empty list gives null, and an empty list is not cached.
        /// </summary>
        internal IfcPropertyEnumeration GetPropertyEnumeration(ObjectId listId, DatabaseIfc db)
        {
            if(listId == ObjectId.Null)
                return null;

            if (mPropertyEnumerations.TryGetValue(listId, out var pe))
                return pe;
            
            Transaction t = Transaction;
            ListDefinition ld = t.GetObject(listId, OpenMode.ForRead) as ListDefinition;
            ObjectIdCollection oic = ld.GetListItems();
            List<IfcLabel> values = new List<IfcLabel>();
            foreach(ObjectId id in oic)
            {
                ListItem li = t.GetObject(id, OpenMode.ForRead) as ListItem;
                values.Add(new IfcLabel(li.Name));
            }
            if(values.Count > 0)
            {
                IfcPropertyEnumeration enumeration = new IfcPropertyEnumeration(db, ld.Name, values);
                mPropertyEnumerations[listId] = enumeration;
                return enumeration;
            }
            return null;
        
        }
        /// <summary>
        /// Derives deterministic GlobalIds: the set's from the hash of the object's GlobalId plus
        /// the set name, and the relationship's from the set's GlobalId plus "DefinesOccurrence",
        /// only when exactly one relationship exists. A collision leaves the generated id in place.
        /// </summary>
        private void SetPropertySetGlobalIds(IfcPropertySet propertySet, IfcObjectDefinition ifcObjectDefinition)
        {
            UpdateObjectIfcGlobalIdDeterministic(propertySet, ParserIfc.HashGlobalID(ifcObjectDefinition.GlobalId + propertySet.Name), null);
            if (propertySet.DefinesOccurrence.Count == 1)
            {
                IfcRelDefinesByProperties relDefinition = propertySet.DefinesOccurrence.FirstOrDefault();
                if (relDefinition != null)
                {
                    UpdateObjectIfcGlobalIdDeterministic(relDefinition, ParserIfc.HashGlobalID(propertySet.GlobalId + @"DefinesOccurrence"), null);
                }
            }
        }

        /// <summary>
        /// Each hyperlink with a non-empty URL becomes a URI property named by its description, and
        /// a repeated description keeps only the first link. For example, two links both described
        /// as "Spec" export just the first. The set is created only when at least one link
        /// qualifies.
        /// </summary>
        private void CreateHyperlinkProperties(Entity entity, IfcObject ifcObject)
        {
            DatabaseIfc db = ifcObject.Database;
            List<IfcPropertySingleValue> lh = new List<IfcPropertySingleValue>();
            HashSet<string> descriptions = new HashSet<string>();
            foreach (HyperLink hl in entity.Hyperlinks)
            {
                string url = hl.Name;
                if (string.IsNullOrEmpty(url))
                    continue;
                if (!descriptions.Add(hl.Description))
                    continue;
                IfcPropertySingleValue pv = new IfcPropertySingleValue(db, hl.Description, new IfcURIReference(url));
                lh.Add(pv);
            }
            if (lh.Count > 0)
            {
                IfcPropertySet propertySet = new IfcPropertySet(ifcObject, "Hyperlinks", lh);
                SetPropertySetGlobalIds(propertySet, ifcObject);
            }
        }

        /// <summary>
        /// Material names equal to ByLayer, in any case, or empty are skipped. Otherwise one
        /// IfcMaterial per name is shared and associated with the product.
        /// </summary>
        private void AssociateMaterial(IfcProduct product, Entity entity)
        {
            string materialName = entity.Material;
            if (string.Compare(materialName, "ByLayer", true) == 0)
                return;
            if (!string.IsNullOrEmpty(materialName))
            {
                IfcMaterial material = null;
                if (!mDictionaryMaterials.TryGetValue(materialName, out material))
                {
                    material = new IfcMaterial(product.Database, materialName);
                    mDictionaryMaterials[materialName] = material;
                }
                material.Associate(product);
            }
        }

        /// <summary>
        /// Shares the name cache with AssociateMaterial; the description is set only when this
        /// method creates the material, not when AssociateMaterial did.
        /// </summary>
        internal IfcMaterial CreateOrFindMaterial(DatabaseIfc db, Material material)
        {
            string name = material.Name;
            if (string.IsNullOrEmpty(name))
                return null;
            if (mDictionaryMaterials.TryGetValue(name, out IfcMaterial result))
                return result;

            result = new IfcMaterial(db, name)
            {
                Description = material.Description
            };
            mDictionaryMaterials[name] = result;
            return result;
        }
        #endregion
        #region Classifications, presentational appearances and styles
        /// <summary>
        /// Creates the root classification once and associates it with the project on that first
        /// call.
        /// </summary>
        private IfcClassification Civil3dClassification(DatabaseIfc db)
        {
            if(mClassificationCivil3D == null)
            {
                mClassificationCivil3D = new IfcClassification(db, "Civil 3D");
                new IfcRelAssociatesClassification(mClassificationCivil3D, db.Project);
            }
            return mClassificationCivil3D;
        }
        internal IfcClassificationReference StylesClassification(DatabaseIfc db)
        {
            if(mClassificationCivil3DStyles == null)
            {
                Civil3dClassification(db);
                mClassificationCivil3DStyles = new IfcClassificationReference(mClassificationCivil3D)
                {
                    Name = "Civil 3D Styles"
                };
            }
            return mClassificationCivil3DStyles;
        }
        private IfcClassificationReference CodesClassification(DatabaseIfc db)
        {
            if (mClassificationCivil3DCodes == null)
            {
                Civil3dClassification(db);
                mClassificationCivil3DCodes = new IfcClassificationReference(mClassificationCivil3D)
                {
                    Name = "Civil 3D Codes"
                };
            }
            return mClassificationCivil3DCodes;
        }
        /// <summary>
        /// Reuses the child reference whose identification matches code, found without recursion,
        /// or adds a new one; Links and FeatureLines follow the same pattern.
        /// </summary>
        internal IfcClassificationReference CodesShapeClassification(DatabaseIfc db, string code)
        {
            if(mClassificationCivil3DCodesShapes == null)
            {
                IfcClassificationReference codes = CodesClassification(db);
                mClassificationCivil3DCodesShapes = new IfcClassificationReference(codes)
                {
                    Name = "Shapes"
                };
            }
            IfcClassificationReference result = mClassificationCivil3DCodesShapes.FindItem(code, false);
            if(result == null)
            {
                result = new IfcClassificationReference(mClassificationCivil3DCodesShapes)
                {
                    Identification = code
                };
            }
            return result;
        }
        internal IfcClassificationReference CodesLinkClassification(DatabaseIfc db, string code)
        {
            if (mClassificationCivil3DCodesLinks == null)
            {
                IfcClassificationReference codes = CodesClassification(db);
                mClassificationCivil3DCodesLinks = new IfcClassificationReference(codes)
                {
                    Name = "Links"
                };
            }
            IfcClassificationReference result = mClassificationCivil3DCodesLinks.FindItem(code, false);
            if (result == null)
            {
                result = new IfcClassificationReference(mClassificationCivil3DCodesLinks)
                {
                    Identification = code
                };
            }
            return result;
        }
        internal IfcClassificationReference CodesFeatureLineClassification(DatabaseIfc db, string code)
        {
            if (mClassificationCivil3DCodesFeatureLines == null)
            {
                IfcClassificationReference codes = CodesClassification(db);
                mClassificationCivil3DCodesFeatureLines = new IfcClassificationReference(codes)
                {
                    Name = "FeatureLines"
                };
            }
            IfcClassificationReference result = mClassificationCivil3DCodesFeatureLines.FindItem(code, false);
            if (result == null)
            {
                result = new IfcClassificationReference(mClassificationCivil3DCodesFeatureLines)
                {
                    Identification = code
                };
            }
            return result;
        }

        /// <summary>
        /// One SubD mesh edge, holding its position and two vertex indices; ToString gives, for
        /// example, "0 3,4".
        /// </summary>
        private struct EdgeWrapper
        {
            internal int Index;
            internal int V1;
            internal int V2;
            internal EdgeWrapper(int index, int v1, int v2)
            {
                Index = index;
                V1 = v1;
                V2 = v2;
            }
            public override string ToString()
            {
                return Index.ToString() + " " + V1.ToString() + "," + V2.ToString();
            }
        }
        /// <summary>
        /// Styles the geometric and mapped items of every representation; products without a
        /// representation, or with an empty one, are left alone.
        /// </summary>
        private void AssignPresentationLayerAndStyle(IfcProduct product, Entity entity)
        {
            if(product == null)
                return;
            if (product.Representation == null)
                return;
            IfcProductDefinitionShape pds = product.Representation;
            if (pds.Representations.Count == 0)
                return;

            List<IfcRepresentationItem> itemsToStyle = new List<IfcRepresentationItem>();
            foreach (IfcRepresentationItem item in pds.Representations.SelectMany(x => x.Items))
            {

                if (item is IfcGeometricRepresentationItem || item is IfcMappedItem)
                    itemsToStyle.Add(item);
            }
            AssignPresentationLayerAndStyle(itemsToStyle, entity);
        }
        /// <summary>
        /// Puts every item on the layer's assignment, first removing it from any other layer, since
        /// each item holds a single LayerAssignment. The items must not be empty, because the
        /// database is read from the first one.
        /// </summary>
        internal IfcPresentationLayerAssignment AssignPresentationLayer(IEnumerable<IfcRepresentationItem> layeredItems, string layerName)
        {
            DatabaseIfc db = layeredItems.First().Database;
            IfcPresentationLayerAssignment pla = PresentationLayer(db, layerName);
            if(pla != null)
            {
                foreach (IfcRepresentationItem item in layeredItems)
                {
                    if(item.LayerAssignment != null && item.LayerAssignment.StepId != pla.StepId)
                        item.LayerAssignment.AssignedItems.Remove(item);
                    pla.AssignedItems.Add(item);
                }
                return pla;
            }
            return null;
        }

        /// <summary>
        /// A Civil style found by identifyStyle takes precedence. Otherwise, when both colour and
        /// transparency are ByLayer, the styled layer's surface style is used, and unstyled layers
        /// supply none. An explicit colour or transparency uses a shared style keyed by colour.
        /// Items that already have a style are never restyled.
        /// </summary>
        internal void AssignPresentationLayerAndStyle(IEnumerable<IfcRepresentationItem> layeredItems, Entity entity)
        {
            IfcPresentationLayerWithStyle pls = AssignPresentationLayer(layeredItems, entity.Layer) as IfcPresentationLayerWithStyle;
            DatabaseIfc db = layeredItems.First().Database;
            StyleWrapper style = identifyStyle(entity, db);
            if(style != null)
            {
                foreach (IfcRepresentationItem rep in layeredItems)
                {
                    if (rep.StyledByItem == null)
                    {

                        IfcStyledItem styledItem = new IfcStyledItem(rep, style.SurfaceStyle);
                        styledItem.Name = style.Name;
                    }
                }
            }
            else
            {

                IfcSurfaceStyle surface = null;

                string assignedItemName = "";
                bool byLayer = entity.Color.IsByLayer;
                if (entity.Transparency.IsByLayer == false)
                    byLayer = false;
                if (byLayer)
                {
                    if (pls != null)
                    {

                        surface = pls.LayerStyles.OfType<IfcSurfaceStyle>().FirstOrDefault();
                        assignedItemName = pls.Name;
                    }
                }
                else
                {
                    System.Drawing.Color ccolor = entity.Color.ColorValue;
                    // The style key is the zero-padded RGB, plus the transparency ratio when not
                    // solid. Example: red with alpha 128 gives (255 − 128)/255 ≈ 0.50196, rounded
                    // to 0.502, so the key is 255000000_0.502.
                    string nameStyle = ccolor.R.ToString("000") + ccolor.G.ToString("000") + ccolor.B.ToString("000");
                    try
                    {
                        if (entity.Transparency.IsSolid == false)
                        {
                            double transparency = TransparencyRatio(entity.Transparency);
                            nameStyle = nameStyle + "_" + Math.Round(transparency, 3).ToString();
                        }
                    }
                    catch { }
                    if (!mDictionarySurfaceStyles.TryGetValue(nameStyle, out surface))
                    {
                        IfcSurfaceStyleShading ssShading = new IfcSurfaceStyleShading(new IfcColourRgb(db, entity.Color.ColorValue));
                        SetTransparency(ssShading, entity.Transparency);
                        surface = new IfcSurfaceStyle(ssShading);
                        mDictionarySurfaceStyles[nameStyle] = surface;
                    }
                }
                if (surface != null)
                {
                    foreach (IfcRepresentationItem item in layeredItems)
                    {
                        if (item.StyledByItem == null)
                        {
                            IfcStyledItem styledItem = new IfcStyledItem(item, surface);
                            styledItem.Name = assignedItemName;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the format for a property definition, reading it once per format id; a missing
        /// definition, a null format id or any exception gives null.
        /// </summary>
        internal PropertyDataFormat identifyPropertyDataFormat(PropertyDefinition propertyDefinition, Transaction transaction)
        {
            try
            {
                if (propertyDefinition == null)
                    return null;
                ObjectId formatId = propertyDefinition.FormatId;
                if (formatId == ObjectId.Null)
                    return null;
                if (mDictionaryPropertyDataFormats.TryGetValue(formatId, out var pdf))
                    return pdf;

                pdf = transaction.GetObject(formatId, OpenMode.ForRead) as PropertyDataFormat;
                mDictionaryPropertyDataFormats[formatId] = pdf;
                return pdf;
            }
            catch { }
            return null;
        }        
        /// <summary>
        /// Maps the entity's Civil style to an IFC surface style for surfaces, structures, pipes,
        /// pressure pipes, fittings and appurtenances. Surfaces use the Solid display model and the
        /// others their default model. A style is cached only when conversion succeeds, and any
        /// other entity type gives null.
        /// </summary>
        private StyleWrapper identifyStyle(Entity entity, DatabaseIfc db)
        {
            ObjectId id = ObjectId.Null;
            StyleWrapper result = null;
            Autodesk.Civil.DatabaseServices.Surface surface = entity as Autodesk.Civil.DatabaseServices.Surface;
            if (surface != null)
            {

                id = surface.StyleId;
                if (!DictionaryStyles.TryGetValue(id, out result))
                {
                    SurfaceStyle style = Transaction.GetObject(id, OpenMode.ForRead) as SurfaceStyle;
                    DisplayStyle displayStyle = style.GetDisplayStyleModel(SurfaceDisplayStyleType.Solid);
                    IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                    if (styleNew != null)
                        result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                }
            }
            else
            {
                Structure structure = entity as Structure;
                if (structure != null)
                {
                    id = structure.StyleId;
                    if (!DictionaryStyles.TryGetValue(id, out result))
                    {
                        StructureStyle style = Transaction.GetObject(id, OpenMode.ForRead) as StructureStyle;
                        DisplayStyle displayStyle = style.GetDisplayStyleModel();
                        IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                        if (styleNew != null)
                            result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                    }
                }
                else
                {
                    Pipe pipe = entity as Pipe;
                    if(pipe != null)
                    {
                        id = pipe.StyleId;
                        if (!DictionaryStyles.TryGetValue(id, out result))
                        {
                            PipeStyle style = Transaction.GetObject(id, OpenMode.ForRead) as PipeStyle;
                            DisplayStyle displayStyle = style.GetDisplayStyleModel();
                            IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                            if (styleNew != null)
                                result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                        }
                    }
                    else
                    {
                        PressurePipe ppipe = entity as PressurePipe;
                        if (ppipe != null)
                        {
                            id = ppipe.StyleId;
                            if (!DictionaryStyles.TryGetValue(id, out result))
                            {
                                PressurePipeStyle style = Transaction.GetObject(id, OpenMode.ForRead) as PressurePipeStyle;
                                DisplayStyle displayStyle = style.GetDisplayStyleModel();
                                IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                                if (styleNew != null)
                                    result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                            }
                        }
                        else
                        {
                            PressureFitting pfitting = entity as PressureFitting;
                            if (pfitting != null)
                            {
                                id = pfitting.StyleId;
                                if (!DictionaryStyles.TryGetValue(id, out result))
                                {
                                    PressureFittingStyle style = Transaction.GetObject(id, OpenMode.ForRead) as PressureFittingStyle;
                                    DisplayStyle displayStyle = style.GetDisplayStyleModel();
                                    IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                                    if (styleNew != null)
                                        result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                                }
                            }
                            else
                            {
                                PressureAppurtenance pApp = entity as PressureAppurtenance;
                                if (pApp != null)
                                {
                                    id = pApp.StyleId;
                                    if (!DictionaryStyles.TryGetValue(id, out result))
                                    {
                                        PressureAppurtenanceStyle style = Transaction.GetObject(id, OpenMode.ForRead) as PressureAppurtenanceStyle;
                                        DisplayStyle displayStyle = style.GetDisplayStyleModel();
                                        IfcSurfaceStyle styleNew = convertStyle(db, displayStyle);
                                        if (styleNew != null)
                                            result = DictionaryStyles[id] = new StyleWrapper(style.Name, styleNew);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Creates each layer assignment once. A layer known to the drawing becomes a styled layer
        /// whose surface style carries the layer's colour and transparency; an unknown name gets a
        /// plain assignment without a style.
        /// </summary>
        internal IfcPresentationLayerAssignment PresentationLayer(DatabaseIfc db, string layerName)
        {
            if(DictionaryPresentationLayers.TryGetValue(layerName, out IfcPresentationLayerAssignment result))
                return result;
            if(Layers.TryGetValue(layerName, out LayerTableRecord ltr))
            {
                Color color = ltr.Color;
                IfcColourRgb colorIfc = new IfcColourRgb(db, color.ColorValue)
                {
                    Name = color.ColorNameForDisplay
                };
                IfcSurfaceStyleShading styleShade = new IfcSurfaceStyleShading(colorIfc);
                SetTransparency(styleShade, ltr.Transparency);
                IfcSurfaceStyle styleSurface = new IfcSurfaceStyle(styleShade);

                return DictionaryPresentationLayers[layerName] = new IfcPresentationLayerWithStyle(layerName, styleSurface);
            }
            return DictionaryPresentationLayers[layerName] = new IfcPresentationLayerAssignment(db, layerName);
        }
        /// <summary>
        /// Sets shading transparency only for alpha-based, non-solid transparency; any other kind,
        /// or an exception, leaves it unset.
        /// </summary>
        private void SetTransparency(IfcSurfaceStyleShading shading, Transparency transparency)
        {
            try
            {
                if (transparency.IsSolid == true)
                    return;
                if (transparency.IsByAlpha)
                {
                    shading.Transparency = TransparencyRatio(transparency);
                }

            }
            catch { }
        }

        /// <summary>
        /// Converts alpha to a transparency ratio: 255 gives 0, 0 gives 1 and 128 about 0.502. An
        /// exception yields 0.
        /// </summary>
        private double TransparencyRatio(Transparency transparency)
        {
            try
            {
                return (255 - transparency.Alpha) / 255.0;
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// A ByLayer colour reuses the styled layer's surface style. Otherwise, or for an unstyled
        /// layer, a new style is built from the colour value and named when the colour has a name.
        /// Exceptions give null, which callers treat as no style.
        /// </summary>
        private IfcSurfaceStyle convertStyle(DatabaseIfc db, DisplayStyle displayStyle)
        {
            try
            {
                Color color = displayStyle.Color;
                if(color.ColorMethod == ColorMethod.ByLayer)
                {
                    string layerName = displayStyle.Layer;
                    IfcPresentationLayerWithStyle layer = PresentationLayer(db, layerName) as IfcPresentationLayerWithStyle;
                    if(layer != null)
                    {
                        return layer.LayerStyles.OfType<IfcSurfaceStyle>().FirstOrDefault();
                    }
                }
                IfcColourRgb c = new IfcColourRgb(db, color.ColorValue);
                if(!string.IsNullOrEmpty(color.ColorName))
                    c.Name = color.ColorName;

                IfcSurfaceStyleShading ssShading = new IfcSurfaceStyleShading(c);
                return new IfcSurfaceStyle(ssShading);
            }
            catch { }
            return null;
        }

        #endregion
        #region other helper functions
        /// <summary>
        /// Creates a standard property definition with the database defaults, then sets its name,
        /// data type and visibility.
        /// </summary>
        private Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition createPropertyDefinition(string name, Autodesk.Aec.PropertyData.DataType dataType)
        {
            Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition result = new Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition();
            result.SetToStandard(CivilDatabase);
            result.SubSetDatabaseDefaults(CivilDatabase);
            result.Name = name;
            result.DataType = dataType;
            result.IsVisible = true;            
            return result;
        }
        #endregion

        /// <summary>
        /// Exporter used for on-demand alignment export in ForceExportPostioningAlignment.
        /// </summary>
        internal Export_IfcAlignments AlignmentExporter { get; private set; }
        /// <summary>
        /// Registers an alignment by its IFC GlobalId; alignments without an IFC alignment are
        /// ignored.
        /// </summary>
        internal void MapAlignment(AlignmentWrapper alignment)
        {
            if (alignment.mAlignmentIfc != null)
                mDictionaryAlignmentsByGlobalId[alignment.mAlignmentIfc.GlobalId] = alignment;
        }
        /// <summary>
        /// Registers a profile by drawing id, and also by vertical alignment GlobalId when it has
        /// one.
        /// </summary>
        internal void MapProfile(ProfileWrapper profile)
        {
            mDictionaryProfiles[profile.Profile.Id] = profile;
            if (profile.AlignmentVertical != null)
                mDictionaryProfilesByGlobalId[profile.AlignmentVertical.GlobalId] = profile;
        }
        /// <summary>
        /// Returns the cached wrapper, or wraps and registers the profile on first request; an id
        /// that does not resolve to a profile gives null.
        /// </summary>
        internal ProfileWrapper profileFromId(ObjectId profileId)
        {
            ProfileWrapper pw = null;
            if (!mDictionaryProfiles.TryGetValue(profileId, out pw))
            {
                Autodesk.Civil.DatabaseServices.Profile p = Transaction.GetObject(profileId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                if (p != null)
                {
                    pw = new ProfileWrapper(p);
                    MapProfile(pw);
                }
            }
            return pw;
        }

        /// <summary>
        /// Records the product for a surface id; a later call for the same surface replaces it.
        /// </summary>
        internal void MapSurface(Autodesk.Civil.DatabaseServices.Surface surface, IfcProduct ifcSurface)
        {
            mDictionarySurfaces[surface.Id] = ifcSurface;
        }
        /// <summary>
        /// Returns null for surfaces not registered through MapSurface.
        /// </summary>
        internal IfcProduct surfaceFromId(ObjectId surfaceId)
        {
            IfcProduct prod = null;
            mDictionarySurfaces.TryGetValue(surfaceId, out prod);
            return prod;
        }
    }
}
