// Stand-in for the CAD host's API: the civil application and document (a view on one drawing Database).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => CivilDocument.GetCivilDocument(HostApplicationServices.WorkingDatabase);
    }

    public sealed class CivilDocument
    {
        static readonly ConditionalWeakTable<Database, CivilDocument> sDocuments = new ConditionalWeakTable<Database, CivilDocument>();
        internal Database Database { get; }
        CivilDocument(Database db) { Database = db; }

        public static CivilDocument GetCivilDocument(Database db)
        {
            return db == null ? null : sDocuments.GetValue(db, d => new CivilDocument(d));
        }

        static ObjectIdCollection Ids(IEnumerable<DBObject> objects) => new ObjectIdCollection(objects);

        public ObjectIdCollection GetSitelessAlignmentIds() => Ids(Database.ObjectsOf<Alignment>().Where(a => a.SiteId.IsNull));
        public ObjectIdCollection GetSitelessFeatureLineIds() => Ids(Database.ObjectsOf<FeatureLine>().Where(f => f.SiteId.IsNull));
        public ObjectIdCollection GetSurfaceIds() => Ids(Database.ObjectsOf<Surface>());
        public ObjectIdCollection GetSiteIds() => Ids(Database.ObjectsOf<Site>());
        public ObjectIdCollection GetBridgeIds() => Ids(Database.ObjectsOf<Bridge>());
        public ObjectIdCollection GetPipeNetworkIds() => Ids(Database.ObjectsOf<Network>());
        public ObjectIdCollection GetPressurePipeNetworkIds() => Ids(Database.ObjectsOf<PressurePipeNetwork>());
        public ObjectIdCollection AssemblyCollection => Ids(Database.ObjectsOf<Assembly>());
        public CorridorCollection CorridorCollection => new CorridorCollection(Database);
        public CogoPointCollection CogoPoints => new CogoPointCollection(Database);
        public PointGroupCollection PointGroups => new PointGroupCollection(Database);
        public UDPClassificationCollection PointUDPClassifications => new UDPClassificationCollection(Database);
        public StylesRoot Styles { get { SettingsRoot.Ensure(Database); return new StylesRoot(Database); } }
        public SettingsRoot Settings => SettingsRoot.Ensure(Database);
    }
}
