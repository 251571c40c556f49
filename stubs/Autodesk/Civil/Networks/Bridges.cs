// Stand-in for the CAD host's API: bridges and their components (deck, girders, piers, abutments, foundations, generic
// objects). A component persists its bridge, GUID and a prism (a closed section swept from StartPoint to EndPoint);
// exploding it gives that solid. The bridge finds its components by their BridgeId.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public enum BridgeStructureType { Abutment, Pier, Footing, Girder, SlabDeck }

    public class Bridge : Entity
    {
        public ObjectId DeckId => Database.ObjectsOf<BridgeDeck>().FirstOrDefault(d => d.BridgeId == ObjectId)?.ObjectId ?? ObjectId.Null;
        public ObjectIdCollection GetAbutmentIds() => Ids<BridgeAbutment>();
        public ObjectIdCollection GetPierIds() => Ids<BridgePier>();
        public ObjectIdCollection GetFoundationIds() => Ids<BridgeFoundation>();
        public ObjectIdCollection GetGirderIds() => Ids<BridgeGirder>();
        public ObjectIdCollection GetGenericObjectIds() => Ids<BridgeGenericObject>();
        ObjectIdCollection Ids<T>() where T : BridgeStructure => new ObjectIdCollection(Database.ObjectsOf<T>().Where(s => s.BridgeId == ObjectId));
        internal override IEnumerable<Point3d> ExtentPoints() => Database.ObjectsOf<BridgeStructure>().Where(s => s.BridgeId == ObjectId).SelectMany(s => s.ExtentPoints()).ToList();
    }

    /// <summary>A bridge component: its section (x to the right of the path, y up) swept from StartPoint to EndPoint.</summary>
    public abstract class BridgeStructure : Entity
    {
        [JsonProperty] public ObjectId BridgeId { get; internal set; }
        [JsonProperty] public string BridgeStructureGuid { get; internal set; } = "";
        [JsonProperty] public override Point3d StartPoint { get; set; }
        [JsonProperty] public override Point3d EndPoint { get; set; }
        [JsonProperty] internal List<Point2d> Section = new List<Point2d>();
        [JsonProperty] internal List<string> PayItems = new List<string>();

        public override void Explode(DBObjectCollection entitySet) => entitySet.Add(Body());
        Solid3d Body() => PartBody.Prism(Section, StartPoint, EndPoint, 0);

        internal override IEnumerable<Point3d> ExtentPoints() => PartBody.ExtentPoints(Body, StartPoint, EndPoint);
    }

    public class BridgeDeck : BridgeStructure { }
    public class BridgeGirder : BridgeStructure { }
    public class BridgePier : BridgeStructure { }
    public class BridgeAbutment : BridgeStructure { }
    public class BridgeGenericObject : BridgeStructure { }

    public class BridgeFoundation : BridgeStructure
    {
        [JsonProperty] public ObjectId AbutmentId { get; internal set; }
        [JsonProperty] public ObjectId PierId { get; internal set; }
    }
}
