// Stand-in for the CAD host's API: the civil drawing settings (units, speed, object layers, default styles), kept in the drawing.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;

namespace Autodesk.Civil.Settings
{
    public enum DrawingUnitType { Feet, Meters }
    /// <summary>
    /// This stub lists only two object types, whereas Civil 3D's enumeration covers many more
    /// feature types.
    /// </summary>
    public enum SettingsObjectLayerType { Alignment, Profile }

    /// <summary>The drawing's civil settings: one object per drawing, created with the standard styles when missing.</summary>
    public class SettingsRoot : DBObject
    {
        [JsonProperty] internal DrawingUnitType DrawingUnits = DrawingUnitType.Meters;
        [JsonProperty] internal SpeedUnitType SpeedUnit = SpeedUnitType.KilometerPerHour;
        [JsonProperty] internal string AlignmentLayer = "0";
        [JsonProperty] internal string ProfileLayer = "0";
        [JsonProperty] internal string AlignmentStyle = "Standard";
        [JsonProperty] internal string AlignmentLabelSet = "Standard";
        [JsonProperty] internal string ProfileStyle = "Standard";
        [JsonProperty] internal string ProfileLabelSet = "Standard";
        [JsonProperty] internal List<UDPClassification> PointUDPClassifications = new List<UDPClassification>();

        internal static SettingsRoot Ensure(Database db)
        {
            var settings = db.ObjectsOf<SettingsRoot>().FirstOrDefault();
            if (settings != null) return settings;
            settings = new SettingsRoot();
            db.AddObject(settings, ObjectId.Null);
            StylesRoot.AddStandardStyles(db);
            return settings;
        }

        public SettingsDrawing DrawingSettings => new SettingsDrawing(this);

        public T GetSettings<T>() where T : SettingsForFeature
        {
            SettingsForFeature result = null;
            if (typeof(T) == typeof(SettingsAlignment)) result = new SettingsAlignment(this);
            else if (typeof(T) == typeof(SettingsProfile)) result = new SettingsProfile(this);
            // Any type other than the alignment or profile settings gives null in this stub,
            // whereas Civil 3D returns settings for its other feature types as well.
            return (T)result;
        }
    }

    public class SettingsDrawing
    {
        readonly SettingsRoot mRoot;
        internal SettingsDrawing(SettingsRoot root) { mRoot = root; }
        public SettingsUnitZone UnitZoneSettings => new SettingsUnitZone(mRoot.DrawingUnits);
        public SettingsAmbient AmbientSettings => new SettingsAmbient(mRoot.SpeedUnit);
        public SettingsObjectLayers ObjectLayerSettings => new SettingsObjectLayers(mRoot);
    }

    public class SettingsUnitZone
    {
        internal SettingsUnitZone(DrawingUnitType units) { DrawingUnits = units; }
        public DrawingUnitType DrawingUnits { get; }
    }

    public class SettingsAmbient
    {
        internal SettingsAmbient(SpeedUnitType unit) { Speed = new SettingsSpeed(unit); }
        public SettingsSpeed Speed { get; }

        public class SettingsSpeed
        {
            internal SettingsSpeed(SpeedUnitType unit) { Unit = new Property<SpeedUnitType>(unit); }
            public Property<SpeedUnitType> Unit { get; }
        }
    }

    public class SettingsObjectLayers
    {
        readonly SettingsRoot mRoot;
        internal SettingsObjectLayers(SettingsRoot root) { mRoot = root; }
        public SettingsObjectLayer GetObjectLayerSetting(SettingsObjectLayerType type)
        {
            string name = type == SettingsObjectLayerType.Profile ? mRoot.ProfileLayer : mRoot.AlignmentLayer;
            var layer = mRoot.Database.ObjectsOf<LayerTableRecord>().FirstOrDefault(l => l.Name == name)
                ?? mRoot.Database.ObjectsOf<LayerTableRecord>().FirstOrDefault(l => l.Name == "0");
            return new SettingsObjectLayer(layer?.ObjectId ?? ObjectId.Null);
        }
    }

    public class SettingsObjectLayer
    {
        internal SettingsObjectLayer(ObjectId layerId) { LayerId = layerId; }
        public ObjectId LayerId { get; }
    }

    public abstract class SettingsForFeature
    {
        internal readonly SettingsRoot mRoot;
        internal SettingsForFeature(SettingsRoot root) { mRoot = root; }
    }

    public class SettingsAlignment : SettingsForFeature
    {
        internal SettingsAlignment(SettingsRoot root) : base(root) { }
        public SettingsStyles StyleSettings => new SettingsStyles(mRoot);

        public class SettingsStyles
        {
            internal SettingsStyles(SettingsRoot root)
            {
                AlignmentStyle = new Property<string>(root.AlignmentStyle);
                AlignmentLabelSet = new Property<string>(root.AlignmentLabelSet);
            }
            public Property<string> AlignmentStyle { get; }
            public Property<string> AlignmentLabelSet { get; }
        }
    }

    public class SettingsProfile : SettingsForFeature
    {
        internal SettingsProfile(SettingsRoot root) : base(root) { }
        public SettingsStyles StyleSettings => new SettingsStyles(mRoot);

        public class SettingsStyles
        {
            internal SettingsStyles(SettingsRoot root)
            {
                ProfileStyle = new Property<string>(root.ProfileStyle);
                ProfileLabelSet = new Property<string>(root.ProfileLabelSet);
            }
            public Property<string> ProfileStyle { get; }
            public Property<string> ProfileLabelSet { get; }
        }
    }
}
