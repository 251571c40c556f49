/*
 * Turns Civil 3D surfaces into IFC products with triangulated geometry. CreateSurfaceElements
 * walks the surface list, opens a log entry for each one, and can stop the whole export when a
 * surface is out of date. Otherwise it passes each surface to the general convert method. That
 * method resolves the mapping, host, properties and transform, then hands off to the TIN, TIN
 * volume or grid geometry converter based on the surface's runtime type. It then builds the
 * product and adds extra data: breakline annotations grouped per breakline definition for TIN
 * surfaces, or volume quantities for volume surfaces. The small helpers build the status text
 * shown while vertices and faces are processed.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Forms;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using AdskGeometry = Autodesk.AutoCAD.DatabaseServices.Geometry;
using Path = System.IO.Path;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Has no fields, so its methods share no state between calls; all context travels in the
    /// arguments.
    /// </summary>
    class Export_Surface
    {
        /// <summary>
        /// Returns the successfully converted products in input order, or null when an out-of-date
        /// surface aborts the export under the AbortIfOutOfDate setting.
        /// </summary>
        internal List<IfcProduct> CreateSurfaceElements(IfcSpatialStructureElement facility, List<Surface> surfaces, ExportFactory exportFactory, 
            ProgressForm progressMeter, CollectionEntities log)
        {
            List<IfcProduct> surfaceElements = new List<IfcProduct>();
            // A 1-based counter used only for progress text such as "Exporting Surface 2 of 5". It
            // is advanced even when a conversion throws.
            int surfaceID = 1;
            int surfaceCount = surfaces.Count;
            foreach (Surface surface in surfaces)
            {
                // The type recorded in the log entry defaults to terrain, and only volume surfaces
                // are logged as earthworks.
                String intendedIfcType = "IfcGeographicElement.TERRAIN";
                if (surface as TinVolumeSurface != null)
                {
                    intendedIfcType = "IfcEarthworksElement";
                }
                // The log entry is created before the out-of-date check, so an aborted surface
                // still appears in the log with its abort message.
                ObjectLogExport objLog = log.AddEntity(surface, intendedIfcType);
                // Returning null here, rather than the partial list, tells the caller the whole
                // export was abandoned. Products already converted for earlier surfaces are not
                // returned.
                if (exportFactory.Configuration.Export.AbortIfOutOfDate && surface.IsOutOfDate)
                {                    
                    Civil3DEvent.AddErrorEvent("Surface " + surface.Name, "Out of date surface, export aborted");
                    exportFactory.mExportLog.AbortMessage = objLog.ExceptionMessage = "Surface " + surface.Name + " out of date surface, export aborted";
                    return null;

                }
                // A failure in one surface is reported, and the remaining surfaces still export.
                // That surface is left out of the result.
                try
                {
                    IfcProduct result = convert(surface, facility, exportFactory, surfaceID++, surfaceCount, objLog, log);
                    if (result != null)
                        surfaceElements.Add(result);
                }
                catch (Exception e)
                {
                    Civil3DEvent.AddErrorEvent("Surface " + surface.Name, e.Message);
                    objLog.ExceptionMessage = e.Message;
                }
                // The meter is advanced even when a surface failed or was excluded. DoEvents lets
                // the WinForms progress window repaint during this long synchronous loop.
                if (progressMeter != null)
                {
                    progressMeter.MeterProgress();
                    System.Windows.Forms.Application.DoEvents();
                }
            }
            return surfaceElements;
        }

        /// <summary>
        /// For example, surfaceId 3 and surfacesCount 10 give "Exporting Surface 3 of 10". The
        /// vertex and face variants append a bracketed suffix to this text.
        /// </summary>
        string generateBasisProgress(int surfaceId, int surfacesCount)
        {
            return "Exporting Surface " + surfaceId.ToString() + " of " + surfacesCount.ToString();
        }
        void updateStatusBasis(ExportFactory factory, int surfaceId, int surfacesCount)
        {            
            String progress = generateBasisProgress(surfaceId, surfacesCount);            
            factory.UpdateProgress(progress);
        }
        /// <summary>
        /// Sends a status only in verbose mode. It is used when a surface has too few vertices for
        /// periodic progress to be worth reporting.
        /// </summary>
        void updateStatusVertexCountOnly(ExportFactory factory, int surfaceId, int surfacesCount, int vertexCount)
        {
            if (factory.Configuration.ProgressReporting.Verbose)
            {
                String progress = generateBasisProgress(surfaceId, surfacesCount);
                progress += " [VertexCount " + vertexCount.ToString() + "]";
                factory.UpdateProgress(progress);
            }
        }

        /// <summary>
        /// Unlike the count-only variant, this reports regardless of the verbose setting.
        /// </summary>
        void updateStatusVertexProgress(ExportFactory factory, int surfaceId, int surfacesCount, int vertexProgress, int vertexCount)
        {
            String progress = generateBasisProgress(surfaceId, surfacesCount);
            progress += " [Vertex " + vertexProgress.ToString() + " of " + vertexCount.ToString() + "]";
            factory.UpdateProgress(progress);
        }
        /// <summary>
        /// Face counterpart of updateStatusVertexCountOnly, also limited to verbose mode.
        /// </summary>
        void updateStatusFaceCountOnly(ExportFactory factory, int surfaceId, int surfacesCount, int faceCount)
        {
            if (factory.Configuration.ProgressReporting.Verbose)
            {
                String progress = generateBasisProgress(surfaceId, surfacesCount);
                progress += " [FaceCount " + faceCount.ToString() + "]";
                factory.UpdateProgress(progress);
            }
        }
        void updateStatusFaceProgress(ExportFactory factory, int surfaceId, int surfacesCount, int faceProgress, int facesCount)
        {
            String progress = generateBasisProgress(surfaceId, surfacesCount);
            progress += " [Face " + faceProgress.ToString() + " of " + facesCount.ToString() + "]";
            factory.UpdateProgress(progress);
        }

        /// <summary>
        /// Returns null when the mapping excludes the surface, when the surface type has no
        /// converter, or when product construction fails. In each non-excluded case the message is
        /// written to the object log.
        /// </summary>
        IfcProduct convert(Surface surface, IfcSpatialStructureElement nominatedHost, ExportFactory exportFactory,
            int surfaceId, int surfacesCount, ObjectLogExport log, CollectionEntities hostLog)
        {
            TinSurface TinSurface = surface as TinSurface;
            TinVolumeSurface TinVolumeSurface = surface as TinVolumeSurface;
            GridSurface GridSurface = surface as GridSurface;

            // A null mapping is allowed and does not exclude the surface; only a non-null mapping
            // can exclude it.
            NominatedMappings mapping = exportFactory.MappingExport.GetSurfaceMapping(surface, log);
            if (mapping != null && mapping.ExcludedForExport())
                return null;

            DatabaseIfc ifcDB = nominatedHost.Database;

            // The product is placed under a host chosen from the surface's folder. The breakline
            // annotations and groups created below are attached to nominatedHost instead.
            IfcObjectDefinition host = exportFactory.HostByFolderId(surface.FolderId, nominatedHost, hostLog);

            IfcProductDefinitionShape shape = null;
            ObjectProperties prop = exportFactory.ExtractObjectProperties(surface, mapping, log, true);
            // This single transform is applied to every exported coordinate, including breakline
            // vertices, so surface and breaklines stay in the same coordinate frame.
            Matrix3d transform = prop.GeometryTransformation();

            // The branches are tried in this order and only the first matching cast is used. A TIN
            // converter that finds no vertices or triangles returns a null shape, and that null is
            // still passed to ConstructProduct.
            if (TinSurface != null)
                shape = convert(TinSurface, ifcDB, transform, exportFactory, surfaceId, surfacesCount);

            else if (TinVolumeSurface != null)
                shape = convert(TinVolumeSurface, ifcDB, transform);

            else if (GridSurface != null)
                shape = convert(GridSurface, ifcDB, transform);

            else
            {                
                // The assignment inside the argument stores the same text in the object log that
                // goes to the error event.
                Civil3DEvent.AddErrorEvent("Surface " + surface.Name, log.ExceptionMessage = "Surface type " + surface.GetType().Name + " not supported yet");
                return null;
            }

            IfcProduct result = exportFactory.ConstructProduct(log, host, prop, shape);
            if (result == null)
            {                
                Civil3DEvent.AddErrorEvent("Surface " + surface.Name, log.ExceptionMessage = "Failed to construct product");
                return null;
            }
            // The name is set after construction and before UpdateIfcObject, which receives the
            // product together with the extracted properties.
            result.Name = surface.Name;
            exportFactory.UpdateIfcObject(result, surface, prop);

            exportFactory.MapSurface(surface, result);


            if (TinSurface != null)
            {
                // Breakline curves are drawn in the Axis sub-context, not the main body context
                // used for the surface geometry.
                IfcGeometricRepresentationSubContext thisContext = ifcDB.Factory.SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier.Axis);
                // Each breakline definition gets its own property set, one annotation per
                // non-empty sub-breakline, and one group named after its breakline type.
                for (int i = 0; i < TinSurface.BreaklinesDefinition.Count; i++)
                {
                    SurfaceOperationAddBreakline breakline = TinSurface.BreaklinesDefinition[i];

                    List<IfcPropertySingleValue> singleValues = new List<IfcPropertySingleValue>();
                    singleValues.Add(new IfcPropertySingleValue(ifcDB, "BreaklineType", new IfcIdentifier(breakline.BreaklineType.ToString())));
                    singleValues.Add(new IfcPropertySingleValue(ifcDB, "MidOrdinateDistance", new IfcLengthMeasure(breakline.MidOrdinateDistance)));
                    // One property set instance is related to every annotation of this definition,
                    // so all of them share the same type and mid-ordinate values.
                    IfcPropertySet propsSet = new IfcPropertySet("Breakline Properties", singleValues);


                    // The surface product is placed first in the list, so each group links the
                    // surface with its own breakline annotations.
                    List<IfcObjectDefinition> breaklinesList = new List<IfcObjectDefinition>();
                    breaklinesList.Add(result);

                    for (int ii = 0; ii < breakline.Count; ii++)
                    {
                        SurfaceBreakline subbreakline = breakline[ii];

                        List<Autodesk.AutoCAD.Geometry.Point3d> points3d = new List<Point3d>();
                        foreach (var v3d in subbreakline.Vertices)
                        {
                            var convertedPoint = v3d.TransformBy(transform);
                            points3d.Add(convertedPoint);
                        }

                        // Sub-breaklines with no vertices produce no annotation, since an empty
                        // point list cannot form a curve.
                        if (points3d.Count > 0)
                        {
                            // The indexed poly curve is given only a point list and no segment
                            // indices. Its points are joined in stored vertex order.
                            IfcIndexedPolyCurve polyCurve = new IfcIndexedPolyCurve(new IfcCartesianPointList3D(ifcDB, points3d.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z))));
                            IfcAnnotation annotation = new IfcAnnotation(nominatedHost);
                            IfcShapeRepresentation shapeRepresentation = new IfcShapeRepresentation(thisContext, polyCurve, ShapeRepresentationType.Annotation2D);
                            annotation.Representation = new IfcProductDefinitionShape(shapeRepresentation);
                            annotation.Description = breakline.Description;
                            annotation.PredefinedType = IfcAnnotationTypeEnum.CURVE;
                            annotation.ObjectType = "Breakline";

                            propsSet.RelateObjectDefinition(annotation);
                            breaklinesList.Add(annotation);

                        }
                    }

                    // A count of 1 means only the surface itself is in the list, so no empty group
                    // is created for a definition with no usable sub-breaklines.
                    if (breaklinesList.Count > 1)
                    {
                        IfcGroup group = new IfcGroup(nominatedHost, breakline.BreaklineType.ToString());
                        group.AddRelated(breaklinesList);
                    }
                }
            }

            // Volumes are written as magnitudes via Math.Abs, so any sign the volume properties
            // carry is dropped. If reading or writing them fails, the empty catch leaves the
            // product without quantities and the export continues.
            if (TinVolumeSurface != null)
            {
                try
                {
                    VolumeSurfaceProperties volProps = TinVolumeSurface.GetVolumeProperties();
                    List<IfcPhysicalSimpleQuantity> physicalSimpleQuantities = new List<IfcPhysicalSimpleQuantity>();
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "UnadjustedNetVolume", Math.Abs(volProps.UnadjustedNetVolume)));
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "UnadjustedFillVolume", Math.Abs(volProps.UnadjustedFillVolume)));
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "UnadjustedCutVolume", Math.Abs(volProps.UnadjustedCutVolume)));
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "AdjustedNetVolume", Math.Abs(volProps.AdjustedNetVolume)));
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "AdjustedFillVolume", Math.Abs(volProps.AdjustedFillVolume)));
                    physicalSimpleQuantities.Add(new IfcQuantityVolume(ifcDB, "AdjustedCutVolume", Math.Abs(volProps.AdjustedCutVolume)));

                    IfcPropertySetDefinition propsSet = new IfcElementQuantity("VolumeSurfaceProperties", physicalSimpleQuantities);
                    propsSet.RelateObjectDefinition(result);
                }
                catch
                { }
            }
            // Only products that reach this point are recorded as logged objects; the early null
            // returns skip it.
            log.LogObject(result);
            return result;
        }

        /// <summary>
        /// Returns null for a surface with no vertices or no triangles. Otherwise it builds a
        /// 1-based indexed point list and triangle list, plus a per-triangle flag describing
        /// visibility and locked edges.
        /// </summary>
        IfcProductDefinitionShape convert(TinSurface tinSurface, DatabaseIfc db, Matrix3d transform, ExportFactory factory, int surfaceId, int surfacesCount)
        {
            if (tinSurface.Vertices.Count == 0)
                return null;

            List<Autodesk.AutoCAD.Geometry.Point3d> pntsConverted = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            List<Tuple<int, int, int>> facesIfc = new List<Tuple<int, int, int>>();
            List<int> faceFlags = new List<int>();


            int vertexProgressIncrement = factory.Configuration.ProgressReporting.VertexProgressIncrement;
            int faceProgressIncrement = factory.Configuration.ProgressReporting.FaceProgressIncrement;

            // In command-line mode both increments become int.MaxValue, so the periodic status
            // updates in the loops below effectively never fire.
            if (factory.ProgressReportMode == ProgressReportingOptions.ProgressReportMode.CommandLine)
            {
                vertexProgressIncrement = int.MaxValue;
                faceProgressIncrement = int.MaxValue;
            }

            using (TinSurfaceTriangleCollection tinSurfTriCol = tinSurface.GetTriangles(false))
            {
                if (tinSurfTriCol.Count == 0)
                {
                    Civil3DEvent.AddErrorEvent("Surface Export failed " + tinSurface.Name, "No faces on surface Geometry");
                    tinSurfTriCol.Dispose();
                    return null;
                }

                // Maps each vertex to its 1-based position in pntsConverted, because IFC indexed
                // face sets count points from 1.
                Dictionary<TinSurfaceVertex, int> vertexDict = new Dictionary<TinSurfaceVertex, int>();

                int vertexCount = tinSurface.Vertices.Count;
                int faceCount = tinSurfTriCol.Count;

                int vertexCountIncrement = 0;
                // vertexIndex keeps growing past the vertex loop, because triangle vertices not
                // yet seen are appended after the enumerated ones.
                int vertexIndex = 1;
                int faceCountIncrement = 1;


                // When the surface has fewer vertices than the increment, only a count is shown
                // (verbose mode only). Otherwise a starting "Vertex 1 of N" status is sent.
                if (vertexCount < vertexProgressIncrement)
                    updateStatusVertexCountOnly(factory, surfaceId, surfacesCount, vertexCount);
                else
                    updateStatusVertexProgress(factory, surfaceId, surfacesCount, 1, vertexCount);



                foreach (TinSurfaceVertex tinSurfVertex in tinSurface.Vertices)
                {
                    // With an increment of 1000, the counter reaches 1000 on the 1000th vertex,
                    // vertexIndex is still 1000 at that point, and "Vertex 1000 of N" is reported
                    // before the counter resets to 0.
                    if (++vertexCountIncrement == vertexProgressIncrement)
                    {
                        vertexCountIncrement = 0;
                        updateStatusVertexProgress(factory, surfaceId, surfacesCount, vertexIndex, vertexCount);
                    }
                    // The index is assigned in the same order the point is appended, so dictionary
                    // value minus one always equals the point's position in pntsConverted.
                    vertexDict[tinSurfVertex] = vertexIndex++;
                    Point3d pnt = tinSurfVertex.Location;
                    Point3d convertedPnt = pnt.TransformBy(transform);
                    pntsConverted.Add(convertedPnt);
                }

                // The vertex counter is reset and reused as the face counter; faceCountIncrement
                // holds the 1-based number of the current face.
                vertexCountIncrement = 0;
                if (faceCount < faceProgressIncrement)
                    updateStatusFaceCountOnly(factory, surfaceId, surfacesCount, faceCount);
                else
                    updateStatusFaceProgress(factory, surfaceId, surfacesCount, 1, faceCount);

                foreach (TinSurfaceTriangle tinSurfTri in tinSurfTriCol)
                {
                    if (++vertexCountIncrement == faceProgressIncrement)
                    {
                        vertexCountIncrement = 0;
                        updateStatusFaceProgress(factory, surfaceId, surfacesCount, faceCountIncrement, faceCount);
                    }
                    faceCountIncrement++;

                    List<int> vertexesInts = new List<int>();
                    List<TinSurfaceVertex> vertexes = new List<TinSurfaceVertex>();
                    vertexes.Add(tinSurfTri.Vertex1);
                    vertexes.Add(tinSurfTri.Vertex2);
                    vertexes.Add(tinSurfTri.Vertex3);

                    // A triangle vertex missing from the dictionary is transformed, appended and
                    // given the next index, so every face index refers to an existing point.
                    foreach (TinSurfaceVertex tinSurfVertex in vertexes)
                    {
                        int tinSurfVertexInt = 0;
                        if (!vertexDict.TryGetValue(tinSurfVertex, out tinSurfVertexInt))
                        {
                            pntsConverted.Add(tinSurfVertex.Location.TransformBy(transform));
                            vertexDict[tinSurfVertex] = tinSurfVertexInt = vertexIndex++;
                        }
                        vertexesInts.Add(tinSurfVertexInt);
                    }
                    // Vertex1, Vertex2 and Vertex3 keep their order, so the orientation of each
                    // triangle is preserved.
                    facesIfc.Add(new Tuple<int, int, int>(vertexesInts[0], vertexesInts[1], vertexesInts[2]));


                    // The flag sums 1 for a locked Edge1, 2 for Edge2 and 4 for Edge3. For
                    // example, locked Edge1 and Edge3 give 5, and no locked edges give 0. Hidden
                    // triangles get -2 instead.
                    if (tinSurfTri.IsVisible)
                    {
                        int flag = 0;
                        if (tinSurfTri.Edge1.IsLocked)
                        {
                            if (tinSurfTri.Edge2.IsLocked)
                            {
                                if (tinSurfTri.Edge3.IsLocked)
                                    flag = 7;
                                else
                                    flag = 3;
                            }
                            else if (tinSurfTri.Edge3.IsLocked)
                                flag = 5;
                            else
                                flag = 1;
                        }
                        else if (tinSurfTri.Edge2.IsLocked)
                        {
                            if (tinSurfTri.Edge3.IsLocked)
                                flag = 6;
                            else
                                flag = 2;
                        }
                        else if (tinSurfTri.Edge3.IsLocked)
                            flag = 4;
                        faceFlags.Add(flag);
                    }
                    else
                        faceFlags.Add(-2);
                    // Each triangle is disposed once its data has been copied into the index and
                    // flag lists.
                    tinSurfTri.Dispose();
                }
                tinSurfTriCol.Dispose();
            }

            IfcCartesianPointList3D cpl = new IfcCartesianPointList3D(db, pntsConverted.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
            IfcTriangulatedFaceSet geom = null;
            // The irregular-network form, which carries the flags, is used only when at least one
            // visible triangle has a locked edge. Otherwise the flags, including any -2 for hidden
            // triangles, are dropped and a plain face set is written.
            if (faceFlags.FindIndex(i => i > 0) >= 0)
            {
                IfcTriangulatedIrregularNetwork tin = new IfcTriangulatedIrregularNetwork(cpl, facesIfc, faceFlags);
                tin.Closed = false;
                geom = tin;
            }
            else
                geom = new IfcTriangulatedFaceSet(cpl, facesIfc);
            return new IfcProductDefinitionShape(new IfcShapeRepresentation(geom));
        }

        /// <summary>
        /// Reads triangles through the COM object's OutputTriangles array, merges repeated corner
        /// points, and returns a 1-based triangulated face set. Any failure is logged and returns
        /// null.
        /// </summary>
        IfcProductDefinitionShape convert(TinVolumeSurface tinSurface, DatabaseIfc db, Matrix3d transform)
        {
            try
            {
                dynamic acObject = tinSurface.AcadObject;
                double[] dblAry = acObject.OutputTriangles;
                PointDictionary pntDict = new Common.PointDictionary();
                List<Point3d> pntsConverted = new List<Point3d>();
                List<Tuple<int, int, int>> facesIfc = new List<Tuple<int, int, int>>();


                // Each triangle takes nine doubles (x, y, z for three corners). An 18-element
                // array gives 2 faces, and integer division ignores any trailing values that do
                // not fill a full triangle.
                int faceCount = dblAry.Length / 3 / 3;
                for (int i = 0; i < faceCount; i++)
                {
                    int offset = i * 9;
                    Point3d p1 = new Point3d(dblAry[offset], dblAry[offset + 1], dblAry[offset + 2]);
                    Point3d p2 = new Point3d(dblAry[offset + 3], dblAry[offset + 4], dblAry[offset + 5]);
                    Point3d p3 = new Point3d(dblAry[offset + 6], dblAry[offset + 7], dblAry[offset + 8]);
                    p1 = p1.TransformBy(transform);
                    p2 = p2.TransformBy(transform);
                    p3 = p3.TransformBy(transform);

                    bool created;
                    // The point is appended only when CreateOrFind reports it as new, so a corner
                    // shared by neighbouring triangles is stored once. The returned index plus one
                    // becomes the 1-based IFC index. Here the dictionary is keyed on already
                    // transformed points.
                    int pnt1 = pntDict.CreateOrFind(p1, out created) + 1;
                    if (created) pntsConverted.Add(p1);
                    int pnt2 = pntDict.CreateOrFind(p2, out created) + 1;
                    if (created) pntsConverted.Add(p2);
                    int pnt3 = pntDict.CreateOrFind(p3, out created) + 1;
                    if (created) pntsConverted.Add(p3);
                    facesIfc.Add(new Tuple<int, int, int>(pnt1, pnt2, pnt3));
                }

                IfcCartesianPointList3D cpl = new IfcCartesianPointList3D(db, pntsConverted.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
                IfcTriangulatedFaceSet geom = new IfcTriangulatedFaceSet(cpl, facesIfc);
                return new IfcProductDefinitionShape(new IfcShapeRepresentation(geom));
            }
            catch(Exception ex)
            {
                Civil3DEvent.AddErrorEvent("Volume Surface", "Volume Surface conversion failed : "+ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds the point list from the grid vertices and splits each grid cell into two
        /// triangles. Any failure is logged and returns null.
        /// </summary>
        IfcProductDefinitionShape convert(GridSurface gridSurface, DatabaseIfc db, Matrix3d transform)
        {
            try
            {
                PointDictionary pntDict = new Common.PointDictionary();
                List<Point3d> pntsConverted = new List<Point3d>();
                foreach(var vertex in gridSurface.Vertices)
                {
                    bool created;
                    // The dictionary is keyed on untransformed locations, while pntsConverted
                    // stores transformed ones. The cell lookups below also use untransformed
                    // locations, so they match these keys.
                    pntDict.CreateOrFind(vertex.Location,out created);
                    Point3d convertedPoint = vertex.Location.TransformBy(transform);
                    pntsConverted.Add(convertedPoint);
                }

                List<Tuple<int, int, int>> facesIfc = new List<Tuple<int, int, int>>();
                // Each cell is cut along its bottom-left to top-right diagonal into (BL, BR, TR)
                // and (BL, TR, TL), so both triangles keep the same winding.
                foreach (var cell in gridSurface.Cells)
                {
                    int pnt1;
                    pntDict.Find(cell.BottomLeftVertex.Location,out pnt1);
                    int pnt2;
                    pntDict.Find(cell.BottomRightVertex.Location, out pnt2);
                    int pnt3;
                    pntDict.Find(cell.TopRightVertex.Location, out pnt3);
                    int pnt4;
                    pntDict.Find(cell.TopLeftVertex.Location, out pnt4);
                    // Find returns 0-based dictionary indices, so one is added to get the 1-based
                    // indices the IFC face set expects.
                    facesIfc.Add(new Tuple<int, int, int>(pnt1 + 1, pnt2 + 1, pnt3 + 1));
                    facesIfc.Add(new Tuple<int, int, int>(pnt1 + 1, pnt3 + 1, pnt4 + 1));
                }

                IfcCartesianPointList3D cpl = new IfcCartesianPointList3D(db, pntsConverted.Select(x => new Tuple<double, double, double>(x.X, x.Y, x.Z)));
                IfcTriangulatedFaceSet geom = new IfcTriangulatedFaceSet(cpl, facesIfc);
                return new IfcProductDefinitionShape(new IfcShapeRepresentation(geom));
            }
            catch (Exception ex)
            {
                Civil3DEvent.AddErrorEvent("Grid Surface", "Grid Surface conversion failed : " + ex.Message);
            }
            return null;
        }
    }
}
