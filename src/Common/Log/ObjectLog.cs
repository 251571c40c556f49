/*
 * Records, as Json.NET-serializable entries, what happened to each object during export or import.
 * ObjectLog adds identity fields (name, handle, codes, IFC GlobalId) and messages to the inherited
 * collection tree. ObjectLogExport adds how the object was classified: SetMapping may replace
 * ExportAs, and LogObject later compares the created IFC class against whatever ExportAs then
 * holds. ObjectLogImport is filled straight from an IFC object definition. Products with a
 * representation get a nested summary reduced to item types and vertex and face counts.
 */
using Autodesk.AutoCAD.DatabaseServices;
using GeometryGym.Ifc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Civil3D_IFC.Common.Log
{
    /// <summary>
    /// Adds identity and message fields, plus add overloads for Civil baselines and plain named
    /// entries that, unlike the inherited one, take no DBObject.
    /// </summary>
    public abstract class ObjectLog : LogObjectCollection
    {
        /// <summary>
        /// Json.NET writes properties in ascending Order: messages (1) come first, then name,
        /// handle and GlobalId (2), codes (3), mapping details (8 to 12) and child lists (20, 21).
        /// </summary>
        [JsonProperty(Order = 2)]
        public string Name { get; set; }

        [JsonProperty(Order = 2)]
        public string Handle { get; set; }

        [JsonProperty(Order = 3)]
        public string Code { get; set; }

        [JsonProperty(Order = 3)]
        public List<string> Codes { get; set; }

        [JsonProperty(Order = 1)]
        public string ExceptionMessage { get; set; }

        [JsonProperty(Order = 1)]
        public string WarningMessage { get; set; }

        [JsonProperty(Order = 1)]
        public List<string> ErrorMessages { get; }=new List<string>();

        [JsonProperty(Order = 2)]
        public string IfcGlobalId { get; set; } = "";

        /// <summary>
        /// Clears the time the base constructor just stamped, so object entries carry no start time
        /// while CollectionEntities keep theirs.
        /// </summary>
        public ObjectLog():base()
        {
            TimeStarted = null;
        }

        public ObjectLogExport AddEntity(Autodesk.Civil.DatabaseServices.Baseline baseline,string exportAs)
        {
            ObjectLogExport entityLog = new ObjectLogExport(exportAs);
            entityLog.Name = baseline.Name;
            entityLog.Object = @"Baseline";
            // Baselines are marked as taking their GlobalId from the Civil GUID, while the region
            // and string overloads leave the default, Generated.
            entityLog.SourceIfcGlobalId = GlobalIdSource.CivilGuid;
            Entities.Add(entityLog);
            return entityLog;
        }

        public ObjectLogExport AddEntity(Autodesk.Civil.DatabaseServices.BaselineRegion baselineRegion,string exportAs)
        {
            ObjectLogExport entityLog = new ObjectLogExport(exportAs);
            entityLog.Name = baselineRegion.Name;
            entityLog.Object = @"BaselineRegion";
            Entities.Add(entityLog);
            return entityLog;
        }

        public ObjectLogExport AddEntity(string entity,string exportAs)
        {
            ObjectLogExport entityLog = new ObjectLogExport(exportAs);
            entityLog.Object = entity;
            Entities.Add(entityLog);
            return entityLog;
        }

        /// <summary>
        /// Returns the handle string it assigns; a null obj returns null and leaves any earlier
        /// Handle in place.
        /// </summary>
        public string SetHandle(DBObject obj)
        {
            if (obj != null)
            {
                return Handle = Civil3DUtils.HandleToString(obj);
            }
            return null;
        }

        public bool ShouldSerializeErrorMessages()
        {
            return ErrorMessages.Count > 0;
        }
    }

    /// <summary>
    /// Generated is the zero value, so it is what any entry reports unless a source is set
    /// explicitly.
    /// </summary>
    public enum GlobalIdSource
    {
        Generated,
        Deterministic,
        ExistingProperty,
        CivilGuid,
        GeneratedAndStored,
    }

    /// <summary>
    /// Constructors chain from (obj, exportAs) to (exportAs) to the parameterless one, so every
    /// export entry ends up with TimeStarted cleared by ObjectLog.
    /// </summary>
    public class ObjectLogExport : ObjectLog
    {
        [JsonProperty(Order = 2)]
        public string ExportAs { get; set; }

        [JsonProperty(Order = 2)]
        public string ExportedClass { get; set; }

        /// <summary>
        /// StringEnumConverter writes the member name, such as "Layer", instead of its number.
        /// </summary>
        [JsonProperty(Order = 8)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ClassMapSource SourceClassMap { get; set; }

        [JsonProperty(Order = 9)]
        public string ClassMapRegex { get; set; }

        [JsonProperty(Order = 10)]
        public string ClassMapFile { get; set; }

        [JsonProperty(Order = 11)]
        [JsonConverter(typeof(StringEnumConverter))]
        public GlobalIdSource SourceIfcGlobalId { get; set; }

        [JsonProperty(Order=12)]
        public ProductRepresentationLog Representation { get; set; }

        public ObjectLogExport():base()
        {

        }

        public ObjectLogExport(string exportAs):this()
        {
            ExportAs = exportAs;
        }

        public ObjectLogExport(DBObject obj,string exportAs):this(exportAs)
        {
            SetEntity(obj);
        }

        /// <summary>
        /// Requires ExportAs to be set, because Split on a null ExportAs throws.
        /// </summary>
        public void LogObject(IfcObject obj)
        {
            IfcGlobalId = obj.GlobalId;
            string className = obj.StepClassName;
            // Case-insensitive test of the class before any ".": ExportAs "IfcWall.STANDARD" against
            // class "IfcWall" matches, so ExportedClass stays empty and is not serialized; it is
            // written only when the created class differs.
            if(string.Compare(ExportAs.Split('.')[0], className, true) != 0)
            {
                ExportedClass = className;
            }
            // Only products with a representation get a shape summary; other objects leave
            // Representation null, and it is then omitted.
            if(obj is IfcProduct product&&product.Representation!=null)
            {
                Representation = new ProductRepresentationLog(product.Representation);
            }
        }

        /// <summary>
        /// Always records the mapping source and regex. A mapping that disables export marks the
        /// entry as excluded and leaves ExportAs as it was. Otherwise, a non-empty mIfcExportAs
        /// replaces ExportAs with mapping.IfcExportAs applied to the current value and records the
        /// mapping file. The return value is the resulting ExportAs in every case.
        /// </summary>
        internal string SetMapping(Civil3D_IFC.Exporter.Mapping mapping,ClassMapSource source)
        {
            SourceClassMap= source;
            ClassMapRegex = mapping.mRegex.ToString();
            if(!mapping.mExport)
            {
                SetExcludedByMapping(mapping.mSource);
            }
            else if(!string.IsNullOrEmpty(mapping.mIfcExportAs))
            {
                ExportAs = mapping.IfcExportAs(ExportAs);
                ClassMapFile = mapping.mSource;
            }
            return ExportAs;
        }

        /// <summary>
        /// A null obj leaves the entry untouched. Object takes the runtime type's short name, so a
        /// derived type is logged under its own name, and Name is read only from Civil entities.
        /// </summary>
        public void SetEntity(DBObject obj)
        {
            if (obj != null)
            {
                if(obj is Autodesk.Civil.DatabaseServices.Entity ent)
                {
                    Name = ent.Name;
                }
                Object = obj.GetType().Name;
                SetHandle(obj);
            }
        }
        public bool ShouldSerializeExportedClass()
        {
            return !string.IsNullOrEmpty(ExportedClass);
        }

        public bool ShouldSerializeRepresentation()
        {
            return Representation != null;
        }
    }

    public class ObjectLogImport : ObjectLog
    {
        [JsonProperty(Order = 2)]
        public string ClassName { get; set; }

        public ObjectLogImport():base()
        {
            
        }

        /// <summary>
        /// A null or empty product name leaves Name null rather than copying an empty string.
        /// </summary>
        public ObjectLogImport(IfcObjectDefinition product):base()
        {   
            IfcGlobalId = product.GlobalId;
            if (!string.IsNullOrEmpty(product.Name))
                Name = product.Name;
            ClassName = product.StepClassName;
            TimeStarted = null;
        }
    }

    public class ProductRepresentationLog
    {
        public List<ShapeModelLog>  Shapes { get; set; } = new List<ShapeModelLog>();

        /// <summary>
        /// Adds one shape entry per shape model, in the representation's order.
        /// </summary>
        public ProductRepresentationLog(IfcProductDefinitionShape representation):base()
        {
            foreach (IfcShapeModel shape in  representation.Representations)
            {
                Shapes.Add(new ShapeModelLog(shape));
            }
        }
    }

    public class ShapeModelLog
    {
        public string Identifier { get; set; }
        public string Type { get; set; }
        public List<RepresentationItemLog> Items { get; set; } = new List<RepresentationItemLog>();

        public ShapeModelLog(IfcShapeModel shape) : base()
        {
            Identifier = shape.RepresentationIdentifier;
            Type = shape.RepresentationType;
            foreach (IfcRepresentationItem ri in shape.Items)
            {
                Items.Add(new RepresentationItemLog(ri));
            }
        }
    }

    public class RepresentationItemLog
    {
        public string Type { get; set; }
        public int VertexCount {  get; set; }
        public int FaceCount { get; set; }

        public bool ShouldSerializeVertexCount()
        {
            return VertexCount > 0;
        }

        public bool ShouldSerializeFaceCount()
        {
            return FaceCount > 0;
        }

        /// <summary>
        /// A square stored as an IfcTriangulatedFaceSet with 4 coordinates and 2 index triples
        /// gives VertexCount 4 and FaceCount 2. Items that are neither tessellated face sets nor
        /// indexed poly curves keep both counts at 0, and the ShouldSerialize methods then omit
        /// them.
        /// </summary>
        public RepresentationItemLog(IfcRepresentationItem item)
        {
            Type=item.StepClassName;
            IfcCartesianPointList points = null;
            if(item is IfcTessellatedFaceSet tessFaceSet)
            {
                points=tessFaceSet.Coordinates;
                if(tessFaceSet is IfcTriangulatedFaceSet triangulated)
                {
                    // Each CoordIndex entry is one triangle, so its count is the triangle count.
                    FaceCount = triangulated.CoordIndex.Count;
                }
                else if(tessFaceSet is IfcPolygonalFaceSet polygonSet)
                {
                    FaceCount=polygonSet.Faces.Count;
                }
            }
            else if(item is IfcIndexedPolyCurve curve)
            {
                points = curve.Points;
            }
            if(points is IfcCartesianPointList3D points3d)
            {
                VertexCount = points3d.CoordList.Count;
            }
            else if(points is IfcCartesianPointList2D points2d)
            {
                VertexCount = points2d.CoordList.Count;
            }
        }
    }

    public enum EntityType
    {
        Surfaces,
        Sites,
        Alignments,
        Siteless_Alignments,
        Siteless_FeatureLines,
        Cogo_Points,
        Pipe_Networks,
        Pressure_Pipe_Networks,
        Bridges,
        Corridors,
        Block_References,
        Solids,
        Bodies,
        Polyface_Meshes,
        Points,
        Polylines,
        Lines,
        Arcs,
        Circles,
        Ellipses,
        Splines,
        SubD_Meshes,
        AutoCADSurfaces,
        Other_Entities
    }

    /// <summary>
    /// Default is the zero value, so an entry on which SetMapping never ran reports Default.
    /// </summary>
    public enum ClassMapSource
    {
        Default,
        Property,
        Layer,
        Code,
        Style,
        Naming,
    }
}
