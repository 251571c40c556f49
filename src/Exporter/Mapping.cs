/*
 * Turns user-defined name and code rules into compiled, case-insensitive regular expressions
 * grouped by object category, and holds the mappings chosen for an object. MappingAggregate takes
 * an InfraIfcExportMapping, reverses each category's MapExpression list and hands it to
 * SetExpressions, which builds one Mapping per usable pattern. Each MapExpression subclass
 * chooses, through Pattern(), which of its properties supplies the regex text. NominatedMappings
 * pairs the mapping chosen for an object with any additional ones, so export exclusion is decided
 * across all of them. Mapping.IfcExportAs returns the IFC type to export as, falling back to a
 * default from the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Holds the compiled mapping lists for every category, all built once in the constructor.
    /// </summary>
    internal class MappingAggregate
    {
        /// <summary>
        /// Keyed lookup of mappings; the constructor below leaves it empty, unlike the lists that
        /// follow.
        /// </summary>
        internal Dictionary<string, Mapping> LayerMapping = new Dictionary<string, Mapping>();

        /// <summary>
        /// Each list keeps its definitions in reverse source order, so the last definition sits at
        /// index 0; definitions with empty or invalid patterns are left out.
        /// </summary>
        internal List<Mapping> mBlockMapping = new List<Mapping>();
        internal List<Mapping> mAlignmentStylesMapping = new List<Mapping>();
        internal List<Mapping> mAlignmentLabelStylesMapping = new List<Mapping>();
        internal List<Mapping> mAssemblyStylesMapping = new List<Mapping>();
        internal List<Mapping> mCorridorStylesMapping = new List<Mapping>();
        internal List<Mapping> mBaselineMapping = new List<Mapping>();
        internal List<Mapping> mBaselineRegionMapping = new List<Mapping>();
        internal List<Mapping> mFeatureLineStylesMapping = new List<Mapping>();
        internal List<Mapping> mLinkStylesMapping = new List<Mapping>();
        internal List<Mapping> mPipeStylesMapping = new List<Mapping>();
        internal List<Mapping> mPointStylesMapping = new List<Mapping>();
        internal List<Mapping> mPressureAppurtenanceStylesMapping = new List<Mapping>();
        internal List<Mapping> mPressureFittingStylesMapping = new List<Mapping>();
        internal List<Mapping> mPressurePipeStylesMapping = new List<Mapping>();
        internal List<Mapping> mProfileStylesMapping = new List<Mapping>();
        internal List<Mapping> mShapeStylesMapping = new List<Mapping>();
        internal List<Mapping> mStructureStylesMapping = new List<Mapping>();
        internal List<Mapping> mSurfaceStylesMapping = new List<Mapping>();
        internal List<Mapping> mSubassemblyMapping = new List<Mapping>();
        internal List<Mapping> mShapeMapping = new List<Mapping>();
        internal List<Mapping> mLinkMapping = new List<Mapping>();
        internal List<Mapping> mFeatureLineMapping = new List<Mapping>();
        internal List<Mapping> mLayerMapping = new List<Mapping>();
        internal List<Mapping> mFolderNameMapping = new List<Mapping>();

        /// <summary>
        /// Expects every Map* collection on the mapping to be non-null, since each is enumerated
        /// here.
        /// </summary>
        internal MappingAggregate(InfraIfcExportMapping mapping)
        {
            #region PrepareExpressions
            // Reversing before the build is what puts later definitions ahead of earlier ones in
            // each list.
            SetExpressions(mBlockMapping, mapping.MapBlockName.AsEnumerable().Reverse());
            SetExpressions(mAlignmentStylesMapping, mapping.MapAlignmentStyleName.AsEnumerable().Reverse());
            SetExpressions(mAlignmentLabelStylesMapping, mapping.MapAlignmentLabelStyleName.AsEnumerable().Reverse());
            SetExpressions(mAssemblyStylesMapping, mapping.MapAssemblyStyleName.AsEnumerable().Reverse());
            SetExpressions(mCorridorStylesMapping, mapping.MapCorridorStyleName.AsEnumerable().Reverse());
            SetExpressions(mBaselineMapping, mapping.MapBaselineName.AsEnumerable().Reverse());
            SetExpressions(mBaselineRegionMapping, mapping.MapBaselineRegionName.AsEnumerable().Reverse());
            SetExpressions(mFeatureLineStylesMapping, mapping.MapFeatureLineStyleName.AsEnumerable().Reverse());
            SetExpressions(mLinkStylesMapping, mapping.MapLinkStyleName.AsEnumerable().Reverse());
            SetExpressions(mPipeStylesMapping, mapping.MapPipeStyleName.AsEnumerable().Reverse());
            SetExpressions(mPointStylesMapping, mapping.MapPointStyleName.AsEnumerable().Reverse());
            SetExpressions(mPressureAppurtenanceStylesMapping, mapping.MapPressureAppurtenanceStyleName.AsEnumerable().Reverse());
            SetExpressions(mPressureFittingStylesMapping, mapping.MapPressureFittingStyleName.AsEnumerable().Reverse());
            SetExpressions(mPressurePipeStylesMapping, mapping.MapPressurePipeStyleName.AsEnumerable().Reverse());
            SetExpressions(mProfileStylesMapping, mapping.MapProfileStyleName.AsEnumerable().Reverse());
            SetExpressions(mShapeStylesMapping, mapping.MapShapeStyleName.AsEnumerable().Reverse());
            SetExpressions(mStructureStylesMapping, mapping.MapStructureStyleName.AsEnumerable().Reverse());
            SetExpressions(mSurfaceStylesMapping, mapping.MapSurfaceStyleName.AsEnumerable().Reverse());
            SetExpressions(mSubassemblyMapping, mapping.MapSubassemblyName.AsEnumerable().Reverse());
            SetExpressions(mShapeMapping, mapping.MapShapeCode.AsEnumerable().Reverse());
            SetExpressions(mLinkMapping, mapping.MapLinkCode.AsEnumerable().Reverse());
            // The feature line list is filled from the point-code definitions.
            SetExpressions(mFeatureLineMapping, mapping.MapPointCode.AsEnumerable().Reverse());
            SetExpressions(mLayerMapping, mapping.MapCADLayerName.AsEnumerable().Reverse());
            SetExpressions(mFolderNameMapping, mapping.MapFolderName.AsEnumerable().Reverse());
            #endregion PrepareExpressions
        }

        /// <summary>
        /// Appends to the given list rather than replacing it, so calling it twice for one list
        /// would add every entry twice.
        /// </summary>
        private void SetExpressions(List<Mapping> mappings, IEnumerable<MapExpression> definitions)
        {
            foreach (MapExpression definition in definitions)
            {
                string pattern = definition.Pattern();
                // An empty regex would match every name, so a definition without a pattern is
                // skipped instead of becoming a catch-all.
                if (!string.IsNullOrEmpty(pattern))
                {
                    try
                    {
                        // Matching ignores case, so a pattern "^ROAD" matches a name "road_edge".
                        Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                        // Only the export type and flag are copied; Name, Description and
                        // ObjectType stay unset. The source path is kept so a logged mapping can
                        // be traced to its file.
                        mappings.Add(new Mapping(regex, definition.IfcExportAs, definition.Export) { mSource = definition.mSourcePath });
                    }
                    catch
                    {
                        //ignore exceptions when constructing the regular expression mapping - these can be caued by bespoke file settings
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mappings matched for one object: one nominated mapping and zero or more additional ones.
    /// </summary>
    internal class NominatedMappings
    {
        internal Mapping mNominatedMapping { get; set; } = null;    //If object cannot match with nonimal mapping this is set to null
        internal List<Mapping> mAdditionalMappings = new List<Mapping>(); 

        internal NominatedMappings(Mapping mapping)
        {
            mNominatedMapping = mapping;
        }

        /// <summary>
        /// A null secondary mapping is dropped, so mAdditionalMappings holds only non-null entries.
        /// </summary>
        internal NominatedMappings(Mapping primaryMapping, Mapping secondaryMapping) : this(primaryMapping)
        {
            if (secondaryMapping != null)
            {
                mAdditionalMappings.Add(secondaryMapping);
            }
        }

        /// <summary>
        /// Determine if object was excluded for export in any of the mappings
        /// </summary>
        /// <returns></returns>
        internal bool ExcludedForExport()
        {
            // Reads mNominatedMapping first, so a nominated mapping must be set before calling.
            if (!mNominatedMapping.mExport)
            {
                return true;
            }

            // One opting-out mapping is enough: with the nominated mapping exporting and one
            // additional mapping set to not export, the result is true.
            foreach (Mapping mapping in mAdditionalMappings)
            {
                if (!mapping.mExport)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A compiled rule: the regex to test a name or code against, the IFC type to use on a match,
    /// and whether matching objects are exported.
    /// </summary>
    internal class Mapping : MapBaseDefinition
    {
        internal Regex mRegex { get; set; } = null;                 //Regular expression if it could be parsed
        internal string mIfcExportAs { get; set; } = "";            //As which IFC element should the object be exported. If empty object type should be determined from shape code string on the object
        internal bool mExport { get; set; } = true;                 //Object should be exported (can be used to ignore artefacts to be exported)
        internal string mSource { get; set; } = "";               //Source path from which this mapping was defined (used in log and debug)

        internal Mapping(Regex regex, string ifcExportAs, bool export)
        {
            mRegex = regex;
            mIfcExportAs = ifcExportAs;
            mExport = export;
        }

        /// <summary>
        /// Unlike the other constructor, this one also copies the descriptive fields from the
        /// definition.
        /// </summary>
        internal Mapping(Regex regex, MapExpression mapExpression)
        {
            mRegex = regex;
            mIfcExportAs = mapExpression.IfcExportAs;
            mExport = mapExpression.Export;
            Name = mapExpression.Name;
            Description = mapExpression.Description;
            ObjectType = mapExpression.ObjectType;
        }

        /// <summary>
        /// An empty or null mIfcExportAs means no type was nominated; e.g. with mIfcExportAs "" and
        /// default "IfcBeam" the result is "IfcBeam", while "IfcSlab" is returned as is.
        /// </summary>
        internal string IfcExportAs(string defaultExportAs)
        {
            if (string.IsNullOrEmpty(mIfcExportAs))
            {
                return defaultExportAs; //Fallback to default provided
            }

            return mIfcExportAs;
        }

        public override string ToString()
        {
            // Needs mRegex to be set; prints the pattern, target type and export flag, separated
            // by spaces.
            return mRegex.ToString() + " " + mIfcExportAs + " " + mExport.ToString();
        }
    }

    /// <summary>
    /// Adds nothing to Mapping; only its type sets it apart.
    /// </summary>
    internal class LayerStateMapping : Mapping
    {
        internal LayerStateMapping(Regex regex, string ifcExportAs, bool export) : base(regex, ifcExportAs, export)
        {

        }
    }

    /// <summary>
    /// Descriptive fields shared by definitions and compiled mappings.
    /// </summary>
    public abstract class MapBaseDefinition
    {
        /// <summary>
        /// Newtonsoft.Json writes properties with Order 1 before these Order 2 ones, so the export
        /// type and flag come first in the JSON.
        /// </summary>
        [JsonProperty(Order = 2)]
        public string Name { get; set; }
        [JsonProperty(Order = 2)]
        public string Description { get; set; }
        [JsonProperty(Order = 2)]
        public string ObjectType { get; set; }
    }

    /// <summary>
    /// A rule as read from settings: subclasses give the pattern, and this base class adds the
    /// export type and flag.
    /// </summary>
    public abstract class MapExpression : MapBaseDefinition
    {
        [JsonProperty(Order = 1)]
        public string IfcExportAs { get; set; } = "";
        [JsonProperty(Order = 1)]
        public bool Export { get; set; } = true;
        /// <summary>
        /// Internal, so Newtonsoft.Json does not serialize it by default; it records which file the
        /// rule came from.
        /// </summary>
        internal string mSourcePath { get; set; } = "";

        /// <summary>
        /// Returns the raw regex text; SetExpressions skips null or empty results.
        /// </summary>
        internal abstract string Pattern();

        /// <summary>
        /// Export starts as true, so a new rule exports unless switched off later.
        /// </summary>
        protected MapExpression(string ifcExportAs)
        {
            IfcExportAs = ifcExportAs;
            Export = true;
        }

        public override string ToString()
        {
            return Pattern() + " " + IfcExportAs + " " + Export.ToString();
        }
    }

    /// <summary>
    /// Rule matched against CAD entity names.
    /// </summary>
    public class MapExpressionName : MapExpression
    {
        internal override string Pattern() { return Name; }

        /// <summary>
        /// Hides the inherited MapBaseDefinition.Name; Pattern() reads this one.
        /// </summary>
        public string Name { get; set; } = ""; //Regular expression to match with CAD entity names

        public MapExpressionName(string namePattern, string ifcExportAs) : base(ifcExportAs)
        {
            Name = namePattern;
        }
    }

    /// <summary>
    /// Rule matched against codes, such as shape, link or point codes, rather than names.
    /// </summary>
    public class MapExpressionCode : MapExpression
    {
        internal override string Pattern() { return Code; }

        public string Code { get; set; } = "";

        public MapExpressionCode(string codePattern, string ifcExportAs) : base(ifcExportAs)
        {
            Code = codePattern;
        }
    }

    /// <summary>
    /// Bridge structure rule that also names the IFC types for a composition and a sub-composition
    /// and the composition's name.
    /// </summary>
    public abstract class MapExpressionBridgeStructure : MapExpression
    {
        public string IfcExportAsComposition { get; set; } = "";
        public string CompositionName { get; set; } = "";
        public string IfcExportAsSubComposition { get; set; } = "";

        public MapExpressionBridgeStructure(string ifcExportAs, string ifcExportAsComposition, string compositionName, string ifcExportAsSubComposition) : base(ifcExportAs)
        {
            IfcExportAsComposition = ifcExportAsComposition;
            CompositionName = compositionName;
            IfcExportAsSubComposition = ifcExportAsSubComposition;
        }
    }

    /// <summary>
    /// Pattern is taken from the bridge structure type.
    /// </summary>
    public class MapExpressionBridgeStructureType : MapExpressionBridgeStructure
    {
        internal override string Pattern() { return BridgeStructureType; }

        public string BridgeStructureType { get; set; } = "";

        public MapExpressionBridgeStructureType(string bridgeStructureType, string ifcExportAs, string ifcExportAsComposition, string compositionName, string ifcExportAsSubComposition) : base(ifcExportAs, ifcExportAsComposition, compositionName, ifcExportAsSubComposition)
        {
            BridgeStructureType = bridgeStructureType;
        }
    }

    /// <summary>
    /// Pattern is taken from a generic name held in its own Name property.
    /// </summary>
    public class MapExpressionBridgeStructureGenericName : MapExpressionBridgeStructure
    {
        internal override string Pattern() { return Name; }

        public string Name { get; set; } = "";

        public MapExpressionBridgeStructureGenericName(string name, string ifcExportAs, string ifcExportAsComposition, string compositionName, string ifcExportAsSubComposition) : base(ifcExportAs, ifcExportAsComposition, compositionName, ifcExportAsSubComposition)
        {
            Name = name;
        }
    }    
}
