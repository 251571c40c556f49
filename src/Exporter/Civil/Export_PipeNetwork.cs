/*
 * Exports Civil 3D pipe networks into an IFC model. Each network becomes a distribution system, a
 * plain system or a constructed product, depending on the export class its log entry reports, and
 * its structures and pipes become products under it. Structures are exported before pipes and
 * recorded by ObjectId, so each pipe can find its start and end structures and link ports to them.
 * Both kinds of part get their geometry by tessellating their solid body with the transformation
 * taken from their extracted properties. The profile helpers build circular or rectangular
 * cross-section profiles and cache them per shape and part size.
 */
using System;
using System.Collections.Generic;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using System.Runtime.InteropServices;
using GeometryGym.Ifc;
using Civil3D_IFC.Forms;
using Civil3D_IFC.Common.Log;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Newtonsoft.Json;

namespace Civil3D_IFC.Exporter.Civil
{
    internal class Export_PipeNetwork
    {
        /// <summary>
        /// Maps each exported structure's ObjectId to its IFC product. It is filled while
        /// structures are exported and read by createPipeSegment to attach ports. Nothing in this
        /// class clears it, so entries from earlier networks exported by the same instance stay
        /// available for lookup.
        /// </summary>
        private Dictionary<ObjectId, IfcProduct> mDictionaryStructures = new Dictionary<ObjectId, IfcProduct>();
        /// <summary>
        /// Returns only the networks exported as distribution systems. Networks that are excluded,
        /// or exported as a plain system or product, yield null and are left out. The progress
        /// meter advances once per network whether or not it was exported, and DoEvents lets the
        /// form repaint between networks.
        /// </summary>
        internal List<IfcDistributionSystem> CreatePipeNetworks(IfcSpatialStructureElement host, IEnumerable<PipeNetworkWrapper> pipeNetworks, ExportFactory exportFactory, ProgressForm progressMeter, CollectionEntities log)
        {
            // An empty input gives a new empty list, the same result the loop would give.
            if (pipeNetworks.Count() == 0)
                return new List<IfcDistributionSystem>();

            List<IfcDistributionSystem> results = new List<IfcDistributionSystem>();

            foreach (PipeNetworkWrapper pipeNetwork in pipeNetworks)
            {
                IfcDistributionSystem system = CreatePipeNetwork(host, pipeNetwork, exportFactory, log);
                if (system != null)
                    results.Add(system);
                if (progressMeter != null)
                {
                    progressMeter.MeterProgress();
                    System.Windows.Forms.Application.DoEvents();
                }
            }
            return results;
        }
        private IfcDistributionSystem CreatePipeNetwork(IfcSpatialStructureElement nominatedHost, PipeNetworkWrapper pipeNetwork, ExportFactory exportFactory, CollectionEntities log)
        {
            DatabaseIfc databaseIfc = nominatedHost.Database;
            Network pipeNetworkObject = pipeNetwork.mNetwork;
            ObjectLogExport networkLog = log.AddEntity(pipeNetworkObject, "IfcDistributionSystem");
            NominatedMappings mapping = exportFactory.MappingExport.LayerExportMapping(pipeNetworkObject, networkLog);
            // Exclusion is not honoured when the mapping comes from a layer state, so such
            // networks are still exported.
            if (mapping != null && !(mapping.mNominatedMapping is LayerStateMapping) && mapping.ExcludedForExport())
                return null;
            // The folder decides the host. If that host is not a spatial element, the nominated
            // host is used as the container for any system created below.
            IfcProduct host = exportFactory.HostByFolderId(pipeNetworkObject.FolderId, nominatedHost, log);
            ObjectProperties properties = exportFactory.ExtractObjectProperties(pipeNetworkObject, mapping, networkLog, true);

            IfcSpatialElement container = host as IfcSpatialElement;
            if (container == null)
                container = nominatedHost;
            IfcDistributionSystem pipeNetworkIfc = null;
            IfcSystem pipeNetworkAsSystem = null;
            // The "distributionsystem" test must come first, because any key containing it also
            // contains "system". For example, "IfcDistributionSystem" lowercases to
            // "ifcdistributionsystem", which matches both tests but takes the first branch.
            string key = networkLog.ExportAs.ToLower();
            if (key.Contains("distributionsystem"))
            {
                pipeNetworkIfc = new IfcDistributionSystem(container, pipeNetworkObject.Name, IfcDistributionSystemEnum.NOTDEFINED);
                exportFactory.UpdateIfcObject(pipeNetworkIfc, pipeNetworkObject, properties);
            }
            else if (key.Contains("system"))
            {
                pipeNetworkAsSystem = new IfcSystem(container, pipeNetworkObject.Name);
                exportFactory.UpdateIfcObject(pipeNetworkAsSystem, pipeNetworkObject, properties);
            }
            else
            {
                // When the network is neither kind of system, it becomes a product itself and
                // replaces host, so its structures and pipes are built under it.
                host = exportFactory.ConstructProduct(networkLog, host, properties, null);
            }
            // Structures must be handled before pipes, because pipe ports are found through
            // mDictionaryStructures.
            foreach (Autodesk.Civil.DatabaseServices.Structure structure in pipeNetwork.mStructures)
            {
                ObjectLogExport structureLog = networkLog.AddEntity(structure, "IfcDistributionChamberElement");
                mapping = exportFactory.MappingExport.GetStructureMapping(structure, structureLog);
                // An excluded structure never enters the dictionary, so pipes that touch it get no
                // port at that end.
                if (mapping != null && mapping.ExcludedForExport())
                    continue;
                properties = exportFactory.ExtractObjectProperties(structure, mapping, structureLog, true);
                Matrix3d trans = properties.GeometryTransformation();
                IfcProductDefinitionShape pds = null;
                // The using block disposes the solid once tessellation is done. A missing body or
                // a failed tessellation leaves pds null, and the product is still built without a
                // shape.
                using (Solid3d geometry = structure.Solid3dBody)
                {
                    if (geometry != null)
                    {
                        IfcTriangulatedFaceSet ts = exportFactory.CreateTesselation(databaseIfc, geometry, trans, structureLog);
                        if (ts != null)
                            pds = new IfcProductDefinitionShape(new IfcShapeRepresentation(ts));
                    }
                }
                IfcProduct structureIfc = exportFactory.ConstructProduct(structureLog, host, properties, pds);
                if (pipeNetworkIfc != null)
                    pipeNetworkIfc.AddRelated(structureIfc);
                // A repeated structure id overwrites the earlier entry, so the last product wins.
                mDictionaryStructures[structure.Id] = structureIfc;
                exportFactory.UpdateIfcObject(structureIfc, structure, properties);
                if (pipeNetworkAsSystem != null)
                    pipeNetworkAsSystem.AddRelated(structureIfc);
                structureLog.LogObject(structureIfc);
            }

            // createPipeSegment adds each pipe to the distribution system itself. Only the
            // plain-system case needs the extra AddRelated here.
            foreach (Pipe pipe in pipeNetwork.mPipes)
            {
                IfcProduct pipeIfc = createPipeSegment(host, pipe, pipeNetworkIfc, exportFactory, networkLog);
                if (pipeIfc != null && pipeNetworkAsSystem != null)
                    pipeNetworkAsSystem.AddRelated(pipeIfc);
            }
            // The log records what the network was exported as: the distribution system, the plain
            // system or the product that hosts its parts.
            networkLog.LogObject(pipeNetworkIfc ?? pipeNetworkAsSystem ?? (IfcObject)host);
            // Null is returned when the network was exported as a plain system or product, even
            // though it was built and logged.
            return pipeNetworkIfc;
        }

        /// <summary>
        /// Any exception while building the pipe is stored in the pipe's log entry and null is
        /// returned, so one bad pipe does not stop the rest of the network.
        /// </summary>
        private IfcProduct createPipeSegment(IfcProduct host, Pipe pipe, IfcDistributionSystem system, ExportFactory exportFactory, ObjectLogExport hostLog)
        {
            ObjectLogExport pipeLog = hostLog.AddEntity(pipe, "IfcPipeSegment");

            try
            {
                NominatedMappings mapping = exportFactory.MappingExport.GetPipeMapping(pipe, pipeLog);
                if (mapping != null && mapping.ExcludedForExport())
                {
                    return null;
                }

                DatabaseIfc db = host.Database;
                ObjectProperties properties = exportFactory.ExtractObjectProperties(pipe, mapping, pipeLog, true);
                Matrix3d trans = properties.GeometryTransformation();
                IfcProductDefinitionShape pdsIfc = null;
                using (Solid3d geometry = pipe.Solid3dBody)
                {
                    if (geometry != null)
                    {
                        IfcTriangulatedFaceSet ts = exportFactory.CreateTesselation(db, geometry, trans, pipeLog);
                        if (ts != null)
                            pdsIfc = new IfcProductDefinitionShape(new IfcShapeRepresentation(ts));
                    }
                }

                IfcProduct pipeIfc = exportFactory.ConstructProduct(pipeLog, host, properties, pdsIfc);
                if (system != null)
                    system.AddRelated(pipeIfc);
                exportFactory.UpdateIfcObject(pipeIfc, pipe, properties);

                if (pipeIfc is IfcPipeSegment segment)
                {
                    // Ports take the distribution system's predefined type, or NOTDEFINED when the
                    // pipe has no such system.
                    IfcDistributionSystemEnum systemType = system != null ? system.PredefinedType : IfcDistributionSystemEnum.NOTDEFINED;

                    //connect start port
                    ObjectId startId = pipe.StartStructureId;
                    // A port pair is made only when the pipe has a valid start structure that was
                    // exported earlier and both products are IfcElements.
                    if (startId.IsValid && mDictionaryStructures.TryGetValue(startId, out var startProductIfc))
                    {
                        if (pipeIfc is IfcElement pipeElement && startProductIfc is IfcElement startHostElement)
                        {
                            // Each connection creates fresh ports on both sides, so a structure
                            // gets one port for every pipe end that meets it. The two ports are
                            // linked by an IfcRelConnectsPorts.
                            var pipePort = new IfcDistributionPort(pipeElement);
                            pipePort.PredefinedType = IfcDistributionPortTypeEnum.PIPE;
                            pipePort.SystemType = systemType;

                            var structurePort = new IfcDistributionPort(startHostElement);
                            structurePort.PredefinedType = IfcDistributionPortTypeEnum.PIPE;
                            structurePort.SystemType = systemType;

                            var portConnection = new IfcRelConnectsPorts(pipePort, structurePort);
                        }
                    }

                    //connect end port
                    ObjectId endId = pipe.EndStructureId;
                    // The end connection follows the same rules as the start, using the pipe's end
                    // structure.
                    if (endId.IsValid && mDictionaryStructures.TryGetValue(endId, out var endProductIfc))
                    {
                        if (pipeIfc is IfcElement pipeElement && endProductIfc is IfcElement endHostElement)
                        {
                            var pipePort = new IfcDistributionPort(pipeElement);
                            pipePort.PredefinedType = IfcDistributionPortTypeEnum.PIPE;
                            pipePort.SystemType = systemType;

                            var structurePort = new IfcDistributionPort(endHostElement);
                            structurePort.PredefinedType = IfcDistributionPortTypeEnum.PIPE;
                            structurePort.SystemType = systemType;

                            var portConnection = new IfcRelConnectsPorts(pipePort, structurePort);
                        }
                    }
                }

                pipeLog.LogObject(pipeIfc);
                return pipeIfc;
            }
            catch (System.Exception ex)
            {
                pipeLog.ExceptionMessage = ex.Message;
            }
            return null;
        }
        /// <summary>
        /// Round shapes get a circle profile and rectangular shapes a rectangle profile. Any other
        /// swept shape returns null.
        /// </summary>
        private IfcProfileDef profileDef(DatabaseIfc db, Pipe pipe)
        {
            if (pipe.CrossSectionalShape == SweptShapeType.Round)
                return circleProfileDef(db, pipe);
            if (pipe.CrossSectionalShape == SweptShapeType.Rectangular)
                return rectangleProfileDef(db, pipe);
            return null;
        }
        /// <summary>
        /// Circular profiles cached per instance, so pipes with the same shape and part size share
        /// one profile object.
        /// </summary>
        private Dictionary<string, IfcProfileDef> mCircularPipeProfiles = new Dictionary<string, IfcProfileDef>();

        private IfcProfileDef circleProfileDef(DatabaseIfc db, Pipe pipe)
        {
            // The cache key joins the shape name and the part size name with an underscore, so two
            // part sizes with the same name share an entry.
            string name = pipe.CrossSectionalShape.ToString() + "_" + pipe.PartSizeName;
            IfcProfileDef profile = null;
            if (mCircularPipeProfiles.TryGetValue(name, out profile))
                return profile;
            double tol = db.Tolerance;
            double outerDia = pipe.OuterDiameterOrWidth;
            double innerDia = pipe.InnerDiameterOrWidth;
            List<System.Tuple<double, double>> outerProfilePts = new List<System.Tuple<double, double>>();
            // Four points sit on the axes at the outer radius. For outerDia 0.6 they are (0.3,0),
            // (0,0.3), (-0.3,0) and (0,-0.3). The arcs through points 1-2-3 and 3-4-1 then close
            // the full circle.
            outerProfilePts.Add(new Tuple<double, double>(outerDia * 0.5, 0));
            outerProfilePts.Add(new Tuple<double, double>(0, outerDia * 0.5));
            outerProfilePts.Add(new Tuple<double, double>(-outerDia * 0.5, 0));
            outerProfilePts.Add(new Tuple<double, double>(0, -outerDia * 0.5));
            IfcCartesianPointList2D cpl = new IfcCartesianPointList2D(db, outerProfilePts);
            List<IfcSegmentIndexSelect> segs = new List<IfcSegmentIndexSelect>() { new IfcArcIndex(1, 2, 3), new IfcArcIndex(3, 4, 1) };
            IfcIndexedPolyCurve profilePolyline = new IfcIndexedPolyCurve(cpl, segs);
            // An inner diameter that is NaN or below the model tolerance gives a solid disc.
            // Otherwise the inner circle is cut out as a void, reusing the same arc indices on its
            // own four points.
            if (double.IsNaN(innerDia) || innerDia < tol)
                profile = new IfcArbitraryClosedProfileDef(pipe.PartSizeName, profilePolyline);
            else
            {
                List<System.Tuple<double, double>> innerProfilePts = new List<System.Tuple<double, double>>();
                innerProfilePts.Add(new Tuple<double, double>(innerDia * 0.5, 0));
                innerProfilePts.Add(new Tuple<double, double>(0, innerDia * 0.5));
                innerProfilePts.Add(new Tuple<double, double>(-innerDia * 0.5, 0));
                innerProfilePts.Add(new Tuple<double, double>(0, -innerDia * 0.5));
                IfcIndexedPolyCurve innerPolyline = new IfcIndexedPolyCurve(new IfcCartesianPointList2D(db, innerProfilePts), segs);
                profile = new IfcArbitraryProfileDefWithVoids(pipe.PartSizeName, profilePolyline, innerPolyline);
            }
            // The profile is cached only after it is fully built, so later pipes of the same size
            // return it straight from the lookup above.
            mCircularPipeProfiles[name] = profile;
            return profile;
        }
        private Dictionary<string, IfcProfileDef> mRectangularPipeProfiles = new Dictionary<string, IfcProfileDef>();

        /// <summary>
        /// Builds a rectangle centred on the origin, with width from the diameter-or-width values
        /// and height from the height values, cached like the circular profiles.
        /// </summary>
        private IfcProfileDef rectangleProfileDef(DatabaseIfc db, Pipe pipe)
        {
            string name = pipe.CrossSectionalShape.ToString() + "_" + pipe.PartSizeName;
            IfcProfileDef profile = null;
            if (mRectangularPipeProfiles.TryGetValue(name, out profile))
                return profile;
            double tol = db.Tolerance;
            double outerDia = pipe.OuterDiameterOrWidth;
            double innerDia = pipe.InnerDiameterOrWidth;
            double outerHeight = pipe.OuterHeight;
            double innerHeight = pipe.InnerHeight;
            List<System.Tuple<double, double>> outerProfilePts = new List<System.Tuple<double, double>>();
            // The corners run counter-clockwise from the top right. For width 0.8 and height 0.4
            // they are (0.4,0.2), (-0.4,0.2), (-0.4,-0.2) and (0.4,-0.2). The line index 1,2,3,4,1
            // returns to the first point to close the outline.
            outerProfilePts.Add(new Tuple<double, double>(outerDia * 0.5, outerHeight * 0.5));
            outerProfilePts.Add(new Tuple<double, double>(-outerDia * 0.5, outerHeight * 0.5));
            outerProfilePts.Add(new Tuple<double, double>(-outerDia * 0.5, -outerHeight * 0.5));
            outerProfilePts.Add(new Tuple<double, double>(outerDia * 0.5, -outerHeight * 0.5));
            IfcCartesianPointList2D cpl = new IfcCartesianPointList2D(db, outerProfilePts);
            List<IfcSegmentIndexSelect> segs = new List<IfcSegmentIndexSelect>() { new IfcLineIndex(new List<int>() { 1, 2, 3, 4, 1 }) };
            IfcIndexedPolyCurve profilePolyline = new IfcIndexedPolyCurve(cpl, segs);
            // Only the inner height decides whether a void is added. The inner width is used as
            // read.
            if (double.IsNaN(innerHeight) || innerHeight < tol)
                profile = new IfcArbitraryClosedProfileDef(pipe.PartSizeName, profilePolyline);
            else
            {
                List<System.Tuple<double, double>> innerProfilePts = new List<System.Tuple<double, double>>();
                innerProfilePts.Add(new Tuple<double, double>(innerDia * 0.5, innerHeight * 0.5));
                innerProfilePts.Add(new Tuple<double, double>(-innerDia * 0.5, innerHeight * 0.5));
                innerProfilePts.Add(new Tuple<double, double>(-innerDia * 0.5, -innerHeight * 0.5));
                innerProfilePts.Add(new Tuple<double, double>(innerDia * 0.5, -innerHeight * 0.5));
                IfcIndexedPolyCurve innerPolyline = new IfcIndexedPolyCurve(new IfcCartesianPointList2D(db, innerProfilePts), segs);
                profile = new IfcArbitraryProfileDefWithVoids(pipe.PartSizeName, profilePolyline, innerPolyline);
            }
            // Cached under the same shape-and-size key used for the lookup at the top of the
            // method.
            mRectangularPipeProfiles[name] = profile;
            return profile;
        }
    }
}
