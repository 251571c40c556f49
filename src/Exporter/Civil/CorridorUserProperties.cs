/*
 * Models user-defined properties as a tree of containers keyed by name: corridor, then baseline,
 * then baseline region, then subassembly. Every level inherits one PropertyDictionary from
 * BaseUserProperties. IdentifyNominated walks down the tree one name at a time and creates any
 * missing level as it goes. It stops at the first null or empty name and returns the node reached.
 * For example, IdentifyNominated("B1", "", "S1") returns the node for baseline B1, creating it if
 * absent, and ignores "S1". AllCorridorUserProperties gathers top-level dictionaries keyed by
 * name.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

using Civil3D_IFC.Common;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Placeholder to store property level information
    /// </summary>
    class AllCorridorUserProperties
    {
        /// <summary>
        /// Point, link and shape properties are kept as plain dictionaries keyed by name, not as
        /// user-property nodes.
        /// </summary>
        internal Dictionary<string, PropertyDictionary> mPointProperties = new Dictionary<string, PropertyDictionary>();
        internal Dictionary<string, PropertyDictionary> mLinkProperties = new Dictionary<string, PropertyDictionary>();
        internal Dictionary<string, PropertyDictionary> mShapeProperties = new Dictionary<string, PropertyDictionary>();

        internal Dictionary<string, SubassemblyUserProperties> mSubAssemblyProperties = new Dictionary<string, SubassemblyUserProperties>();

        /// <summary>
        /// Top-level entry point, keyed by corridor name. Each value is the root of a baseline,
        /// region and subassembly tree.
        /// </summary>
        internal Dictionary<string, CorridorUserProperties> mCorridorUserProperties = new Dictionary<string, CorridorUserProperties>();

    }

    /// <summary>
    /// Every node type shares this single property dictionary. IdentifyNominated returns nodes as
    /// this type so callers can add to mProperties at any depth.
    /// </summary>
    abstract class BaseUserProperties
    {
        internal PropertyDictionary mProperties = new PropertyDictionary();
    }

    // Properties assigned to the entire corrridor
    class CorridorUserProperties : BaseUserProperties
    {
        internal BaseUserProperties IdentifyNominated(string baselineName, string baselineRegionName, string subAssemblyName)
        {
            // A null or empty baseline name stops the walk at the corridor itself.
            if (string.IsNullOrEmpty(baselineName))
                return this;

            BaselineUserProperties baselineUserProperties;
            // A lookup also grows the tree: an unknown baseline name gets a new empty node that
            // stays in the dictionary.
            if (!mBaselineProperties.TryGetValue(baselineName, out baselineUserProperties))
            {
                baselineUserProperties = new BaselineUserProperties();
                mBaselineProperties[baselineName] = baselineUserProperties;
            }
            return baselineUserProperties.IdentifyNominated(baselineRegionName, subAssemblyName);
        }

        internal Dictionary<string, BaselineUserProperties> mBaselineProperties = new Dictionary<string, BaselineUserProperties>();
    }
    class BaselineUserProperties : BaseUserProperties
    {
        internal BaseUserProperties IdentifyNominated(string baselineRegionName, string subAssemblyName)
        {
            // With no region name, the baseline node is returned, and the subassembly name is not
            // used.
            if (string.IsNullOrEmpty(baselineRegionName))
                return this;

            BaselineRegionUserProperties baselineRegionUserProperties;
            if (!mBaselineRegionProperties.TryGetValue(baselineRegionName, out baselineRegionUserProperties))
            {
                baselineRegionUserProperties = new BaselineRegionUserProperties();
                mBaselineRegionProperties[baselineRegionName] = baselineRegionUserProperties;
            }
            return baselineRegionUserProperties.IdentifyNominated(subAssemblyName);
        }

        /// <summary>
        /// This dictionary is not touched by IdentifyNominated.
        /// </summary>
        internal Dictionary<string, PointUserProperties> mPointProperties = new Dictionary<string, PointUserProperties>();
        internal Dictionary<string, BaselineRegionUserProperties> mBaselineRegionProperties = new Dictionary<string, BaselineRegionUserProperties>();
    }
    class BaselineRegionUserProperties : BaseUserProperties
    {
        /// <summary>
        /// Last step of the walk. It returns a subassembly node, or this region when the name is
        /// null or empty, and never goes below the subassembly.
        /// </summary>
        internal BaseUserProperties IdentifyNominated(string subAssemblyName)
        {
            if (string.IsNullOrEmpty(subAssemblyName))
                return this;

            SubassemblyUserProperties subassemblyUserProperties;
            // As at the other levels, a missing subassembly is created and stored before it is
            // returned.
            if (!mSubassemblyProperties.TryGetValue(subAssemblyName, out subassemblyUserProperties))
            {
                subassemblyUserProperties = new SubassemblyUserProperties();
                mSubassemblyProperties[subAssemblyName] = subassemblyUserProperties;
            }
            return subassemblyUserProperties;
        }

        internal Dictionary<string, SubassemblyUserProperties> mSubassemblyProperties = new Dictionary<string, SubassemblyUserProperties>();
    }

    // Assigned to subassemblies and every element in the subassembly
    class SubassemblyUserProperties : BaseUserProperties
    {
        /// <summary>
        /// Shape and link nodes hang below a subassembly, but IdentifyNominated never reaches them.
        /// </summary>
        internal Dictionary<string, ShapeUserProperties> mShapeProperties = new Dictionary<string, ShapeUserProperties>();
        internal Dictionary<string, LinkUserProperties> mLinkProperties = new Dictionary<string, LinkUserProperties>();
    }
    class ShapeUserProperties : BaseUserProperties { }
    class LinkUserProperties : BaseUserProperties { }

    // Assigned to the corridor sections and an overall corridor definition
    class PointUserProperties : BaseUserProperties { }


}
