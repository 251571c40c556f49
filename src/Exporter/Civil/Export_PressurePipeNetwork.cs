/*
 * Converts Civil 3D pressure pipe networks into IFC objects. Each network becomes an
 * IfcDistributionSystem, a plain IfcSystem or another product, depending on the export type its
 * log entry resolves to. Its fittings, pipes and appurtenances become products placed under it,
 * with tessellated bodies. CreatePressurePipeNetworks calls CreatePipeNetwork once per network.
 * CreatePipeNetwork builds fittings inline and hands pipes to createPipeSegment and appurtenances
 * to createFlowElement. Every part follows the same order: a nested log entry, an exclusion check
 * on its mapping, properties and transform, product construction, an optional body representation,
 * the object update, and finally logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using GeometryGym.Ifc;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;


using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Forms;
using Civil3D_IFC.Civil3D;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Callers use CreatePressurePipeNetworks; the other methods are private steps it drives for
    /// one network or one part.
    /// </summary>
    internal class Export_PressurePipeNetwork
    {
		
        /// <summary>
        /// Enumerate and Extract the Pressure Pipe Networks in a drawing.
        /// </summary>

        internal List<IfcDistributionSystem>             CreatePressurePipeNetworks(
            IfcSpatialStructureElement                  nominatedHost, 
            IEnumerable<PressurePipeNetworkWrapper>     pressurePipeNetworks,
            ExportFactory                               exportFactory,
            ProgressForm                                progressMeter,
            CollectionEntities                       log)
        {
            // Count() enumerates the sequence once before the loop enumerates it again; an empty
            // input returns a fresh empty list and touches neither the transaction nor the
            // progress meter.
            if (pressurePipeNetworks.Count() == 0)
                return new List<IfcDistributionSystem>();

            // Variables
            Transaction transaction = exportFactory.Transaction;



			// Holds only the networks exported as IfcDistributionSystem, because CreatePipeNetwork
			// returns null for excluded networks and for those exported as a plain system or other
			// product.
			var ifcPressurePipeNetworks = new List<IfcDistributionSystem>();


            // The meter advances once per input network, whether or not a distribution system came
            // back for it.
            foreach (PressurePipeNetworkWrapper pressurePipeNetwork in pressurePipeNetworks)
            {
                IfcDistributionSystem pressurePipeNetwork_element = CreatePipeNetwork(     
                    nominatedHost,
                    pressurePipeNetwork,
                    exportFactory,
                    log);

                if (pressurePipeNetwork_element != null)
                    ifcPressurePipeNetworks.Add(pressurePipeNetwork_element);

				if (progressMeter != null)
				{
					progressMeter.MeterProgress();
					// Pumps the Windows message queue so the progress form can repaint during a
					// long export.
					Application.DoEvents();
				}
			}

            return ifcPressurePipeNetworks;
        }


        /// <summary>
        /// Creates the a single Pressure Pipe Network element
        /// </summary>

        private IfcDistributionSystem     CreatePipeNetwork(    
            IfcSpatialElement               nominatedHost, 
            PressurePipeNetworkWrapper      pipeNetwork,
            ExportFactory                   exportFactory,

            CollectionEntities           log)
        {
            // Variables
            DatabaseIfc database = nominatedHost.Database;

            PressurePipeNetwork pressurePipeNetwork = pipeNetwork.mNetwork;
			// The network's log entry is created before the mapping is checked, so an excluded
			// network still appears in the log. All part log entries are nested under this one. A
			// non-null mapping that is not a LayerStateMapping and is marked excluded drops the
			// whole network, parts included.
			ObjectLogExport entityLog = log.AddEntity(pressurePipeNetwork, "IfcDistributionSystem");

			// Variables
			NominatedMappings exportMapping =
				exportFactory.MappingExport.LayerExportMapping(pressurePipeNetwork, entityLog);

            // 4. Discipline - mapping is all or nothing.
            if (exportMapping != null)
                if (!(exportMapping.mNominatedMapping is LayerStateMapping))
                    if (exportMapping.ExcludedForExport())
                        return null;
			// Find Host Element
			IfcProduct productHost = exportFactory.HostByFolderId(pressurePipeNetwork.FolderId, nominatedHost, log);
			// The folder lookup may return a product that is not a spatial element, or null; the
			// network itself then falls back to the nominated host, while productHost keeps the
			// lookup result for the parts.
			IfcSpatialElement host = productHost as IfcSpatialElement;
			if(host == null)
				host = nominatedHost;

			// The extracted properties are applied to whichever network object is created below;
			// the variable is later reused for each fitting's properties.
			ObjectProperties networkProperties 
                = exportFactory.ExtractObjectProperties(pressurePipeNetwork, exportMapping, entityLog, true);



            // At most one of these is set, and only ifcNetwork is returned, so a network exported
            // as a plain system or product yields null to the caller even though its objects were
            // written.
            IfcDistributionSystem ifcNetwork        = null;
            IfcSystem             ifcNetworkSystem  = null;

            // Lower-casing makes the checks case-insensitive. "distributionsystem" must be tested
            // first because it also contains "system". For example, "IfcDistributionSystem" takes
            // the first branch, "IfcSystem" the second, and anything else, such as a proxy type,
            // goes to ConstructProduct.
            string entity_type = entityLog.ExportAs.ToLower();


            if (entity_type.Contains("distributionsystem"))
            {
                ifcNetwork 
                    = new IfcDistributionSystem(host, pressurePipeNetwork.Name);
                exportFactory.UpdateIfcObject(ifcNetwork, pressurePipeNetwork, networkProperties);
            }
            else if (entity_type.Contains("system"))
            {
                ifcNetworkSystem 
                    = new IfcSystem(host, pressurePipeNetwork.Name);
                exportFactory.UpdateIfcObject(ifcNetworkSystem, pressurePipeNetwork, networkProperties);
            }
            else
            {
                 // In the fallback case the constructed product replaces productHost, so every
                 // fitting, pipe and appurtenance below is hosted under the network's own product
                 // instead of the folder host.
                 productHost = exportFactory.ConstructProduct
                    (entityLog, productHost, networkProperties, null);
            }



            // Create each fitting as a separate element...
            foreach (PressureFitting fitting in pipeNetwork.mFittings)
            {
                // Part types not listed below keep this plain fitting type. Tee, Cross and Generic
                // share the junction type through case fall-through, and Valve, Pump and Hydrant
                // map to their own IFC classes.
                string ifc_type = "IfcPipeFitting";
                switch (fitting.PartType)
                {
				    case PressurePartType.Bend:           ifc_type = "IfcPipeFitting.BEND"; break;
				    case PressurePartType.Tee:            
				    case PressurePartType.Cross:
                    case PressurePartType.Generic:        ifc_type = "IfcPipeFitting.JUNCTION"; break;
				    case PressurePartType.Slip:           ifc_type = "IfcPipeFitting.CONNECTOR"; break; 
				    case PressurePartType.Transition:     ifc_type = "IfcPipeFitting.TRANSITION"; break;

				    // Appurtanances
				    case PressurePartType.Valve:          ifc_type = "IfcValve"; break;
				    case PressurePartType.Pump:           ifc_type = "IfcPump"; break;
				    case PressurePartType.Hydrant:        ifc_type = "IfcFlowTerminal"; break;

                    default:
                        break;
                }


                // The chosen type string is used only here, for the fitting's nested log entry,
                // which is then passed to ConstructProduct.
                ObjectLogExport fittingLog = entityLog.AddEntity(fitting, ifc_type);

                // Variables
                exportMapping =
                    exportFactory.MappingExport.GetPressureFittingMapping(fitting, fittingLog);

                // Unlike the network check, an excluded fitting is skipped on its own; its log
                // entry was already added above.
                if ((exportMapping != null) && (exportMapping.ExcludedForExport()))
                    continue;

                // The properties and transform are taken before construction so the transform can
                // be passed to the tessellation below.
                networkProperties
                    = exportFactory.ExtractObjectProperties(fitting, exportMapping, fittingLog, true);
                Matrix3d transform = networkProperties.GeometryTransformation();

                // Fittings are hosted under productHost, which is the folder host or, in the
                // fallback case, the network's own product.
                IfcProduct element = exportFactory.ConstructProduct
                    (fittingLog, productHost, networkProperties);
                // A distribution system is related to the fitting right after construction; a
                // plain IfcSystem is related only after the update further down.
                if (ifcNetwork != null)
                    ifcNetwork.AddRelated(element);

                // Proces 3d IFC:
                Solid3d solidBody = TryGetBody(fitting, element, fittingLog);
                // A null body means Get3dBody failed and TryGetBody already logged it, so the
                // product is exported without a representation.
                if (solidBody != null)
                {
                    // tesselation...
                    IfcTriangulatedFaceSet tesselated_section = exportFactory.CreateTesselation(
                        database, solidBody, transform, fittingLog);

                    if (tesselated_section != null)
                    {
                        IfcShapeRepresentation shapeRepresentation
                       = new IfcShapeRepresentation(tesselated_section);
                        element.Representation = new IfcProductDefinitionShape(shapeRepresentation);
                    }
                    // The solid is disposed once tessellation has been attempted, whether or not a
                    // face set was produced.
                    solidBody.Dispose();
                }


                // The update runs after the representation is assigned, so it sees the final
                // product.
                exportFactory.UpdateIfcObject(element, fitting, networkProperties);
                if (ifcNetworkSystem != null)
                    ifcNetworkSystem.AddRelated(element);
                // Fittings are built without a try block, so an exception here leaves
                // CreatePipeNetwork instead of being recorded on the fitting's log.
                fittingLog.LogObject(element);
            }



            // Create each pipe as a separate element...
            foreach (PressurePipe pipe in pipeNetwork.mPipes)
            {
                // Pipes receive only ifcNetwork, so in the plain IfcSystem case they are not
                // related to that system; the returned product is not kept.
                createPipeSegment(productHost, pipe, 
                    ifcNetwork,
                    exportFactory, entityLog);
            }


            // Create each appurtenance as a separate element...
            foreach (PressureAppurtenance appurtenance in pipeNetwork.mAppurtenances)
            {
                // As with pipes, appurtenances are related only to a distribution system, and
                // failures are recorded on their own log entries inside createFlowElement.
                createFlowElement(productHost, appurtenance, ifcNetwork,
                    exportFactory, entityLog);
            }


            // The network is logged after all its parts, whether or not ifcNetwork was created: as
            // the plain system or the product when it was exported as one of those.
            entityLog.LogObject(ifcNetwork ?? ifcNetworkSystem ?? (IfcObject)productHost);


            // Null unless the export type resolved to a distribution system, as traced above.
            return ifcNetwork;
        }


        /// <summary>
        /// Builds one pipe product under the given host and returns it. Null is returned when the
        /// pipe's mapping excludes it or when any step throws; a thrown message is stored on the
        /// pipe's log entry instead of propagating.
        /// </summary>
        private IfcProduct createPipeSegment (
            IfcProduct                      host,
            PressurePipe                    pipe,
            IfcDistributionSystem           system,

            ExportFactory                   exportFactory,
            ObjectLogExport                 hostLog)
        {
            // The log entry is added outside the try block, so even an excluded or failed pipe
            // leaves an entry under the network's log.
            ObjectLogExport pipeLog = hostLog.AddEntity(
                pipe, "IfcPipeSegment");

            try
            {
                // Variables
                NominatedMappings pipeMapping =
                    exportFactory.MappingExport.GetPressurePipeMapping(pipe, pipeLog);

                // An excluded pipe returns before any properties are extracted or products
                // constructed.
                if ((pipeMapping != null) && (pipeMapping.ExcludedForExport()))
                    return null;

                // The host's database supplies the context for the tessellated face set created
                // below.
                DatabaseIfc database = host.Database;

                ObjectProperties pipeProperties =
                    exportFactory.ExtractObjectProperties(pipe, pipeMapping, pipeLog, true);
                Matrix3d transform = pipeProperties.GeometryTransformation();


                IfcProduct ifcpipe = exportFactory.ConstructProduct
                    (pipeLog, host, pipeProperties);
                // The pipe is related to the system only when ConstructProduct returned an
                // IfcElement; any other product is exported but left unrelated.
                if(system != null)
				if(ifcpipe is IfcElement ifcelement)
						system.AddRelated(ifcelement);

				// Proces 3d IFC:
				Solid3d solidBody = TryGetBody(pipe, ifcpipe, pipeLog);
                if (solidBody != null)
                {
                    // tesselation...
                    IfcTriangulatedFaceSet tesselated_section = exportFactory.CreateTesselation(
                        database, solidBody, transform, pipeLog);

                    if (tesselated_section != null)
                    {
                        IfcShapeRepresentation shapeRepresentation
                         = new IfcShapeRepresentation(tesselated_section);
                        ifcpipe.Representation = new IfcProductDefinitionShape(shapeRepresentation);
                    }
                    // Disposed inside the try block, so an exception thrown during tessellation
                    // skips this call.
                    solidBody.Dispose();
                }

                exportFactory.UpdateIfcObject(ifcpipe, pipe, 
                    pipeProperties);

                // Logging the product last means a pipe that fails earlier keeps only its
                // exception message on the log.
                pipeLog.LogObject(ifcpipe);
                return ifcpipe;
            }
			catch (Exception ex)
			{
				// Only the message is kept; the stack trace is dropped and the caller receives
				// null.
				pipeLog.ExceptionMessage = ex.Message;
			}

            return null;
        }

		/// <summary>
		/// Returns the part's 3D solid or null. On failure the exception text is written to the
		/// part's log and raised as a warning event tied to the IFC element, so the export
		/// continues without geometry.
		/// </summary>
		private Solid3d TryGetBody(PressurePart part, IfcProduct element, ObjectLogExport log)
		{
			try
			{
				return part.Get3dBody();
			}
			catch (Exception ex)
			{
				// The message is the fixed prefix followed directly by the exception text.
				string msg = "Failed to get body from " + ex.Message;
                log.ExceptionMessage = msg;
				Civil3DEvent.AddWarningEvent(element, msg);
			}

			return null;
		}

		private Dictionary<string,IfcProfileDef> mCircularPipeProfiles = new Dictionary<string,IfcProfileDef>();
		private Dictionary<string,IfcProfileDef> mRectangularPipeProfiles = new Dictionary<string,IfcProfileDef>();
        private IfcProfileDef profileDef(DatabaseIfc db, Pipe pipe)
        {
            if(pipe.CrossSectionalShape == SweptShapeType.Circular)
                return circleProfileDef(db, pipe);
            else if (pipe.CrossSectionalShape == SweptShapeType.Rectangular)
                return rectangleProfileDef(db, pipe);
            else
                return null;
		}

		private IfcProfileDef circleProfileDef(DatabaseIfc db, Pipe pipe)
		{
            string key = pipe.CrossSectionalShape.ToString() + "_" + pipe.PartSizeName;
            IfcProfileDef profile = null;
            if (mCircularPipeProfiles.TryGetValue(key, out profile))
                return profile;
            
            double db_tol          = db.Tolerance;
			double circle_outer    = pipe.OuterDiameterOrWidth;
			double circle_inner    = pipe.InnerDiameterOrWidth;

			var points = new List<Tuple<double, double>>();
			points.Add(new Tuple<double, double>(circle_outer * 0.5, 0));
			points.Add(new Tuple<double, double>(0, circle_outer * 0.5));
			points.Add(new Tuple<double, double>(-circle_outer * 0.5, 0));
			points.Add(new Tuple<double, double>(0, -circle_outer * 0.5));
			IfcCartesianPointList2D cpl_outer = new IfcCartesianPointList2D(db, points);
			var indices            = new List<IfcSegmentIndexSelect>() { new IfcArcIndex(1, 2, 3), new IfcArcIndex(3, 4, 1) };

			IfcIndexedPolyCurve outerCurve = new IfcIndexedPolyCurve(cpl_outer, indices);

			// Get Void
			if (double.IsNaN(circle_inner) || circle_inner < db_tol)
                profile = new IfcArbitraryClosedProfileDef(pipe.PartSizeName, outerCurve);
            else
			{
				points = new List<Tuple<double, double>>();
				points.Add(new Tuple<double, double>(circle_inner  * 0.5, 0));
				points.Add(new Tuple<double, double>(0, circle_inner * 0.5));
				points.Add(new Tuple<double, double>(-circle_inner * 0.5, 0));
				points.Add(new Tuple<double, double>(0, -circle_inner * 0.5));
				IfcCartesianPointList2D cpl_inner = new IfcCartesianPointList2D(db, points);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'IfcIndexedPolyCurve.IfcIndexedPolyCurve(IIfcCartesianPointList, IEnumerable<IfcSegmentIndexSelect>, bool?)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
				IfcIndexedPolyCurve innerCurve = new IfcIndexedPolyCurve(cpl_inner, indices);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'IfcIndexedPolyCurve.IfcIndexedPolyCurve(IIfcCartesianPointList, IEnumerable<IfcSegmentIndexSelect>?, bool?)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

				profile = new IfcArbitraryProfileDefWithVoids(pipe.PartSizeName, outerCurve, innerCurve);
			}

            mCircularPipeProfiles[key] = profile;
            return profile;
		}

        private IfcProfileDef rectangleProfileDef(DatabaseIfc db, Pipe pipe)
        {

            string key = pipe.CrossSectionalShape.ToString() + "_" + pipe.PartSizeName;
            IfcProfileDef profile = null;
            if (mRectangularPipeProfiles.TryGetValue(key, out profile))
                return profile;


            double db_tol = db.Tolerance;
            double width_outer  = pipe.OuterDiameterOrWidth;
			double width_inner  = pipe.InnerDiameterOrWidth;
			double height_outer = pipe.OuterHeight;
			double height_inner = pipe.InnerHeight;

			// Get Outer Curve
			var points = new List<Tuple<double, double>>();
            points.Add(new Tuple<double, double>(width_outer * 0.5, height_outer * 0.5));
            points.Add(new Tuple<double, double>(-width_outer * 0.5, height_outer * 0.5));
            points.Add(new Tuple<double, double>(-width_outer * 0.5, -height_outer * 0.5));
            points.Add(new Tuple<double, double>(width_outer * 0.5, -height_outer * 0.5));
			IfcCartesianPointList2D cpl_outer = new IfcCartesianPointList2D(db, points);
			var indices = new List<IfcSegmentIndexSelect>() { new IfcLineIndex(new List<int> { 1, 2, 3, 4, 1 }) };
            IfcIndexedPolyCurve outerCurve = new IfcIndexedPolyCurve(cpl_outer, indices);

			// Get Void
			if (double.IsNaN(height_inner) || height_inner < db_tol)
                profile = new IfcArbitraryClosedProfileDef(pipe.PartSizeName, outerCurve);
            else
			{
				points = new List<Tuple<double, double>>();
				points.Add(new Tuple<double, double>(width_inner * 0.5, height_inner * 0.5));
				points.Add(new Tuple<double, double>(-width_inner * 0.5, height_inner * 0.5));
				points.Add(new Tuple<double, double>(-width_inner * 0.5, -height_inner * 0.5));
				points.Add(new Tuple<double, double>(width_inner * 0.5, -height_inner * 0.5));
				IfcCartesianPointList2D cpl_inner = new IfcCartesianPointList2D(db, points);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'IfcIndexedPolyCurve.IfcIndexedPolyCurve(IIfcCartesianPointList, IEnumerable<IfcSegmentIndexSelect>, bool?)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
				IfcIndexedPolyCurve innerCurve = new IfcIndexedPolyCurve(cpl_inner, indices);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'IfcIndexedPolyCurve.IfcIndexedPolyCurve(IIfcCartesianPointList, IEnumerable<IfcSegmentIndexSelect>?, bool?)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

				profile = new IfcArbitraryProfileDefWithVoids(pipe.PartSizeName, outerCurve, innerCurve);	
            }
            mRectangularPipeProfiles[key] = profile; 
            return profile;
		}


		/// <summary>
		/// Mirrors createPipeSegment for appurtenances, logging them as IfcDistributionFlowElement.
		/// Null is returned on exclusion or when any step throws, with the exception message stored
		/// on the appurtenance's log entry.
		/// </summary>
		private IfcProduct createFlowElement(
            IfcProduct host,
            PressureAppurtenance appurtenance,
            IfcDistributionSystem system,

            ExportFactory                   exportFactory,
            ObjectLogExport                 hostLog)
        {
            ObjectLogExport appurtenanceLog = hostLog.AddEntity(
                appurtenance, "IfcDistributionFlowElement");

            try
            {
                // Variables
                NominatedMappings appurtenanceMapping =
                    exportFactory.MappingExport.GetPressureAppurtenanceMapping(appurtenance, appurtenanceLog);

                // An excluded appurtenance returns before extraction, but its log entry is already
                // in place.
                if ((appurtenanceMapping != null) && (appurtenanceMapping.ExcludedForExport()))
                    return null;

                DatabaseIfc database = host.Database;

                ObjectProperties appurtenanceProperties =
                    exportFactory.ExtractObjectProperties(appurtenance, appurtenanceMapping, appurtenanceLog, true);
                Matrix3d transform = appurtenanceProperties.GeometryTransformation();

                // The appurtenance is hosted under the same productHost as the network's fittings
                // and pipes.
                IfcProduct product = exportFactory.ConstructProduct
                    (appurtenanceLog, host, appurtenanceProperties);
                // Unlike pipes, the product is related to the system without checking its runtime
                // type.
                if (system != null)
                    system.AddRelated(product);

                // Proces 3d IFC:
                Solid3d solidBody = TryGetBody(appurtenance, product, appurtenanceLog);
                if (solidBody != null)
                {
                    // tesselation...
                    IfcTriangulatedFaceSet tesselated_section = exportFactory.CreateTesselation(
                        database, solidBody, transform, appurtenanceLog);

                    if (tesselated_section != null)
                    {
                        IfcShapeRepresentation shapeRepresentation
                       = new IfcShapeRepresentation(tesselated_section);
                        product.Representation = new IfcProductDefinitionShape(shapeRepresentation);
                    }
                    // The solid is disposed whether or not tessellation returned a face set.
                    solidBody.Dispose();
                }

                exportFactory.UpdateIfcObject(product, appurtenance,
                    appurtenanceProperties);

                // The product is logged only after its representation and properties are complete.
                appurtenanceLog.LogObject(product);
                return product;
            }
            catch (Exception ex)
            {
                // The caller ignores the returned null, so this message is the only trace of a
                // failed appurtenance.
                appurtenanceLog.ExceptionMessage = ex.Message;
            }

            return null;
        }

    }
}
