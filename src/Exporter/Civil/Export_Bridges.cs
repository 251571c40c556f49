/*
 * Converts Civil 3D bridge objects into an IFC bridge with parts and elements under it.
 * CreateBridges converts each wrapped bridge in turn. A bridge that throws becomes an error event,
 * and the loop moves on to the next one. convert builds the bridge product under the host
 * facility. It adds an optional substructure part and an optional superstructure part, then places
 * abutments, piers, foundations, girders, the deck and generic objects below them. Each leaf
 * object is exploded into its supported pieces by convertCivilEntity and handed to the export
 * factory. Layer mappings decide, object by object, whether that object is skipped.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Forms;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Civil3D_IFC.Exporter.Civil
{
    class Export_Bridges
    {
        /// <summary>
        /// Returns the converted bridges in input order. Bridges excluded by mapping, or that threw
        /// during conversion, are left out, so the list can be shorter than the input. An empty
        /// sequence gives an empty list.
        /// </summary>
        internal List<IfcProduct> CreateBridges(IfcSpatialStructureElement facility, IEnumerable<BridgeWrapper> bridges, ExportFactory exportFactory, ProgressForm progressMeter, CollectionEntities log)
        {
            var ifcProducts = new List<IfcProduct>();
            foreach (var bridgeWrapper in bridges)
            {
                // The log entry is made outside the try, so a bridge that fails still has an entry
                // in the export log.
                var bridgeLog = log.AddEntity(bridgeWrapper.mBridge, "IfcBridge");
                try
                {
                    var ifcProduct = convert(bridgeWrapper, facility, exportFactory, bridgeLog);
                    if (ifcProduct != null)
                        ifcProducts.Add(ifcProduct);
                }
                catch (Exception exc)
                {
                    // Only the exception message is recorded. Nothing here undoes IFC objects that
                    // were already constructed for this bridge before the exception.
                    Civil3DEvent.AddErrorEvent("Bridge " + bridgeWrapper.mBridge.ObjectId.ToString(), exc.Message);
                }
                if (progressMeter != null)
                {
                    progressMeter.MeterProgress();
                    // Pumps the message loop so the progress form can repaint during a long
                    // export.
                    Application.DoEvents();
                }
            }
            return ifcProducts;
        }

        IfcProduct convert(BridgeWrapper bridgeWrapper, IfcSpatialStructureElement host, ExportFactory exportFactory, ObjectLogExport log)
        {
            var bridge = bridgeWrapper.mBridge;
            // The bridge-level mapping is checked first. When it excludes the bridge, none of its
            // parts are exported either, and null is returned.
            var mapping = exportFactory.MappingExport.LayerExportMapping(bridge, log);
            if (mapping != null && mapping.ExcludedForExport())
                return null;

            ObjectProperties bridgeProperties = exportFactory.ExtractObjectProperties(bridge, mapping, log, true);
            var ifcbridge = exportFactory.ConstructProduct(log, host, bridgeProperties);
            ifcbridge.Name = bridge.Name;
            exportFactory.UpdateIfcObject(ifcbridge, bridge, bridgeProperties);
            log.LogObject(ifcbridge);

            // Maps abutment and pier ids to their IFC part and log so that foundations can be
            // hosted under the support they belong to. It must be filled by the abutment and pier
            // loops before the foundation loop reads it.
            Dictionary<ObjectId, ProductWrapper> idToProduct = new Dictionary<ObjectId, ProductWrapper>();
            if ((bridgeWrapper.mAbutments.Count > 0) || (bridgeWrapper.mPiers.Count > 0) || (bridgeWrapper.mFoundations.Count > 0))
            {
                // The substructure part exists only when there is at least one abutment, pier or
                // foundation. Its log entry has an empty name because no drawing object backs it.
                var partLog = log.AddEntity("", "IfcBridgePart.SUBSTRUCTURE");
                // No source object is given, so the part takes its coordinate system from the
                // bridge properties.
                var partProperties = new ObjectProperties(exportFactory, null, partLog, bridgeProperties.mCoordinateSystem3d);
                var ifcpart = exportFactory.ConstructProduct(partLog, ifcbridge, partProperties);
                // UsageType is set only when the factory returned a facility part. Any other
                // product type keeps its default.
                if (ifcpart is IfcFacilityPart substructurePart)
                    substructurePart.UsageType = IfcFacilityUsageEnum.VERTICAL;
                partLog.LogObject(ifcpart);                

                if (bridgeWrapper.mAbutments.Count > 0)
                {
                    string subtype = "IfcBridgePart.ABUTMENT";
                    foreach (BridgeAbutment part in bridgeWrapper.mAbutments)
                    {
                        var myLog = partLog.AddEntity(part, subtype);
                        var myProperties = new ObjectProperties(exportFactory, null, myLog, partProperties.mCoordinateSystem3d);
                        var myIfcpart = exportFactory.ConstructProduct(myLog, ifcpart, myProperties);
                        myIfcpart.Name = part.Name;
                        if (myIfcpart is IfcFacilityPart abutPart)
                            abutPart.UsageType = IfcFacilityUsageEnum.LONGITUDINAL;
                        myLog.LogObject(myIfcpart);
                        // The abutment is registered before its mapping check, so a foundation can
                        // still attach to it even when the abutment's own geometry is excluded.
                        idToProduct[part.Id] = new ProductWrapper(myIfcpart, myLog);

                        var iteratorLog = myLog.AddEntity(part, "IfcWall.Abutment");
                        // The mapping variable is overwritten on every object, so each check uses
                        // that object's own layer mapping.
                        mapping = exportFactory.MappingExport.LayerExportMapping(part, iteratorLog);
                        if ((mapping == null) || (mapping.ExcludedForExport() == false))
                            convertCivilEntity(part, myIfcpart, mapping, iteratorLog, exportFactory);
                    }
                }                
                if (bridgeWrapper.mPiers.Count > 0)
                {
                    string subtype = "IfcBridgePart.PIER";
                    foreach (BridgePier part in bridgeWrapper.mPiers)
                    {
                        var myLog = partLog.AddEntity(part, subtype);
                        var myProperties = new ObjectProperties(exportFactory, null, myLog, partProperties.mCoordinateSystem3d);
                        var myIfcpart = exportFactory.ConstructProduct(myLog, ifcpart, myProperties);
                        myIfcpart.Name = part.Name;
                        if (myIfcpart is IfcFacilityPart pierPart)
                            pierPart.UsageType = IfcFacilityUsageEnum.LONGITUDINAL;
                        myLog.LogObject(myIfcpart);
                        // The pier is registered before its own mapping check, just like an
                        // abutment.
                        idToProduct[part.Id] = new ProductWrapper(myIfcpart, myLog);

                        var iteratorLog = myLog.AddEntity(part, "IfcColumn.PIERSTEM");
                        mapping = exportFactory.MappingExport.LayerExportMapping(part, iteratorLog);
                        if ((mapping == null) || (mapping.ExcludedForExport() == false))
                        {
                            iteratorLog.LogObject(myIfcpart);
                            convertCivilEntity(part, myIfcpart, mapping, iteratorLog, exportFactory);
                        }
                    }
                }
                // Both ids are looked up, and the abutment lookup runs last. If an abutment id is
                // set but not found, TryGetValue resets pw to null and discards a pier match.
                // Example: PierId is found and AbutmentId is set but missing, so pw ends up null
                // and the footing goes under the substructure part.
                foreach (BridgeFoundation part in bridgeWrapper.mFoundations)
                {
                    ProductWrapper pw = null;
                    if (part.PierId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                        idToProduct.TryGetValue(part.PierId, out pw);
                    if (part.AbutmentId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                        idToProduct.TryGetValue(part.AbutmentId, out pw);
                    // When no support part is found, the footing falls back to the substructure
                    // part and its log.
                    IfcProduct footingHost = ifcpart;
                    ObjectLogExport footingHostLog = partLog;
                    if (pw != null)
                    {
                        footingHost = pw.mProduct;
                        footingHostLog = pw.mLog;
                    }
                    var ifcLog = footingHostLog.AddEntity(part, "IfcFooting");
                    mapping = exportFactory.MappingExport.LayerExportMapping(part, ifcLog);
                    if ((mapping == null) || (mapping.ExcludedForExport() == false))
                        convertCivilEntity(part, footingHost, mapping, ifcLog, exportFactory);
                }
            }

            // The superstructure part is created only when the bridge has girders or a deck.
            if ((bridgeWrapper.mGirders.Count > 0) || (bridgeWrapper.mDeck != null))
            {
                string subtype = "IfcBridgePart.SUPERSTRUCTURE";
                var partLog = log.AddEntity("", subtype);
                var partProperties = new ObjectProperties(exportFactory, null, partLog, bridgeProperties.mCoordinateSystem3d);
                var ifcpart = exportFactory.ConstructProduct(partLog, ifcbridge, partProperties);
                ifcpart.Name = "SuperStructure";
                if (ifcpart is IfcFacilityPart superPart)
                    superPart.UsageType = IfcFacilityUsageEnum.VERTICAL;
                partLog.LogObject(ifcpart);

                // Girders hang directly under the superstructure part, with no per-girder IFC
                // part.
                foreach (BridgeGirder part in bridgeWrapper.mGirders)
                {
                    var myLog = partLog.AddEntity(part, "IfcBeam.GIRDER");
                    mapping = exportFactory.MappingExport.LayerExportMapping(part, myLog);
                    if ((mapping == null) || (mapping.ExcludedForExport() == false))
                        convertCivilEntity(part, ifcpart, mapping, myLog, exportFactory);
                }
                if (bridgeWrapper.mDeck != null)
                {
                    var myDeckObject = bridgeWrapper.mDeck;
                    var myLog = partLog.AddEntity(myDeckObject, "IfcPavement.Deck");
                    mapping = exportFactory.MappingExport.LayerExportMapping(myDeckObject, myLog);
                    if ((mapping == null) || (mapping.ExcludedForExport() == false))
                        convertCivilEntity(myDeckObject, ifcpart, mapping, myLog, exportFactory);
                }                
            }

            // Generic objects go directly under the bridge. They are exported even when neither a
            // substructure nor a superstructure part was built.
            foreach (BridgeGenericObject part in bridgeWrapper.mGenerics)
            {
                var myLog = log.AddEntity(part, "IfcBuiltElement");
                mapping = exportFactory.MappingExport.LayerExportMapping(part, myLog);
                if ((mapping == null) || (mapping.ExcludedForExport() == false))
                    convertCivilEntity(part, ifcbridge, mapping, myLog, exportFactory);
            }
            return ifcbridge;
        }

        /// <summary>
        /// The entity is exploded into a collection that is then filtered to supported object
        /// types. The original entity and those pieces are passed to the factory. Callers here
        /// ignore the returned product.
        /// </summary>
        IfcProduct convertCivilEntity(Autodesk.Civil.DatabaseServices.Entity entity, IfcProduct host, NominatedMappings mapping, ObjectLogExport log, ExportFactory exportFactory)
        {
            var objColl = new DBObjectCollection();
            entity.Explode(objColl);
            var libraryEntities = CivilObjectCollections.FilterSupportedObjects(objColl);
            return exportFactory.convertAutoCADEntity(entity, libraryEntities, host, mapping, log);
        }
    }
}
