// Stand-in for the CAD host's API: the civil entity base classes (Autodesk.Civil.DatabaseServices.Entity, Feature).
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public class Entity : Curve
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
        [JsonProperty] public ObjectId StyleId { get; set; }
        public string StyleName => (StyleId.IsNull ? null : StyleId.Database.Find(StyleId) as Styles.StyleBase)?.Name ?? "";
    }

    public class Feature : Entity
    {
    }
}
