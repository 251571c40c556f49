/*
 * Reads the property sets attached to an AutoCAD or Civil 3D object, turns their values into
 * IFC-typed properties, and works out the local coordinate system the object is placed in. A
 * constructor first stores the database, the open transaction, the property set definitions and
 * the log. extract then hands three named property sets to the Common.ExtendedProperties* handlers
 * and converts every other property through ConvertToProperty into mProperties. Only after that
 * does it call IdentifyInsertionPoint, whose result GeometryTransformation turns into a matrix.
 * UpdateObject goes the other way: it attaches an extended property set to the object and fills it
 * from an IfcObject.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData;
using DataType = Autodesk.Aec.PropertyData.DataType;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Holds both the extracted properties and the placement of one database object, and all reads
    /// and writes go through the transaction it was given.
    /// </summary>
    internal class ObjectProperties
    {
        private Database mCivilDatabase = null;
        private Transaction mTransaction = null;
        private DictionaryPropertySetDefinitions mPropertySetDefinitions = null;
        /// <summary>
        /// Passed on to the identity handler in extract.
        /// </summary>
        internal Common.Log.ObjectLogExport mLog = null;
        internal Point3d mEndPoint { get; private set; }

        /// <summary>
        /// Defined in the Autodesk.AutoCAD.Geometry
        /// </summary>
        internal CoordinateSystem3d mCoordinateSystem3d { get; private set; }
        /// <summary>
        /// Set only through SetCoordinateSystem, never by extract.
        /// </summary>
        internal IfcObjectPlacement mHostObjectPlacement { get; private set; }

        /// <summary>
        /// General Identity property values the Ifc Object.  Will get used if -extractidentity is not used.
        /// Will be overwritten if -extractidentity is used.
        /// Used for IfcSpace
        /// </summary>
        internal string GlobalId = "";


        /// <summary>
        /// Updated from extended properties if -Extractidentity is not used.
        /// Used for Ifc Site
        /// </summary>
        internal string HorizontalAlignmentGlobalId = "";

        /// <summary>
        /// This is the list of LandXml ExtendedProperties CogoPoints and ExtendedProperties Station values
        /// mentioned inside the Boundary Feature
        /// </summary>
        internal List<string> LinearPositioningElementGlobalIds { get; } = new List<string>();

        /// <summary>
        /// Receives one entry for each property that ConvertToProperty turns into a non-null result
        /// during extract.
        /// </summary>
        internal Common.PropertyDictionary mProperties = new Common.PropertyDictionary();
        internal ObjectProperties(ExportFactory exportFactory, NominatedMappings mapping, Common.Log.ObjectLogExport log, CoordinateSystem3d coordinateSystem)
        {
            mCivilDatabase = exportFactory.CivilDatabase;
            mTransaction = exportFactory.Transaction;
            mPropertySetDefinitions = exportFactory.mDictionaryPropertySetDefinitions;
            mCoordinateSystem3d = coordinateSystem;
            mLog = log;
        }

        /// <summary>
        /// Overload method for extraction of Station and Offsets from Feature Line
        /// </summary>
        /// <param name="civilDatabase"></param>
        /// <param name="transaction"></param>
        /// <param name="psetDefinitions"></param>
        /// <param name="log"></param>
        internal ObjectProperties(Database civilDatabase, Transaction transaction, DictionaryPropertySetDefinitions psetDefinitions, Common.Log.ObjectLogExport log)
        {
            // This constructor leaves mCoordinateSystem3d at its default until extract or
            // SetCoordinateSystem sets it.
            mCivilDatabase = civilDatabase;
            mTransaction = transaction;
            mPropertySetDefinitions = psetDefinitions;
            mLog = log;
        }

        /// <summary>
        /// Fills mProperties and the identity fields from the object's property sets, then sets
        /// mCoordinateSystem3d; a null object leaves all state unchanged.
        /// </summary>
        internal void extract(DBObject obj, bool extractIdentity, ExportFactory factory)
        {
            if (obj == null)
            {
                return;
            }

            // With no factory, placements fall back to the world origin rather than a project base
            // point.
            Point3d projectBasePoint = Point3d.Origin;

            if (factory != null)
            {
                projectBasePoint = factory.ProjectBasePoint;
            }

            // All sets are opened for read before any are processed, so the loop below works on a
            // fixed list.
            ObjectIdCollection propertySetIds = PropertyDataServices.GetPropertySets(obj);
            List<PropertySet> propertySets = new List<PropertySet>();
            foreach (ObjectId id in propertySetIds)
            {
                PropertySet pset = mTransaction.GetObject(id, OpenMode.ForRead) as PropertySet;
                propertySets.Add(pset);
            }

            // These names are compared case-insensitively, so "ifcobject properties" matches as
            // well.
            const string objectPSetName = "IfcObject Properties";
            const string horizontalAlignmentPSetName = "IfcAlignmentHorizontal Properties";
            const string linearPositioningPsetName = "IfcProduct Linear Positioning";

            foreach (PropertySet set in propertySets)
            {
                ObjectId definitionId = set.PropertySetDefinition;
                PropertySetDefinition propertySetDefinition = mTransaction.GetObject(definitionId, OpenMode.ForWrite) as PropertySetDefinition;
                string psetName = propertySetDefinition.Name;
                // The object set is never converted into ordinary properties; when extractIdentity
                // is false it is skipped entirely.
                if (String.Compare(psetName, objectPSetName, true) == 0)
                {
                    if (extractIdentity)
                    {
                        //This is extract identity
                        Common.ExtendedPropertiesIfcObject.UpdateObject(this, set, mLog);
                    }
                    continue;
                }
                else if (String.Compare(psetName, horizontalAlignmentPSetName, true) == 0)
                {
                    // When the handler reports failure, control falls through to the generic
                    // conversion below, so the set's values are still exported as ordinary
                    // properties.
                    bool success = Common.ExtendedPropertiesIfcAlignmentHorizontal.UpdateObject(this, set);
                    if (success)
                    {
                        continue;
                    }
                }
                else if (String.Compare(psetName, linearPositioningPsetName, true) == 0)
                {
                    // Handled the same way as the horizontal alignment set; a successful handler
                    // is also what can fill LinearPositioningElementGlobalIds, which
                    // IdentifyInsertionPoint reads later.
                    bool success = Common.ExtendedPropertiesIfcProductLinearPlacement.UpdateObject(this, set);
                    if (success)
                    {
                        continue;
                    }
                }

                {
                    // Generic path for every other set and for special sets whose handler failed.
                    foreach (PropertyDefinition propertyDefinition in propertySetDefinition.Definitions)
                    {
                        // Definitions whose names start with "IFC::" are left out of mProperties.
                        if (!propertyDefinition.Name.StartsWith("IFC::"))
                        {
                            if (obj != null) //Station 0 Offset 0 Element
                            {
                                Common.PropertyCivil3D property = null;
                                // Automatic properties are computed from the object itself,
                                // passing an empty id collection; manual ones are read from the
                                // values stored in the set, looked up by name.
                                if (propertyDefinition.Automatic)
                                {
                                    object value = propertyDefinition.Value(obj, new ObjectIdCollection());
                                    property = ConvertToProperty(propertyDefinition, psetName, value, factory);
                                }
                                else
                                {
                                    int index = set.PropertyNameToId(propertyDefinition.Name);
                                    object value = set.GetAt(index);
                                    property = ConvertToProperty(propertyDefinition, psetName, value, factory);
                                }
                                // A null result means an empty value, an unsupported type or a
                                // failed conversion, and such properties are silently dropped.
                                if (property != null)
                                {
                                    mProperties.Add(property);
                                }
                            }
                        }
                    }
                }
            }

            // The surface placement depends on the linear positioning references read above.
            IdentifyInsertionPoint(obj, projectBasePoint);
        }

        /// <summary>
        /// Chooses an origin and X/Y axes for the object by its runtime type, starting from the
        /// project base point with the world axes. Any exception during this resets everything to
        /// those defaults.
        /// </summary>
        private void IdentifyInsertionPoint(DBObject obj, Point3d projectBasePoint)
        {
            Point3d origin = projectBasePoint;
            Vector3d xaxis = Vector3d.XAxis;
            Vector3d yaxis = Vector3d.YAxis;

            try
            {
                // These keep the project base point and the world axes.
                if (obj is Alignment || obj is Profile || obj is Corridor)
                {
                    //Base them all at the (0,0,0) of the Project
                }
                else if (obj is BlockReference blockReference)
                {
                    // The origin and axes come from the block transform. The sign of each scale
                    // factor multiplies its axis, so a block with ScaleX = -1 has the transform's
                    // X axis reversed.
                    Matrix3d matrix = blockReference.BlockTransform;
                    CoordinateSystem3d coordinateSystem = matrix.CoordinateSystem3d;
                    double ScaleX = blockReference.ScaleFactors.X;
                    double ScaleY = blockReference.ScaleFactors.Y;
                    origin = coordinateSystem.Origin;
                    xaxis = (ScaleX < 0 ? -1 : 1) * coordinateSystem.Xaxis;
                    yaxis = (ScaleY < 0 ? -1 : 1) * coordinateSystem.Yaxis;
                }
                else if (obj is CogoPoint cogoPoint)
                {
                    // Easting, Northing and Elevation become X, Y and Z.
                    origin = new Point3d(cogoPoint.Easting, cogoPoint.Northing, cogoPoint.Elevation);
                }
                else if (obj is DBPoint dbPoint)
                {
                    origin = dbPoint.Position;
                }
                else if (obj is Pipe pipe)
                {
                    // A pipe is placed at its start point, while structures and pressure parts
                    // below are placed at their Location.
                    origin = pipe.StartPoint;
                }
                else if (obj is Structure structure)
                {
                    origin = structure.Location;
                }
                else if (obj is PressureAppurtenance pressureAppurtenance)
                {
                    origin = pressureAppurtenance.Location;
                }
                else if (obj is PressureFitting pressureFitting)
                {
                    origin = pressureFitting.Location;
                }
                else if (obj is Autodesk.Civil.DatabaseServices.Surface surface)
                {
                    // The centre of the extents is used only when linear positioning ids were read
                    // in extract; otherwise the surface stays at the project base point.
                    if (LinearPositioningElementGlobalIds.Count > 0)
                    {
                        Point3d maxPoint = surface.GeometricExtents.MaxPoint;
                        Point3d minPoint = surface.GeometricExtents.MinPoint;
                        // The midpoint of the extents: min (0,0,10) and max (100,50,20) give
                        // (50,25,15).
                        origin = new Point3d((maxPoint.X + minPoint.X) / 2, (maxPoint.Y + minPoint.Y) / 2, (maxPoint.Z + minPoint.Z) / 2);
                    }
                }
                else if (obj is Arc arc)
                {
                    origin = arc.Center;
                    // The X axis points from the centre to the start point, and the normal crossed
                    // with it gives a Y axis in the curve's plane, so Z follows the normal. The
                    // ellipse and circle branches below do the same.
                    xaxis = arc.StartPoint - arc.Center;
                    yaxis = arc.Normal.CrossProduct(xaxis);
                }
                else if (obj is Ellipse ellipse)
                {
                    origin = ellipse.Center;
                    xaxis = ellipse.StartPoint - ellipse.Center;
                    yaxis = ellipse.Normal.CrossProduct(xaxis);
                }
                else if (obj is Circle circle)
                {
                    origin = circle.Center;
                    xaxis = circle.StartPoint - circle.Center;
                    yaxis = circle.Normal.CrossProduct(xaxis);
                }
                else
                {
                    // Entities not named above keep the project base point and world axes unless
                    // they are solids, meshes or AEC entities.
                    bool centreOnExtents = false;
                    if (obj is Autodesk.AutoCAD.DatabaseServices.Entity entity)
                    {
                        if (obj is Body || obj is PolyFaceMesh || obj is SubDMesh || obj is Solid3d)
                        {
                            centreOnExtents = true;
                        }
                        else if (entity is Autodesk.Aec.DatabaseServices.Entity)
                        {
                            //An example of an AEC entity on a Base Drawing plugin error is CornerMarker, and
                            //this will cause silent return of innacuracte exports
                            centreOnExtents = true;
                        }

                        if (centreOnExtents)
                        {
                            //Wall, Window, Door, Covering, Slab, BuildingElementProxy,
                            //BeamStandardCase, ColumnStandardCase
                            Point3d maxPoint = entity.GeometricExtents.MaxPoint;
                            // Same midpoint as the surface case, but here it applies whether or
                            // not linear positioning ids exist.
                            Point3d minPoint = entity.GeometricExtents.MinPoint;
                            origin = new Point3d((maxPoint.X + minPoint.X) / 2, (maxPoint.Y + minPoint.Y) / 2, (maxPoint.Z + minPoint.Z) / 2);
                        }
                    }
                }
            }
            catch
            {
                // Reading extents or curve points can throw for some entities, and this catch
                // turns that into the default placement instead of stopping the export.
                origin = projectBasePoint;
                xaxis = Vector3d.XAxis;
                yaxis = Vector3d.YAxis;
            }

            mCoordinateSystem3d = new CoordinateSystem3d(origin, xaxis, yaxis);
        }

        internal Matrix3d GeometryTransformation()
        {
            // Maps the object's coordinate system onto the world system, so object coordinates
            // become local ones. For example, with origin (10,5,0) and world axes, the point
            // (10,5,0) maps to (0,0,0).
            return Matrix3d.AlignCoordinateSystem(mCoordinateSystem3d.Origin, mCoordinateSystem3d.Xaxis, mCoordinateSystem3d.Yaxis, mCoordinateSystem3d.Zaxis, //From
            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis); //To

        }

        /// <summary>
        /// Replaces the placement worked out by extract and records the host placement at the same
        /// time.
        /// </summary>
        internal void SetCoordinateSystem(IfcObjectPlacement hostPlacement, CoordinateSystem3d coordinateSystem)
        {
            mHostObjectPlacement = hostPlacement;
            mCoordinateSystem3d = coordinateSystem;
        }

        /// <summary>
        /// Converts one raw value into a typed property and returns null when nothing usable is
        /// found. Every exception is swallowed and also yields null.
        /// </summary>
        private Common.PropertyCivil3D ConvertToProperty(PropertyDefinition propertyDefinition, string propertySetName, object dataValue, ExportFactory factory)
        {
            try
            {
                if (dataValue == null)
                {
                    return null;
                }

                string name = propertyDefinition.Name;
                DataType dataType = propertyDefinition.DataType;
                Common.PropertySource propertySource = Common.PropertySource.PropertySet;
                // Non-string values give an empty startString, which sends the Real case straight
                // to the prefix parse below.
                string startString = dataValue as string;
                if (startString == null)
                {
                    startString = "";
                }

                // A format is looked up only when a factory is available.
                PropertyDataFormat propertyDataFormat = factory == null ? null : factory.identifyPropertyDataFormat(propertyDefinition, mTransaction);

                // A double whose format has a scale of exactly 1 and an area, distance or volume
                // built-in type becomes a typed measure with no unit. Any other case falls through
                // to the data type checks.
                if (propertyDataFormat != null && dataValue is double doubleValue && Math.Abs(propertyDataFormat.Scale - 1.0) < 1E-16)
                {
                    if (propertyDataFormat.BuiltinType == Autodesk.Aec.BuiltInType.Area)
                    {
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcAreaMeasure(doubleValue));
                    }
                    else if (propertyDataFormat.BuiltinType == Autodesk.Aec.BuiltInType.Distance)
                    {
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcLengthMeasure(doubleValue));
                    }
                    else if (propertyDataFormat.BuiltinType == Autodesk.Aec.BuiltInType.Volume)
                    {
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcVolumeMeasure(doubleValue));
                    }
                }

                if (dataType == DataType.Text)
                {
                    if (String.IsNullOrEmpty(startString))
                    {
                        // A non-string text value uses its ToString form, and an empty result
                        // returns no property.
                        startString = dataValue.ToString();
                    }
                    if (!String.IsNullOrEmpty(startString))
                    {
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcLabel(startString));
                    }
                }
                else if (dataType == DataType.List)
                {
                    // Only string list values are kept, and each carries its list definition id.
                    if (!String.IsNullOrEmpty(startString))
                    {

                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcLabel(startString))
                        {
                            ListDefinitionId = propertyDefinition.ListDefinitionId
                        };
                    }

                }
                else if (dataType == DataType.Real)
                {
                    //For some reason Project Name, Phase Name Unit are IfNull()
                    try
                    {
                        double value = 0;
                        if (!String.IsNullOrEmpty(startString))
                        {
                            // The two-word suffixes must be tested before "m" and "ft", because
                            // "sq m" and "cu m" also end in "m", and "sq ft" and "cu ft" also end
                            // in "ft".
                            if (startString.EndsWith("sq m"))
                            {
                                // The suffix and spaces are stripped before parsing: "12.5 sq m"
                                // becomes "12.5".
                                if (double.TryParse(startString.Substring(0, startString.Length - 4).Trim(), out value))
                                {
                                    // No unit is attached when the suffix matches the drawing
                                    // units; a different drawing unit gets an explicit square
                                    // metre unit.
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Meters ? null : factory.mUnitFactory.SquareMetreUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcAreaMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("sq ft"))
                            {
                                if (double.TryParse(startString.Substring(0, startString.Length - 5).Trim(), out value))
                                {
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Feet ? null : factory.mUnitFactory.SquareFootUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcAreaMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("cu m"))
                            {
                                if (double.TryParse(startString.Substring(0, startString.Length - 4).Trim(), out value))
                                {
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Meters ? null : factory.mUnitFactory.CubicMetreUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcVolumeMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("cu ft"))
                            {
                                if (double.TryParse(startString.Substring(0, startString.Length - 5).Trim(), out value))
                                {
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Feet ? null : factory.mUnitFactory.CubicFootUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcVolumeMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("m"))
                            {
                                // A value such as "5 mm" also ends in "m", but "5 m" fails to
                                // parse, so it reaches the prefix parse below and becomes 5 with
                                // no unit.
                                if (double.TryParse(startString.Substring(0, startString.Length - 1).Trim(), out value))
                                {
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Meters ? null : factory.mUnitFactory.MetreUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcLengthMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("ft"))
                            {
                                if (double.TryParse(startString.Substring(0, startString.Length - 2).Trim(), out value))
                                {
                                    IfcUnit unit = factory == null || factory.mDrawingUnitType == DrawingUnitType.Feet ? null : factory.mUnitFactory.FootUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcLengthMeasure(value)) { mUnit = unit };
                                }
                            }
                            else if (startString.EndsWith("MPa"))
                            {
                                if (double.TryParse(startString.Substring(0, startString.Length - 3).Trim(), out value))
                                {
                                    // Pressure always gets the megapascal unit whenever a factory
                                    // exists.
                                    IfcUnit unit = factory == null ? null : factory.mUnitFactory.MegaPascalUnit();
                                    return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcPressureMeasure(value)) { mUnit = unit };
                                }
                            }
                        }
                        // Fallback for unmatched suffixes and non-string values: the text up to
                        // the first space is parsed. "3.2 kN" gives 3.2 as a unitless IfcReal.
                        string numericString = "";
                        string entireString = dataValue.ToString();
                        for (int i = 0; i < entireString.Length; i++)
                        {
                            char c = entireString[i];
                            if (c == ' ')
                            {
                                break;
                            }
                            numericString += c.ToString();
                        }

                        //ReadOnly will not have empty value
                        if (Double.TryParse(numericString, out value))
                        {
                            return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcReal(value));
                        }
                    }
                    catch
                    {
                    }
                }
                else if (dataType == DataType.TrueFalse) //is string for IfcLabel
                {
                    // An empty string from a true/false property yields no property.
                    if (dataValue is string emptyValue && String.IsNullOrEmpty(emptyValue))
                    {
                        //Civil3D yielded IsReadOnly but not empty
                        return null;
                    }

                    try
                    {
                        // Values that Convert cannot turn into a boolean throw, and the catch
                        // makes the result null.
                        bool booleanValue = Convert.ToBoolean(dataValue);
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcBoolean(booleanValue));
                    }
                    catch
                    {
                    }
                }
                else if (dataType == DataType.Integer) //is string for IfcLabel
                {
                    try
                    {
                        // Convert also accepts numeric strings and doubles here, and a failure
                        // gives null.
                        int integerValue = Convert.ToInt32(dataValue);
                        return new Common.PropertyCivil3D(propertySource, name, propertySetName, new IfcInteger(integerValue));
                    }
                    catch
                    {
                    }
                }
            }
            catch //Nothing to log
            {
            }

            // Reached by every data type without a branch and by every branch that found no usable
            // value.
            return null;
        }

        /// <summary>
        /// Writes IFC identity data back onto the object through an extended property set. A
        /// read-only object only raises the factory's read-only flag and nothing is written.
        /// </summary>
        internal void UpdateObject(IfcObject objectIfc, DBObject obj, Common.BaseFactory baseFactory, bool saveGlobalId, bool saveIfcExportAs)
        {
            if (!obj.IsWriteEnabled)
            {
                baseFactory.mReadOnlyEntitiesEncountered = true;
                return;
            }

            // Builds the extended property set for the IFC class of objectIfc, and the next line
            // attaches it to the object.
            Common.ExtendedPropertiesIfcObject ePset = new Common.ExtendedPropertiesIfcObject(objectIfc.StepClassName, mCivilDatabase, mPropertySetDefinitions, mTransaction, saveGlobalId, saveIfcExportAs);
            PropertyDataServices.AddPropertySet(obj, ePset.ObjectId);

            ObjectIdCollection propertySetIds = PropertyDataServices.GetPropertySets(obj);
            // The attached set is found again by matching its definition name case-insensitively.
            // Only the first match is filled, and then the method returns.
            foreach (ObjectId id in propertySetIds)
            {
                PropertySet pset = mTransaction.GetObject(id, OpenMode.ForWrite) as PropertySet;
                PropertySetDefinition propertySetDefinition = mTransaction.GetObject(pset.PropertySetDefinition, OpenMode.ForWrite) as PropertySetDefinition;
                if (String.Compare(propertySetDefinition.Name, ePset.Name, true) == 0)
                {
                    ePset.SetProperties(objectIfc, pset, baseFactory);
                    return;
                }
            }
        }
    }
}
