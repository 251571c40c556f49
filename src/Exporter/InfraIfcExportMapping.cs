/*
 * Holds the regular-expression rules that pick the IFC class, or an instruction not to export, for
 * each drawing object, judged by its block name, layer, style name, baseline, folder, subassembly
 * name or corridor code. The rule lists are filled from the configuration file by the base class,
 * and SetExpressions turns them into a MappingAggregate, which every lookup here reads.
 * ReviseConfig adds rules with an empty export class for names and styles that the drawing holds
 * and no rule covers. SetLayerMapping then settles one rule per layer, and each Get*Mapping method
 * weighs an object's own rule against its layer rule through selectMapping and records the winner
 * in the object's log. SetExpressions has to run before any lookup, and SetLayerMapping before any
 * lookup that reads the layer table.
 */
namespace Civil3D_IFC.Exporter
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.Civil.ApplicationServices;
    using Autodesk.Civil.DatabaseServices;
    using Autodesk.Civil.DatabaseServices.Styles;
    using Civil3D_IFC.Common;
    using Civil3D_IFC.Common.Log;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Each public list below is serialised in the configuration file. Lookups never read these
    /// lists directly, only the MappingAggregate built from this object, so an edit here reaches
    /// them only after SetExpressions runs again.
    /// </summary>
    public class InfraIfcExportMapping : IfcInfraConfigurationHierarchical
    {
        /// <summary>
        /// For one kind of drawing value, each list holds expressions matched against that value's
        /// name.
        /// </summary>
        public List<MapExpressionName> MapBlockName              { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapCADLayerName           { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapAlignmentStyleName     { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapAlignmentLabelStyleName{ get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapAssemblyStyleName      { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapCorridorStyleName      { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapBaselineName           { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapBaselineRegionName     { get; set; } = new List<MapExpressionName>();

        /// <summary>
        /// Bridge structure rules are keyed by the name of a BridgeStructureType member rather than
        /// by a regular expression over a drawing name; ReviseConfig compares that key as a plain
        /// string.
        /// </summary>
        public List<MapExpressionBridgeStructureType> MapBridgeStructureComponents            { get; set; } = new List<MapExpressionBridgeStructureType>();
        public List<MapExpressionBridgeStructureGenericName> MapBridgeStructureGenericComponents { get; set; } = new List<MapExpressionBridgeStructureGenericName>();
        public List<MapExpressionName> MapFeatureLineStyleName   { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapLinkStyleName          { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapPipeStyleName          { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapPointStyleName         { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapPressureAppurtenanceStyleName  { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapPressureFittingStyleName  { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapPressurePipeStyleName  { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapProfileStyleName       { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapShapeStyleName         { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapStructureStyleName     { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapSurfaceStyleName       { get; set; } = new List<MapExpressionName>();
        public List<MapExpressionName> MapSubassemblyName        { get; set; } = new List<MapExpressionName>();
        /// <summary>
        /// These code lists are matched against corridor shape, link and point codes, not names;
        /// PriorityCode works on the compiled forms of the shape and link lists.
        /// </summary>
        public List<MapExpressionCode> MapShapeCode              { get; set; } = new List<MapExpressionCode>();
        public List<MapExpressionCode> MapLinkCode               { get; set; } = new List<MapExpressionCode>();
        public List<MapExpressionCode> MapPointCode              { get; set; } = new List<MapExpressionCode>();
        public List<MapExpressionName> MapFolderName             { get; set; } = new List<MapExpressionName>();

        /// <summary>
        /// Set only by the IdentifyConfig overload that takes a factory; it stays null when the
        /// mapping is loaded through EstablishFromFile.
        /// </summary>
        ExportFactory mExportFactory;
        /// <summary>
        /// Null until SetExpressions runs. It is replaced as a whole each time, and it also holds
        /// the per-layer results written by SetLayerMapping.
        /// </summary>
        MappingAggregate mMappingAggregate;
        /// <summary>
        /// Caches the point-style rule for each style id, including a null result, so each point
        /// style is opened and matched at most once for the life of this object.
        /// </summary>
        private Dictionary<ObjectId, Mapping> mPointStylesById = new Dictionary<ObjectId, Mapping>();

        public InfraIfcExportMapping() : base()
        {
        }

        /// <summary>
        /// Writes the configuration for this mapping type through the shared generic helper in the
        /// base class.
        /// </summary>
        public static string WriteToFile(string initialDirectory, CivilDocument doc, Transaction transaction)
        {
            return WriteConfigToFile<InfraIfcExportMapping>(initialDirectory, doc, transaction);
        }

        /// <summary>
        /// Returns a freshly loaded mapping whose expressions are already built, and ignores the
        /// state of this instance.
        /// </summary>
        internal override IfcInfraConfigurationHierarchical EstablishFromFile(string drawingFilePath, string ifcFilePath, bool silentInitialization)
        {
            return IdentifyConfig(drawingFilePath, ifcFilePath, silentInitialization);
        }

        /// <summary>
        /// Same as the private overload, but it also keeps the export factory; the factory is
        /// attached after the expressions are built.
        /// </summary>
        internal static InfraIfcExportMapping IdentifyConfig(string drawingFilePath, string ifcFilePath, ExportFactory exportFactory, bool silentInitialization)
        {
            InfraIfcExportMapping mapping = IdentifyConfig(drawingFilePath, ifcFilePath, silentInitialization);
            mapping.mExportFactory = exportFactory;
            return mapping;
        }

        private static InfraIfcExportMapping IdentifyConfig(string drawingFilePath, string ifcFilePath, bool silentInitialization)
        {
            // The worker loads the populated configuration, and SetExpressions is then called so
            // the returned mapping can answer lookups at once.
            InfraIfcExportMapping mapping = IdentifyConfigWorker<InfraIfcExportMapping>(drawingFilePath, ifcFilePath, silentInitialization);
            mapping.SetExpressions();
            return mapping;
        }

        /// <summary>
        /// The configuration file name that this mapping type supplies to the base class.
        /// </summary>
        internal override string FileName()
        {
            return "IfcInfraExportMapping.json";
        }

        /// <summary>
        /// A readable name for this configuration, supplied to the base class.
        /// </summary>
        internal override string Description()
        {
            return "IFC Class Mapping";
        }

        /// <summary>
        /// Called with the path of the file the rules were read from, so each expression can later
        /// report where it came from.
        /// </summary>
        internal override void PostPopulationCallback(string sourceFilePath)
        {
            List<MapExpression> mapExpressions = new List<MapExpression>();
            mapExpressions.AddRange(MapBlockName);
            mapExpressions.AddRange(MapCADLayerName);
            mapExpressions.AddRange(MapCADLayerName);
            mapExpressions.AddRange(MapAlignmentStyleName);
            mapExpressions.AddRange(MapAlignmentLabelStyleName);
            mapExpressions.AddRange(MapAssemblyStyleName);
            mapExpressions.AddRange(MapCorridorStyleName);
            mapExpressions.AddRange(MapFeatureLineStyleName);
            mapExpressions.AddRange(MapLinkStyleName);
            mapExpressions.AddRange(MapPipeStyleName);
            mapExpressions.AddRange(MapPointStyleName);
            mapExpressions.AddRange(MapPressureAppurtenanceStyleName);
            mapExpressions.AddRange(MapPressureFittingStyleName);
            mapExpressions.AddRange(MapPressurePipeStyleName);
            mapExpressions.AddRange(MapProfileStyleName);
            mapExpressions.AddRange(MapShapeStyleName);
            mapExpressions.AddRange(MapStructureStyleName);
            mapExpressions.AddRange(MapSurfaceStyleName);
            mapExpressions.AddRange(MapSubassemblyName);
            mapExpressions.AddRange(MapShapeCode);
            mapExpressions.AddRange(MapLinkCode);
            mapExpressions.AddRange(MapPointCode);
            mapExpressions.AddRange(MapFolderName);

            // An expression that already has a source path keeps it; only blank ones get the path
            // of this file.
            foreach (MapExpression mapExpression in mapExpressions)
            {
                if (String.IsNullOrEmpty(mapExpression.mSourcePath))
                {
                    mapExpression.mSourcePath = sourceFilePath;
                }
            }
        }
        /// <summary>
        /// Adds what the drawing holds and no rule of this mapping or of basisConfig covers:
        /// subassembly names, shape and link codes, folder names, styles, and the default
        /// composition of each bridge structure type.
        /// </summary>
        internal override void ReviseConfig(IfcInfraConfigurationHierarchical basisConfig, CivilDocument doc, Transaction transaction)
        {
            // basisConfig may be null or of another type, and then both basisMapping and basis are
            // null; every use below guards for that with ?. or a null check.
            InfraIfcExportMapping basisMapping = basisConfig as InfraIfcExportMapping;
            MappingAggregate basis = basisMapping?.mMappingAggregate;
            // Builds the aggregate from the rules as they stand, so the Get*Mapping checks in the
            // identify steps see every existing rule before anything is added.
            SetExpressions();
            // Subassembly names and shape and link codes come first, and folder names second. Each
            // step appends only what neither this mapping nor the basis mapping matches yet.
            identifyAssemblyMapping(doc, transaction, basisMapping);
            identifyFolderMapping(doc, transaction, basisMapping);
            StylesRoot styles = doc.Styles;
            // Only these six style collections are checked against the drawing. The empty string
            // means that each added rule has no IFC class yet.
            reviseStyleConfig(transaction, styles.AlignmentStyles.Cast<ObjectId>(), mMappingAggregate.mAlignmentStylesMapping, basis?.mAlignmentStylesMapping, "", MapAlignmentStyleName);
            reviseStyleConfig(transaction, styles.ProfileStyles.Cast<ObjectId>(), mMappingAggregate.mProfileStylesMapping, basis?.mProfileStylesMapping, "", MapProfileStyleName);
            reviseStyleConfig(transaction, styles.FeatureLineStyles.Cast<ObjectId>(), mMappingAggregate.mFeatureLineStylesMapping, basis?.mFeatureLineStylesMapping, "", MapFeatureLineStyleName);
            reviseStyleConfig(transaction, styles.LinkStyles.Cast<ObjectId>(), mMappingAggregate.mLinkStylesMapping, basis?.mLinkStylesMapping, "", MapLinkStyleName);
            reviseStyleConfig(transaction, styles.ShapeStyles.Cast<ObjectId>(), mMappingAggregate.mShapeStylesMapping, basis?.mShapeStylesMapping, "", MapShapeStyleName);
            reviseStyleConfig(transaction, styles.SurfaceStyles.Cast<ObjectId>(), mMappingAggregate.mSurfaceStylesMapping, basis?.mSurfaceStylesMapping, "", MapSurfaceStyleName);
            // Walks every member of BridgeStructureType and adds a default composition rule only
            // where neither this mapping nor the basis names that type.
            foreach (BridgeStructureType bridgeStructureType in Enum.GetValues(typeof(BridgeStructureType)))
            {
                string name = bridgeStructureType.ToString();
                // Matching is an exact comparison of the enum name, for example "Pier", with no
                // regular expression involved.
                bool mapped = MapBridgeStructureComponents.Concat(basisMapping?.MapBridgeStructureComponents ?? new List<MapExpressionBridgeStructureType>()).Any(x => x.BridgeStructureType == name);
                MapExpressionBridgeStructureType defaultExport = DefaultBridgeCompositionExport(bridgeStructureType);
                // A type that has no default, which DefaultBridgeCompositionExport returns as
                // null, is left unmapped.
                if (!mapped && defaultExport != null)
                    MapBridgeStructureComponents.Add(defaultExport);
            }
            // Rebuilds again so that the rules appended above take part in later lookups.
            SetExpressions();
        }

        internal void SetExpressions()
        {
            // Replaces the whole aggregate rather than updating it, so any per-layer results that
            // SetLayerMapping stored in the old one are dropped with it.
            mMappingAggregate = new MappingAggregate(this);
        }

        /// <summary>
        /// Walks every assembly group's subassemblies and collects names and codes that no rule
        /// matches, and adds them afterwards sorted, with an empty IFC class.
        /// </summary>
        private void identifyAssemblyMapping(CivilDocument doc, Transaction transaction, InfraIfcExportMapping basisMapping)
        {
            // These sets make sure each name or code is checked only once, even when many
            // subassemblies share it, so a name gives at most one new rule.
            HashSet<string> processedSubassemblyNames = new HashSet<string>();
            HashSet<string> processedShapeCodes = new HashSet<string>();
            HashSet<string> processedLinkCodes = new HashSet<string>();

            List<MapExpressionName> mapSubassemblyName = new List<MapExpressionName>();
            List<MapExpressionCode> mapShapeCode = new List<MapExpressionCode>();
            List<MapExpressionCode> mapLinkCode = new List<MapExpressionCode>();

            // Every assembly in the document is read inside the caller's transaction and opened
            // for read only.
            foreach (ObjectId assemblyId in doc.AssemblyCollection)
            {
                Autodesk.Civil.DatabaseServices.Assembly assembly = transaction.GetObject(assemblyId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                foreach (AssemblyGroup assemblyGroup in assembly.Groups)
                {
                    foreach (ObjectId subassemblyId in assemblyGroup.GetSubassemblyIds())
                    {
                        Subassembly subassembly = transaction.GetObject(subassemblyId, OpenMode.ForRead) as Subassembly;
                        // HashSet.Add returns false for a name that has already been seen, which
                        // skips the rule lookup for it. A name already covered by a rule of this
                        // mapping is skipped as well.
                        if (processedSubassemblyNames.Add(subassembly.Name) && GetSubassemblyMapping(subassembly) == null)
                        {
                            // A name is added only when the basis mapping is also absent or does
                            // not match it, so rules inherited from the basis are not duplicated
                            // here.
                            if (basisMapping == null || basisMapping.GetSubassemblyMapping(subassembly) == null)
                            {
                                // Escaping makes characters such as '.' or '(' in the name match
                                // themselves instead of acting as regular-expression operators.
                                string escapedValue = Regex.Escape(subassembly.Name);
                                mapSubassemblyName.Add(new MapExpressionName(escapedValue, ""));
                            }
                        }

                        // Shape and link codes are gathered from every subassembly, including
                        // those whose name was skipped above, and are de-duplicated through their
                        // own sets.
                        foreach (Autodesk.Civil.DatabaseServices.Shape shape in subassembly.Shapes)
                        {
                            foreach (string shapeCode in shape.Codes)
                            {
                                if (processedShapeCodes.Add(shapeCode) && GetShapeMapping(shapeCode) == null)
                                {
                                    if (basisMapping == null || basisMapping.GetShapeMapping(shapeCode) == null)
                                    {
                                        string escapedValue = Regex.Escape(shapeCode);
                                        mapShapeCode.Add(new MapExpressionCode(escapedValue, ""));
                                    }
                                }
                            }
                        }

                        foreach (Autodesk.Civil.DatabaseServices.Link link in subassembly.Links)
                        {
                            foreach (string linkCode in link.Codes)
                            {
                                if (processedLinkCodes.Add(linkCode) && GetLinkMapping(linkCode) == null)
                                {
                                    if (basisMapping == null || basisMapping.GetLinkMapping(linkCode) == null)
                                    {
                                        string escapedValue = Regex.Escape(linkCode);
                                        mapLinkCode.Add(new MapExpressionCode(escapedValue, ""));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Additions are collected first and appended after the walk, sorted, so they come
            // after all existing rules. FindMap returns the first match, so existing rules keep
            // precedence.
            if (mapSubassemblyName.Count > 0)
            {
                // For example, subassemblies named "Lane" and "Curb" are appended as "Curb" and
                // then "Lane", each with an empty IFC class.
                MapSubassemblyName.AddRange(mapSubassemblyName.OrderBy(x => x.Name));
            }
            if (mapShapeCode.Count > 0)
            {
                MapShapeCode.AddRange(mapShapeCode.OrderBy(x => x.Code));
            }
            if (mapLinkCode.Count > 0)
            {
                MapLinkCode.AddRange(mapLinkCode.OrderBy(x => x.Code));
            }
        }

        /// <summary>
        /// Collects the root folders for surfaces, corridors and the centerline, curb return, rail,
        /// offset and utility alignment types, then walks each tree for folder names that are not
        /// mapped.
        /// </summary>
        private void identifyFolderMapping(CivilDocument doc, Transaction transaction, InfraIfcExportMapping basisMapping)
        {
            List<Folder> folders = new List<Folder>();
            // The folder roots come from the database of the active AutoCAD document, not from the
            // doc argument.
            Autodesk.AutoCAD.DatabaseServices.Database DB = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            // A root is used only when its id opens as a Folder; otherwise that category is
            // silently left out.
            ObjectId folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetNonAlignmentRootFolder(RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.Surface)), DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder surfaceFolder)
            {
                folders.Add(surfaceFolder);
            }
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetNonAlignmentRootFolder(RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.Corridor)), DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder corridorFolder)
            {
                folders.Add(corridorFolder);
            }
            // Alignment folders have one root per alignment type, so each type is fetched
            // separately.
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetAlignmentRootFolder(AlignmentType.Centerline, DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder centerlineFolder)
            {
                folders.Add(centerlineFolder);
            }
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetAlignmentRootFolder(AlignmentType.CurbReturn, DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder curbReturnFolder)
            {
                folders.Add(curbReturnFolder);
            }
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetAlignmentRootFolder(AlignmentType.Rail, DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder railFolder)
            {
                folders.Add(railFolder);
            }
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetAlignmentRootFolder(AlignmentType.Offset, DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder offsetFolder)
            {
                folders.Add(offsetFolder);
            }
            folderId = Autodesk.Civil.DatabaseServices.FolderUtil.GetAlignmentRootFolder(AlignmentType.Utility, DB);
            if (transaction.GetObject(folderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder utilityFolder)
            {
                folders.Add(utilityFolder);
            }

            // A single set is shared across all trees, so a folder name that appears under several
            // roots yields one rule.
            HashSet<string> processedFolderNames = new HashSet<string>();

            // Roots are walked in the order they were added, and names are appended in that walk
            // order without sorting.
            foreach (Folder folder in folders)
            {
                mapFolder(folder, processedFolderNames, transaction, basisMapping);
            }
        }

        /// <summary>
        /// Recursive depth-first walk: the folder itself is considered first, then each subfolder
        /// that opens as a Folder.
        /// </summary>
        private void mapFolder(Folder folder, HashSet<string> processedFolderNames, Transaction transaction, InfraIfcExportMapping basisMapping)
        {
            // Any exception while reading the name or checking and adding the rule is caught, and
            // the walk still goes on into the subfolders.
            try
            {
                string folderName = folder.Name;
                // Same test as for subassemblies: the first time a name is seen, and only when no
                // existing folder rule of this mapping matches it.
                if (processedFolderNames.Add(folderName) && GetFolderNameMapping(folderName) == null)
                {
                    // Also skipped when the basis mapping already has a rule for the name.
                    if (basisMapping == null || basisMapping.GetFolderNameMapping(folderName) == null)
                    {
                        // Unlike the other identify steps, the rule is appended at once rather
                        // than collected and sorted.
                        string escapedValue = Regex.Escape(folderName);
                        MapFolderName.Add(new MapExpressionName(escapedValue, ""));
                    }
                }
            }
            catch
            {

            }

            // Each subfolder goes through the same name checks, so names at any depth are covered.
            foreach (ObjectId subFolderId in folder.GetSubFolders())
            {
                if (transaction.GetObject(subFolderId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Folder subFolder)
                {
                    mapFolder(subFolder, processedFolderNames, transaction, basisMapping);
                }
            }
        }

        /// <summary>
        /// Adds an escaped-name rule to expressions for each style whose name matches neither the
        /// compiled rules in mapping nor those in basisMapping, sorted and after the existing
        /// entries.
        /// </summary>
        private void reviseStyleConfig(Transaction transaction,IEnumerable<ObjectId> styleIds, List<Mapping> mapping, List<Mapping> basisMapping, string nominatedIfcExportAs, List<MapExpressionName> expressions)
        {
            List<MapExpressionName> newStyleLike = new List<MapExpressionName>();
            foreach (ObjectId styleId in styleIds)
            {
                // Ids that do not open as a StyleBase are skipped.
                if (transaction.GetObject(styleId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Styles.StyleBase style)
                {
                    // mapping is the compiled list from the aggregate, so it reflects the rules
                    // present when SetExpressions last ran, not anything appended since.
                    if (FindMap(style.Name, mapping) == null)
                    {
                        // A null basisMapping list counts as having no match.
                        if (basisMapping == null || FindMap(style.Name, basisMapping) == null)
                        {
                            string escapedValue = Regex.Escape(style.Name);
                            newStyleLike.Add(new MapExpressionName(escapedValue, nominatedIfcExportAs));
                        }
                    }
                }
            }
            // Sorting by the escaped name puts, for example, "Road" ahead of "Trail" among the new
            // rules, while every existing rule stays ahead of both.
            if (newStyleLike.Count > 0)
            {
                expressions.AddRange(newStyleLike.OrderBy(x => x.Name));
            }
        }

        /// <summary>
        /// Must run after SetExpressions and before any lookup that reads LayerMapping. Each layer
        /// passed in ends up with at most one entry, keyed by the layer name.
        /// </summary>
        internal void SetLayerMapping(List<LayerTableRecord> layers, bool visibleLayersOnly)
        {
            foreach (LayerTableRecord layer in layers)
            {
                // With visibleLayersOnly false, frozen and off layers are treated like any other
                // layer and go through the configured layer rules.
                if (visibleLayersOnly && (layer.IsFrozen || layer.IsOff))
                {
                    // A frozen or off layer gets a non-exporting rule, which selectMapping always
                    // puts first. mSource records why.
                    mMappingAggregate.LayerMapping[layer.Name] = new LayerStateMapping(new Regex(Regex.Escape(layer.Name)), "", false) { mSource = layer.IsFrozen ? "LayerIsFrozen" : "LayerIsOff" };
                }
                else
                {
                    // The first configured layer rule whose expression matches the layer name
                    // wins.
                    Mapping layerMapping = getLayerMappingWorker(layer.Name);
                    // A visible layer with no matching rule gets no entry, so LayerExportMapping
                    // returns null for its entities.
                    if (null != layerMapping)
                    {
                        mMappingAggregate.LayerMapping[layer.Name] = layerMapping;
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the layer of the entity. The result is null when the layer has no entry, and
        /// otherwise it is the layer rule with ClassMapSource.Layer.
        /// </summary>
        internal NominatedMappings LayerExportMapping(Autodesk.AutoCAD.DatabaseServices.Entity entity, ObjectLogExport log)
        {
            // This is a dictionary lookup by exact layer name; no regular expressions are run at
            // this point.
            if (mMappingAggregate.LayerMapping.TryGetValue(entity.Layer, out Mapping layerMapping))
            {
                return selectMapping(layerMapping, null, ClassMapSource.Layer, log);
            }
            return null;
        }
        /// <summary>
        /// Returns null when SetLayerMapping stored no rule for the layer.
        /// </summary>
        internal Mapping FindMappingByLayerName(string layerName)
        {
            mMappingAggregate.LayerMapping.TryGetValue(layerName, out Mapping layerMapping);
            return layerMapping;
        }
        /// <summary>
        /// Weighs the block-name rule against the layer rule of the block reference. When the block
        /// rule wins, it is logged as a naming match.
        /// </summary>
        internal NominatedMappings GetBlockMapping(Autodesk.AutoCAD.DatabaseServices.Entity blockReference, string blockName, ObjectLogExport log)
        {
            // A missing layer entry leaves layerMapping null, which selectMapping handles.
            mMappingAggregate.LayerMapping.TryGetValue(blockReference.Layer, out Mapping layerMapping);
            Mapping mapping = FindMap(blockName, mMappingAggregate.mBlockMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Naming, log);
        }
        /// <summary>
        /// Name-only variant: no layer rule is considered and nothing is logged.
        /// </summary>
        private Mapping GetBlockMapping(string blockName)
        {
            return FindMap(blockName, mMappingAggregate.mBlockMapping);
        }
        /// <summary>
        /// Runs the configured layer expressions, not the per-layer table built by SetLayerMapping.
        /// </summary>
        private Mapping getLayerMappingWorker(string layerName)
        {
            return FindMap(layerName, mMappingAggregate.mLayerMapping);
        }
        /// <summary>
        /// Decides whether the object's own rule or its layer rule leads. The leading rule comes
        /// first in the NominatedMappings, and that choice is logged.
        /// </summary>
        private NominatedMappings selectMapping(Mapping layerMapping, Mapping mapping, ClassMapSource source, ObjectLogExport log)
        {
            // Without a layer rule, the object's own rule is used alone, or null is returned when
            // there is none.
            if (layerMapping == null)
            {
                if (mapping == null)
                {
                    return null;
                }
                // For example, a style rule with no layer entry is logged with the source the
                // caller passed, such as Style.
                return logMapping(new NominatedMappings(mapping), source, log);
            }
            // A layer rule that does not export always leads, so a frozen or off layer blocks
            // export whatever the style says.
            if (!layerMapping.mExport)
            {
                return logMapping(new NominatedMappings(layerMapping, mapping), ClassMapSource.Layer, log);
            }
            // From here the layer rule exports; the object's own rule can take the lead only in
            // the two cases below.
            if (mapping != null)
            {
                // An object rule that says not to export leads, even though its layer exports.
                if (!mapping.mExport)
                {
                    return logMapping(new NominatedMappings(mapping, layerMapping), source, log);
                }
                // An object rule that names an IFC class leads. A placeholder rule with an empty
                // class, as ReviseConfig adds, does not.
                if (!String.IsNullOrEmpty(mapping.mIfcExportAs))
                {
                    return logMapping(new NominatedMappings(mapping, layerMapping), source, log);
                }
            }
            // Otherwise the layer rule leads and the object rule, which may be null, follows. For
            // example, a layer rule with IfcWall and a style rule with an empty class give
            // IfcWall, logged as Layer.
            return logMapping(new NominatedMappings(layerMapping, mapping), ClassMapSource.Layer, log);
        }

        /// <summary>
        /// Logging is optional: with a null log, or a null result, the mapping is passed through
        /// unchanged.
        /// </summary>
        private NominatedMappings logMapping(NominatedMappings mapping, ClassMapSource source, ObjectLogExport log)
        {
            if (mapping != null && log != null)
            {
                log.SetMapping(mapping.mNominatedMapping, source);
            }
            return mapping;
        }

        /// <summary>
        /// Alignments, corridors, feature lines, pipes, profiles, pressure parts, structures and
        /// surfaces all follow this pattern: layer rule plus style-name rule, combined by
        /// selectMapping and logged as Style.
        /// </summary>
        internal NominatedMappings GetAlignmentMapping(Alignment alignment, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(alignment.Layer);
            Mapping mapping = FindMap(alignment.StyleName, mMappingAggregate.mAlignmentStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }
        /// <summary>
        /// Label styles have no layer, so only the label style rule counts, and the result is null
        /// when it does not match.
        /// </summary>
        internal NominatedMappings GetAlignmentLabelMapping(LabelStyle labelStyle, ObjectLogExport log)
        {
            Mapping mapping = FindMap(labelStyle.Name, mMappingAggregate.mAlignmentLabelStylesMapping);
            return selectMapping(null, mapping, ClassMapSource.Style, log);
        }
        /// <summary>
        /// Same pattern as the other style lookups, except that the point style is found by id and
        /// its rule is cached in mPointStylesById.
        /// </summary>
        internal NominatedMappings GetCogoPointMapping(CogoPoint cogoPoint, Transaction transaction, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(cogoPoint.Layer);
            // A point with no style falls back to its layer rule alone.
            if (cogoPoint.StyleId == ObjectId.Null)
            {
                return selectMapping(layerMapping, null, ClassMapSource.Style, log);
            }
            // On a cache miss the style is opened. If it does not open as a PointStyle, the rule
            // stays null.
            if (!mPointStylesById.TryGetValue(cogoPoint.StyleId, out Mapping pointStyleMapping))
            {
                if (transaction.GetObject(cogoPoint.StyleId, OpenMode.ForRead) is PointStyle pointStyle)
                {
                    pointStyleMapping = FindMap(pointStyle.Name, mMappingAggregate.mPointStylesMapping);
                }
                // The cached value is stored even when it is null, so the next point with this
                // style skips both the open and the match.
                mPointStylesById[cogoPoint.StyleId] = pointStyleMapping;
            }
            return selectMapping(layerMapping, pointStyleMapping, ClassMapSource.Style, log);
        }
        internal NominatedMappings GetCorridorMapping(Autodesk.Civil.DatabaseServices.Corridor corridor, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(corridor.Layer);
            Mapping mapping = FindMap(corridor.StyleName, mMappingAggregate.mCorridorStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Baselines are matched by name alone, with no layer, and the result is null when no rule
        /// matches.
        /// </summary>
        internal NominatedMappings GetBaselineMapping(Baseline baseline, ObjectLogExport log)
        {
            // The first baseline rule whose expression matches the name is used.
            Mapping mapping = FindMap(baseline.Name, mMappingAggregate.mBaselineMapping);
            if (mapping != null)
            {
                return logMapping(new NominatedMappings(mapping), ClassMapSource.Naming, log);
            }
            return null;
        }

        /// <summary>
        /// Same as GetBaselineMapping, but for region names; FindNominatedMap wraps the match or
        /// returns null.
        /// </summary>
        internal NominatedMappings GetBaselineRegionMapping(BaselineRegion baselineRegion, ObjectLogExport log)
        {
            NominatedMappings mapping = FindNominatedMap(baselineRegion.Name, mMappingAggregate.mBaselineRegionMapping);
            if (mapping != null)
            {
                return logMapping(mapping, ClassMapSource.Naming, log);
            }
            return null;
        }

        /// <summary>
        /// Feature lines use the layer plus style pattern described at GetAlignmentMapping.
        /// </summary>
        internal NominatedMappings GetFeatureLineMapping(FeatureLine featureLine, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(featureLine.Layer);
            Mapping mapping = FindMap(featureLine.StyleName, mMappingAggregate.mFeatureLineStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// No logging; ReviseConfig and mapFolder use it to test whether a folder name is covered.
        /// </summary>
        internal NominatedMappings GetFolderNameMapping(string folderName)
        {
            return FindNominatedMap(folderName, mMappingAggregate.mFolderNameMapping);
        }

        /// <summary>
        /// Takes the layer name directly rather than an entity, and the style may be null.
        /// </summary>
        internal NominatedMappings GetLinkStyleMapping(string layerName, StyleBase linkStyle, ObjectLogExport log)
        {
            mMappingAggregate.LayerMapping.TryGetValue(layerName, out Mapping layerMapping);
            // With no link style, only the layer entry can decide the result.
            Mapping mapping = (linkStyle == null) ? null : FindMap(linkStyle.Name, mMappingAggregate.mLinkStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Pipes use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetPipeMapping(Pipe pipe, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(pipe.Layer);
            Mapping mapping = FindMap(pipe.StyleName, mMappingAggregate.mPipeStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Profiles use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetProfileMapping(Profile profile, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(profile.Layer);
            Mapping mapping = FindMap(profile.StyleName, mMappingAggregate.mProfileStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Pressure appurtenances use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetPressureAppurtenanceMapping(PressureAppurtenance pressureAppurtenance, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(pressureAppurtenance.Layer);
            Mapping mapping = FindMap(pressureAppurtenance.StyleName, mMappingAggregate.mPressureAppurtenanceStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }
        /// <summary>
        /// Pressure fittings use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetPressureFittingMapping(PressureFitting pressureFitting, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(pressureFitting.Layer);
            Mapping mapping = FindMap(pressureFitting.StyleName, mMappingAggregate.mPressureFittingStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Pressure pipes use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetPressurePipeMapping(PressurePipe pressurePipe, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(pressurePipe.Layer);
            Mapping mapping = FindMap(pressurePipe.StyleName, mMappingAggregate.mPressurePipeStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Structures use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetStructureMapping(Structure structure, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(structure.Layer);
            Mapping mapping = FindMap(structure.StyleName, mMappingAggregate.mStructureStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Surfaces use the layer plus style pattern.
        /// </summary>
        internal NominatedMappings GetSurfaceMapping(Autodesk.Civil.DatabaseServices.Surface surface, ObjectLogExport log)
        {
            Mapping layerMapping = FindMappingByLayerName(surface.Layer);
            Mapping mapping = FindMap(surface.StyleName, mMappingAggregate.mSurfaceStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }

        /// <summary>
        /// Shape counterpart of GetLinkStyleMapping: the layer is given by name, and a null style
        /// leaves only the layer entry.
        /// </summary>
        internal NominatedMappings GetShapeStyleMapping(string layerName, StyleBase shapeStyle, ObjectLogExport log)
        {
            mMappingAggregate.LayerMapping.TryGetValue(layerName, out Mapping layerMapping);
            Mapping mapping = (shapeStyle == null) ? null : FindMap(shapeStyle.Name, mMappingAggregate.mShapeStylesMapping);
            return selectMapping(layerMapping, mapping, ClassMapSource.Style, log);
        }
        /// <summary>
        /// Name-only lookups with no logging. identifyAssemblyMapping uses these to find names and
        /// codes that are not yet covered.
        /// </summary>
        internal NominatedMappings GetSubassemblyMapping(Subassembly subassembly)
        {
            return FindNominatedMap(subassembly.Name, mMappingAggregate.mSubassemblyMapping);
        }
        internal NominatedMappings GetShapeMapping(string shapeCode)
        {
            return FindNominatedMap(shapeCode, mMappingAggregate.mShapeMapping);
        }
        internal NominatedMappings GetLinkMapping(string linkCode)
        {
            return FindNominatedMap(linkCode, mMappingAggregate.mLinkMapping);
        }
        /// <summary>
        /// This overload matches the given code against the compiled feature line rules, not
        /// against any point code list.
        /// </summary>
        internal NominatedMappings GetFeatureLineMapping(string pointCode)
        {
            return FindNominatedMap(pointCode, mMappingAggregate.mFeatureLineMapping);
        }
        /// <summary>
        /// The codes are checked against the link rules.
        /// PriorityShapeCode below does the same with the shape rules.
        /// </summary>
        internal string PriorityLinkCode(IEnumerable<string> linkCodes, out Mapping priorityMapping)
        {
            return PriorityCode(linkCodes, mMappingAggregate.mLinkMapping, out priorityMapping);
        }
        internal string PriorityShapeCode(IEnumerable<string> shapeCodes, out Mapping priorityMapping)
        {
            return PriorityCode(shapeCodes, mMappingAggregate.mShapeMapping, out priorityMapping);
        }

        /// <summary>
        /// Returns the code whose first matching rule sits earliest in mappings, and outputs that
        /// rule. A lower rule index means a higher priority.
        /// </summary>
        private string PriorityCode(IEnumerable<string> corridorCodes, List<Mapping> mappings, out Mapping priorityMapping)
        {
            // If no code matches any rule, the first code is returned with priorityMapping null;
            // an empty sequence returns null.
            string result = corridorCodes.FirstOrDefault();
            priorityMapping = null;
            // int.MaxValue means that no code has matched yet, so the first match found always
            // takes the lead.
            int priority = int.MaxValue;
            foreach (string corridorCode in corridorCodes)
            {
                for (int i = 0; i < mappings.Count; i++)
                {
                    Mapping mapping = mappings[i];
                    // Only the first rule that matches a code counts for that code; the break
                    // statements below end the scan either way.
                    if (mapping.mRegex.IsMatch(corridorCode))
                    {
                        // A match at the same or a later index cannot win, so on a tie the earlier
                        // code keeps the lead.
                        if (i >= priority)
                            break;
                        result = corridorCode;
                        priority = i;
                        priorityMapping = mapping;
                        break;
                    }
                }
            }
            // For example, with rules ["Pave", "Top"], codes ["Top", "Pave1"]: "Top" first matches
            // at index 1, then "Pave1" matches at index 0 and wins, so "Pave1" is returned.
            return result;
        }

        /// <summary>
        /// Scans in list order and returns the first rule whose expression matches anywhere in the
        /// input, so earlier rules take precedence.
        /// </summary>
        private Mapping FindMap(string input, List<Mapping> maps)
        {
            foreach (Mapping mapping in maps)
            {
                // IsMatch is not anchored, so an escaped rule for "Lane" also matches "Lane Left".
                if (mapping.mRegex.IsMatch(input))
                {
                    return mapping;
                }
            }
            return null;    // not found
        }
        /// <summary>
        /// Wraps a single match with no companion rule; the result is null when nothing matches.
        /// </summary>
        private NominatedMappings FindNominatedMap(string input, List<Mapping> maps)
        {
            Mapping mapping = FindMap(input, maps);
            if (mapping == null)
            {
                return null;    // not found
            }
            return new NominatedMappings(mapping);
        }

        /// <summary>
        /// The default rule is keyed by the enum member name, so ReviseConfig can test for it by
        /// string.
        /// </summary>
        private MapExpressionBridgeStructureType DefaultBridgeCompositionExport(BridgeStructureType bridgeStructureType)
        {
            string originalValue = bridgeStructureType.ToString();
            if (bridgeStructureType == BridgeStructureType.Abutment)
            {
                return new MapExpressionBridgeStructureType(originalValue, "IfcWall.Abutment", "IfcBridgePart.SUBSTRUCTURE", "Substructure", "IfcBridgePart.ABUTMENT");
            }
            else if (bridgeStructureType == BridgeStructureType.Pier)
            {
                return new MapExpressionBridgeStructureType(originalValue, "IfcColumn.PIERSTEM", "IfcBridgePart.SUBSTRUCTURE", "Substructure", "IfcBridgePart.PIER");
            }
            else if (bridgeStructureType == BridgeStructureType.Footing)
            {
                return new MapExpressionBridgeStructureType(originalValue, "IfcFooting", "", "", "");
            }
            else if (bridgeStructureType == BridgeStructureType.Girder)
            {
                return new MapExpressionBridgeStructureType(originalValue, "IfcBeam.GIRDER", "IfcBridgePart.SUPERSTRUCTURE", "Superstructure", "");
            }
            else if (bridgeStructureType == BridgeStructureType.SlabDeck)
            {
                return new MapExpressionBridgeStructureType(originalValue, "IfcSlab.Deck", "IfcBridgePart.SUPERSTRUCTURE", "Superstructure", "");
            }
            // Any other BridgeStructureType gets no default, and ReviseConfig then adds nothing
            // for it.
            return null;
        }
    }
}
