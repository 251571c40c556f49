// Stand-in for the CAD host's API: the drawing database's default contents, tables, summary info and extents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion { Current = 0 }
    public enum FindFileHint { Default = 0 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, USSurveyFeet = 21 }

    public class SecurityParameters { }

    public sealed partial class Database
    {
        /// <summary>A new drawing: block table with model space, layer table with layer "0", the named-objects dictionary.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            // noDocument is ignored here. The defaults built are also fewer than in the host's new
            // drawing, which also has paper space, layouts, text styles and linetypes.
            if (buildDefaultDrawing) BuildDefaults();
        }

        internal Database() : this(true, true) { }

        /// <summary>Creates whatever of the default contents is missing (also after a drawing file is read).</summary>
        internal void BuildDefaults()
        {
            if (BlockTableId.IsNull) AddObject(new BlockTable(), ObjectId.Null);
            if (ModelSpaceId.IsNull) AddObject(new BlockTableRecord { Name = BlockTableRecord.ModelSpace }, BlockTableId);
            if (LayerTableId.IsNull) AddObject(new LayerTable(), ObjectId.Null);
            if (!ObjectsOf<LayerTableRecord>().Any(l => l.Name == "0")) AddObject(new LayerTableRecord { Name = "0" }, LayerTableId);
            if (NamedObjectsDictionaryId.IsNull) AddObject(new DBDictionary(), ObjectId.Null);
            if (SummaryInfoData == null) SummaryInfoData = new DrawingInfo();
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => ObjectsOf<BlockTable>().FirstOrDefault()?.ObjectId ?? ObjectId.Null;
        public ObjectId LayerTableId => ObjectsOf<LayerTable>().FirstOrDefault()?.ObjectId ?? ObjectId.Null;
        public ObjectId NamedObjectsDictionaryId => ObjectsOf<DBDictionary>().FirstOrDefault(d => d.OwnerId.IsNull)?.ObjectId ?? ObjectId.Null;
        internal ObjectId ModelSpaceId => ObjectsOf<BlockTableRecord>().FirstOrDefault(b => b.OwnerId == BlockTableId && string.Equals(b.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        /// <summary>The drawing's geographic location object, or Null when the drawing has no coordinate system.</summary>
        public ObjectId GeoDataObject => ObjectsOf<GeoLocationData>().FirstOrDefault()?.ObjectId ?? ObjectId.Null;

        /// <summary>The path the drawing was read from or last saved to (empty for a new drawing).</summary>
        public string Filename { get; internal set; } = "";
        public SecurityParameters SecurityParameters { get; } = new SecurityParameters();

        internal DrawingInfo SummaryInfoData;
        public DatabaseSummaryInfo SummaryInfo
        {
            get => new DatabaseSummaryInfo(SummaryInfoData);
            set => SummaryInfoData = value.Data?.Clone() ?? new DrawingInfo();
        }

        /// <summary>Extents of the entities drawn in model space.</summary>
        public Point3d Extmin => Extents()?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);
        public Point3d Extmax => Extents()?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);

        /// <summary>
        /// Recomputed from the model-space entities on every Extmin or Extmax read, whereas the
        /// host keeps EXTMIN and EXTMAX as stored header values. With no measurable entity the
        /// result is null, so the callers return the inverted 1e20 and -1e20 points.
        /// </summary>
        Extents3d? Extents()
        {
            Extents3d? result = null;
            var ms = ModelSpaceId;
            foreach (var e in ObjectsOf<Entity>())
            {
                if (e.OwnerId != ms) continue;
                Extents3d ext;
                try { ext = e.GeometricExtents; } catch { continue; }
                if (ext.MinPoint == Point3d.Origin && ext.MaxPoint == Point3d.Origin && !e.ExtentPoints().Any()) continue;
                if (result == null) result = ext;
                else
                {
                    var a = result.Value;
                    a.AddPoint(ext.MinPoint);
                    a.AddPoint(ext.MaxPoint);
                    result = a;
                }
            }
            return result;
        }
    }

    /// <summary>The persisted summary info of a drawing (kept on the Database; written in the drawing file).</summary>
    internal class DrawingInfo
    {
        [JsonProperty] public string Title = "";
        [JsonProperty] public string Subject = "";
        [JsonProperty] public string Author = "";
        [JsonProperty] public string Keywords = "";
        [JsonProperty] public string Comments = "";
        [JsonProperty] public string HyperlinkBase = "";
        [JsonProperty] public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();

        internal DrawingInfo Clone()
        {
            var c = (DrawingInfo)MemberwiseClone();
            c.CustomProperties = new Dictionary<string, string>(CustomProperties);
            return c;
        }
    }

    public struct DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DrawingInfo data) { Data = data?.Clone() ?? new DrawingInfo(); }
        internal DrawingInfo Data { get; }
        public string Title => Data?.Title ?? "";
        public string Subject => Data?.Subject ?? "";
        public string Author => Data?.Author ?? "";
        public string Keywords => Data?.Keywords ?? "";
        public string Comments => Data?.Comments ?? "";
        public string HyperlinkBase => Data?.HyperlinkBase ?? "";
    }

    public class DatabaseSummaryInfoBuilder
    {
        readonly DrawingInfo mData;
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            mData = info.Data?.Clone() ?? new DrawingInfo();
            CustomPropertyTable = new System.Collections.Specialized.OrderedDictionary();
            foreach (var kv in mData.CustomProperties) CustomPropertyTable[kv.Key] = kv.Value;
        }
        /// <summary>Custom properties (name → value); values are kept as strings.</summary>
        public IDictionary CustomPropertyTable { get; }
        /// <summary>
        /// Only custom properties can change in this builder. The host's builder also has settable
        /// Title, Subject, Author, Keywords and Comments, which this one lacks, so those come back
        /// as they were; each value is stored through ToString, and null becomes an empty string.
        /// </summary>
        public DatabaseSummaryInfo ToDatabaseSummaryInfo()
        {
            var d = mData.Clone();
            d.CustomProperties = new Dictionary<string, string>();
            foreach (DictionaryEntry e in CustomPropertyTable) d.CustomProperties[e.Key.ToString()] = e.Value?.ToString() ?? "";
            return new DatabaseSummaryInfo(d);
        }
    }
}
