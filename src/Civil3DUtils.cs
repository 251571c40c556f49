/*
 * Static helpers shared by the commands. They read host system variables that decide dialog and
 * console behaviour, stamp an IFC database with the application that writes it, and turn drawing
 * objects into identifiers or primitive geometry. Each system-variable helper treats anything
 * other than a short equal to 1 as off.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

using GeometryGym.Ifc;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Civil3D_IFC
{
    static class Civil3DUtils
    {
        #region environment and configuration

        /// <summary>
        /// Case-insensitive substring test on the current process name. Any name containing
        /// "console" returns true.
        /// </summary>
        internal static bool IsRunningInCoreConsole() 
        {
            string processName = Process.GetCurrentProcess().ProcessName;
            if (processName.ToLower().Contains("console"))
                return true;
            else
                return false;
        }
        /// <summary>
        /// True only when FILEDIA reads as a short equal to 1. Any other value or type makes
        /// callers fall back to command-line prompts.
        /// </summary>
        internal static bool ShowFileDialogs()
        {
            object filedia = Application.GetSystemVariable("FILEDIA");
            if (filedia is short)
            {
                short fileDiaNum = (short)filedia;

                return fileDiaNum == 1;
            }
            return false;
        }

        /// <summary>
        /// Same rule as ShowFileDialogs, applied to CMDDIA.
        /// </summary>
        internal static bool ShowCommandDialogs()
        {
            object cmdDia = Application.GetSystemVariable("CMDDIA");
            if (cmdDia is short)
            {
                short cmdDiaNum = (short)cmdDia;
                return cmdDiaNum == 1;
            }
            return false;
        }

        /// <summary>
        /// Same rule, applied to AECPSDAUTOATTACH.
        /// </summary>
        internal static bool IsAutoPropertiesEnabled()
        {
            object obj = Application.GetSystemVariable("AECPSDAUTOATTACH");
            if (obj is short)
            {
                short autoProp = (short)obj;
                return autoProp == 1;
            }
            return false;
        }

        #endregion

        #region ifc related

        internal static void ConfigureIFCDatabase(DatabaseIfc db)
        {
            // The organization is created inside db and becomes the owner of the IfcApplication
            // built below.
            IfcOrganization organization = new IfcOrganization(db, "Autodesk");
            int releaseYear = 0;
            try
            {
                // Group 1 is a single character parsed as an int and added to 2017. For example, a
                // captured '5' gives 2022. A letter A–F fails TryParse, and a failed match leaves
                // group 1 empty, so both keep releaseYear at 0.
                Match match = Regex.Match(HostApplicationServices.Current.UserRegistryProductRootKey, @"ACAD-([0-9A-F])\d(\d{2}):([0-9A-F]{3})");
                GroupCollection groups = match.Groups;
                int yearOffset;
                if (int.TryParse(groups[1].Value, out yearOffset))
                    releaseYear = 2017 + yearOffset;
            }
            catch { }
            System.Reflection.AssemblyName executingAssemblyName = typeof(Civil3DUtils).Assembly.GetName();
            // When releaseYear is 0, the year is dropped from the full name, which ends with the
            // plugin assembly's version.
            string applicationFullName = "Autodesk - Civil 3D" + (releaseYear > 0 ? (" " + releaseYear.ToString()) : "") + " " + "IfcInfra Plugin" + " - " + executingAssemblyName.Version.ToString();

            db.Factory.ApplicationFullName = applicationFullName;
            // An unknown year gives "Civil 3D Unknown" as the second argument.
            db.Factory.Application = IfcApplication.Construct(organization, "Civil 3D " + (releaseYear > 0 ? releaseYear.ToString() : "Unknown"), "Civil 3D", applicationFullName);
        }

        #endregion

        #region general CAD

        /// <summary>
        /// The drawing's coordinate system from its geo location data, or null when the drawing has none.
        /// </summary>
        internal static GeoCoordinateSystem getGeoCoordinateSystem(Database db, Transaction transaction, OpenMode openMode, out GeoLocationData geoLocationData)
        {
            // geoLocationData is null when the drawing has no geo data object or the object is not
            // GeoLocationData. It can be non-null while the method returns null, when
            // CoordinateSystem is empty. openMode passes straight to GetObject.
            geoLocationData = db.GeoDataObject.IsNull ? null : transaction.GetObject(db.GeoDataObject, openMode) as GeoLocationData;
            if (string.IsNullOrEmpty(geoLocationData?.CoordinateSystem))
                return null;
            return GeoCoordinateSystem.Create(geoLocationData.CoordinateSystem);
        }

        internal static IfcValue HandleToIfcValue(DBObject obj)
        {
            string id = HandleToString(obj);
            return new IfcIdentifier(id);
        }

        internal static String HandleToString(DBObject obj)
        {
            // Uppercase hex without padding. For example, handle value 675 gives "2A3".
            return string.Format("{0:X}", obj.Handle.Value);
        }

        internal static IfcIdentifier GuidToIdentifier(System.Guid id)
        {
            // "D" format gives 32 lowercase hex digits grouped 8-4-4-4-12 with hyphens.
            return new IfcIdentifier(id.ToString("D"));
        }

        /// <summary>
        /// Explodes ent and keeps exploding nested block references until none remain. The returned
        /// objects are not in the database, and the caller is responsible for them.
        /// </summary>
        internal static List<DBObject> ExplodeToPrimitive(Entity ent)
        {
            List<DBObject> children = new List<DBObject>();
            DBObjectCollection explodedObjects = new DBObjectCollection();
            ent.Explode(explodedObjects);
            foreach (Entity explodedEntity in explodedObjects)
            {
                // This is an exact type comparison, so types derived from BlockReference are
                // returned as they are rather than exploded further.
                if (explodedEntity.GetType() == typeof(BlockReference))
                {
                    children.AddRange(ExplodeToPrimitive(explodedEntity));
                    // The intermediate reference is not in the database and is not returned.
                    explodedEntity.Dispose();
                }
                else
                {
                    children.Add(explodedEntity);
                }
            }
            return children;
        }

        #endregion
    }
}
