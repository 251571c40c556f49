// Stand-in for the CAD host's API: corridor and pipe network styles (code set styles and items, link, shape, pipe,
// structure and pressure part styles), part families with their size parameters, and pay item lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SubassemblySubentityStyleType { Marker, Link, Shape }

    /// <summary>Enumerates the items of the kind set in SubentityStyleType (markers for point codes, links, shapes).</summary>
    [JsonObject]
    public class CodeSetStyle : StyleBase, IEnumerable<CodeSetStyleItem>
    {
        [JsonProperty] internal List<CodeSetStyleItem> Items = new List<CodeSetStyleItem>();
        public SubassemblySubentityStyleType SubentityStyleType { get; set; } = SubassemblySubentityStyleType.Link;

        public IEnumerator<CodeSetStyleItem> GetEnumerator() => Items.Where(i => i.StyleType == SubentityStyleType).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CodeSetStyleItem
    {
        [JsonProperty] public string Code { get; internal set; } = "";
        [JsonProperty] public SubassemblySubentityStyleType StyleType { get; internal set; }
        /// <summary>The marker, link or shape style of the code.</summary>
        [JsonProperty] public ObjectId CodeStyleId { get; internal set; }
        [JsonProperty] public ObjectId RenderMaterialStyleId { get; internal set; }
        [JsonProperty] public string[] PayItems { get; internal set; } = new string[0];
        [JsonProperty] public string Classification { get; internal set; } = "";
    }

    /// <summary>A style with a single model display (its layer and colour).</summary>
    public abstract class ModelDisplayStyle : StyleBase
    {
        [JsonProperty] internal DisplayStyle Model = new DisplayStyle();
        public DisplayStyle GetDisplayStyleModel() => Model;
    }

    public class LinkStyle : ModelDisplayStyle { }

    public class ShapeStyle : StyleBase
    {
        /// <summary>The display of the shape in cross-section (the only display type).</summary>
        [JsonProperty] internal DisplayStyle Model = new DisplayStyle();
        public DisplayStyle GetDisplayStyleModel(ShapeDisplayStyleType type) => Model;
    }

    public class PipeStyle : ModelDisplayStyle { }
    public class StructureStyle : ModelDisplayStyle { }
    public class PressurePipeStyle : ModelDisplayStyle { }
    public class PressureFittingStyle : ModelDisplayStyle { }
    public class PressureAppurtenanceStyle : ModelDisplayStyle { }

    /// <summary>A part family: name, description, GUID (text), part type and its size parameters.</summary>
    public class PartFamily : DBObject
    {
        [JsonProperty] public string Name { get; internal set; } = "";
        [JsonProperty] public string Description { get; internal set; } = "";
        [JsonProperty] public PartType PartType { get; internal set; }
        [JsonProperty] internal string Guid = "";
        [JsonProperty] internal List<SizeFilterField> SizeParameters = new List<SizeFilterField>();

        public byte[] GUID => System.Guid.Parse(Guid).ToByteArray();
    }

    /// <summary>A size parameter: its context, description, value (Number, or Text when given) and units.</summary>
    public class SizeFilterField
    {
        [JsonProperty] internal PartContextType Context;
        [JsonProperty] public string Description { get; internal set; } = "";
        [JsonProperty] public string Units { get; internal set; } = "";
        [JsonProperty] internal double Number;
        [JsonProperty] internal string Text;
        public object Value => Text != null ? (object)Text : Number;
    }

    public class SizeFilterRecord
    {
        readonly PartFamily mFamily;
        public SizeFilterRecord(PartFamily partFamily) { mFamily = partFamily; }

        /// <summary>The index-th size parameter of the context, or null.</summary>
        public SizeFilterField GetParamByContextAndIndex(PartContextType context, int index) =>
            mFamily.SizeParameters.Where(f => f.Context == context).Skip(index).FirstOrDefault();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum AttributeTypeInfoDoubleDataType { Double, Distance, Area }

    public static class QTOUtility
    {
        /// <summary>The pay items assigned to a pipe network part, pressure part or bridge component (empty for other objects).</summary>
        public static StringCollection GetPayItemIds(ObjectId id)
        {
            var result = new StringCollection();
            var obj = id.GetObject(OpenMode.ForRead);
            var items = obj is Part part ? part.PayItems : obj is PressurePart pressurePart ? pressurePart.PayItems : obj is BridgeStructure bridge ? bridge.PayItems : null;
            if (items != null) result.AddRange(items.ToArray());
            return result;
        }
    }
}
