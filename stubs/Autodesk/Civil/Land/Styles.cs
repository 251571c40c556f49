// Stand-in for the CAD host's API: civil styles (objects in the drawing, found by name or index) and their collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SurfaceDisplayStyleType { Solid }
    public enum ShapeDisplayStyleType { Cross }

    public class StyleBase : DBObject
    {
        [JsonProperty] public string Name { get; set; } = "";
        [JsonProperty] public string Description { get; set; } = "";
        /// <summary>For the styles kept as plain StyleBase: the collection they belong to ("Alignment", "Profile", "AlignmentLabelSet", "ProfileLabelSet").</summary>
        [JsonProperty] internal string Collection;
    }

    /// <summary>How a style draws one component: its layer and colour.</summary>
    public class DisplayStyle
    {
        [JsonProperty] public string Layer { get; set; } = "0";
        [JsonProperty] public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    }

    public class LabelStyle : StyleBase { }
    public class FeatureLineStyle : StyleBase { }
    public class PointStyle : StyleBase { }

    public class SurfaceStyle : StyleBase
    {
        [JsonProperty] internal DisplayStyle SolidModel = new DisplayStyle();
        /// <summary>
        /// The type argument is ignored, so every component shares one display style in this stub.
        /// Civil 3D keeps a separate display style for each component type.
        /// </summary>
        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType type) => SolidModel;
    }

    /// <summary>The styles of one kind in the drawing, in handle order; enumerates their ObjectIds.</summary>
    public class StyleCollectionBase : IEnumerable
    {
        readonly Database mDb;
        readonly Func<StyleBase, bool> mMember;
        internal StyleCollectionBase(Database db, Func<StyleBase, bool> member) { mDb = db; mMember = member; }

        List<StyleBase> Styles => mDb.ObjectsOf<StyleBase>().Where(mMember).ToList();
        public ObjectId this[int index] => Styles[index].ObjectId;
        public ObjectId this[string name] => Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new ArgumentException("No style named " + name);
        public int Count => Styles.Count;
        public IEnumerator GetEnumerator() => Styles.Select(s => s.ObjectId).ToList().GetEnumerator();
    }

    public class LabelSetStylesRoot
    {
        readonly Database mDb;
        internal LabelSetStylesRoot(Database db) { mDb = db; }
        public StyleCollectionBase AlignmentLabelSetStyles => StylesRoot.Plain(mDb, "AlignmentLabelSet");
        public StyleCollectionBase ProfileLabelSetStyles => StylesRoot.Plain(mDb, "ProfileLabelSet");
    }

    public class StylesRoot
    {
        readonly Database mDb;
        internal StylesRoot(Database db) { mDb = db; }

        internal static StyleCollectionBase Plain(Database db, string collection) =>
            new StyleCollectionBase(db, s => s.GetType() == typeof(StyleBase) && s.Collection == collection);
        static StyleCollectionBase Of<T>(Database db) where T : StyleBase => new StyleCollectionBase(db, s => s is T);

        public StyleCollectionBase AlignmentStyles => Plain(mDb, "Alignment");
        public StyleCollectionBase ProfileStyles => Plain(mDb, "Profile");
        public LabelSetStylesRoot LabelSetStyles => new LabelSetStylesRoot(mDb);
        public StyleCollectionBase SurfaceStyles => Of<SurfaceStyle>(mDb);
        public StyleCollectionBase FeatureLineStyles => Of<FeatureLineStyle>(mDb);
        public StyleCollectionBase CodeSetStyles => Of<CodeSetStyle>(mDb);
        public StyleCollectionBase LinkStyles => Of<LinkStyle>(mDb);
        public StyleCollectionBase ShapeStyles => Of<ShapeStyle>(mDb);
        internal StyleCollectionBase PointStyles => Of<PointStyle>(mDb);

        /// <summary>The styles a new drawing starts with (what the drawing template would hold).</summary>
        internal static void AddStandardStyles(Database db)
        {
            foreach (var collection in new[] { "Alignment", "Profile", "AlignmentLabelSet", "ProfileLabelSet" })
                if (Plain(db, collection).Count == 0)
                    db.AddObject(new StyleBase { Name = "Standard", Collection = collection }, ObjectId.Null);
            if (Of<FeatureLineStyle>(db).Count == 0) db.AddObject(new FeatureLineStyle { Name = "Standard" }, ObjectId.Null);
            if (Of<PointStyle>(db).Count == 0) db.AddObject(new PointStyle { Name = "Standard" }, ObjectId.Null);
            foreach (var name in new[] { "Standard", "Border Only", "Contours", "Shaded" })
                if (!db.ObjectsOf<SurfaceStyle>().Any(s => s.Name == name))
                    db.AddObject(new SurfaceStyle { Name = name }, ObjectId.Null);
        }
    }
}
