/*
 * Builds a tree of log entries in which each collection holds entity entries and named
 * sub-collections. Each add method creates the child, appends it and returns it for the caller to
 * fill in. The start time is stamped through IfcDateTime.FormatSTEP when an instance is
 * constructed.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using GeometryGym.Ifc;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Civil3D_IFC.Common.Log
{
    public abstract class LogObjectCollection : LogBaseClass
    {
        public string TimeStarted { get; set; } = "";

        /// <summary>
        /// Orders 20 and 21 put these lists after the per-object fields, which use lower orders.
        /// </summary>
        [JsonProperty(Order = 20)]
        public List<ObjectLog> Entities { get; set; } = new List<ObjectLog>();

        [JsonProperty(Order = 21)]
        public List<CollectionEntities> Collections { get; set; } = new List<CollectionEntities>();

        protected LogObjectCollection()
        {
            TimeStarted = IfcDateTime.FormatSTEP(DateTime.Now);
        }

        public ObjectLogExport AddEntity(DBObject obj,string exportAs)
        {
            ObjectLogExport entityLog = new ObjectLogExport(obj, exportAs);
            Entities.Add(entityLog);
            return entityLog;
        }

        public CollectionEntities AddCollection(string civilEntity)
        {
            CollectionEntities collection=new CollectionEntities(civilEntity);
            Collections.Add(collection);
            return collection;
        }

        /// <summary>
        /// Json.NET calls ShouldSerialize methods by property name, so an empty list is left out of
        /// the output.
        /// </summary>
        public bool ShouldSerializeEntities()
        {
            return Entities.Count > 0;
        }

        public bool ShouldSerializeCollections()
        {
            return Collections.Count > 0;
        }
    }


    public class CollectionEntities : LogObjectCollection
    {
        public CollectionEntities(string entity)
        {
            Object = entity;
        }

        public ObjectLogExport AddFeatureLine(Autodesk.Civil.DatabaseServices.CorridorFeatureLine featureLine)
        {
            // Only the export class and the type name are recorded here, so the entry carries no
            // handle or name.
            ObjectLogExport entityLog = new ObjectLogExport("IfcAnnotation.StringLine");
            entityLog.Object = nameof(Autodesk.Civil.DatabaseServices.CorridorFeatureLine);
            Entities.Add(entityLog);
            return entityLog;
        }
    }
}
