/*
 * Reads and writes custom summary properties of an AutoCAD drawing database. Each call copies the
 * database's SummaryInfo into a DatabaseSummaryInfoBuilder and works on that builder's custom
 * property table. Writes then assign the rebuilt summary info back to the database, so an edit is
 * stored only through that final assignment.
 */
using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Civil3D_IFC.Civil3D
{
    class AutoCADDrawingCustomProperties
    {
        private Database mDatabase;
        internal AutoCADDrawingCustomProperties(Database db)
        {
            mDatabase = db;
        }

        internal void SetCustomProperty(string key, string value)
        {
            DatabaseSummaryInfoBuilder infoBuilder = new DatabaseSummaryInfoBuilder(mDatabase.SummaryInfo);
            IDictionary custProps = infoBuilder.CustomPropertyTable;
            SetCustomProperty(infoBuilder, custProps, key, value);
        }

        /// <summary>
        /// Overwrites the value when the key exists and adds it otherwise, then writes the
        /// builder's rebuilt summary info back to mDatabase.
        /// </summary>
        private void SetCustomProperty(DatabaseSummaryInfoBuilder infoBuilder, IDictionary custProps, string key, string value)
        {
            if (custProps.Contains(key))
                custProps[key] = value;
            else
                custProps.Add(key, value);
            mDatabase.SummaryInfo = infoBuilder.ToDatabaseSummaryInfo();
        }
        internal string GetCustomProperty(string key)
        {
            DatabaseSummaryInfoBuilder infoBuilder = new DatabaseSummaryInfoBuilder(mDatabase.SummaryInfo);
            IDictionary custProps = infoBuilder.CustomPropertyTable;
            if (custProps.Contains(key))
            {
                object value = custProps[key];
                if (value != null)
                    return value.ToString();
            }
            // A missing key and a null value both give an empty string, so callers cannot tell
            // them apart from a stored empty value.
            return "";
        }
        internal string GetCustomPropertyOrSetDefault(string key, string defaultValueToSet)
        {
            DatabaseSummaryInfoBuilder infoBuilder = new DatabaseSummaryInfoBuilder(mDatabase.SummaryInfo);
            IDictionary custProps = infoBuilder.CustomPropertyTable;
            if (custProps.Contains(key))
            {
                object value = custProps[key];
                if (value != null)
                    return value.ToString();
            }
            // Reached when the key is missing or its value is null. The builder already read is
            // reused, so the default is stored in a single write.
            SetCustomProperty(infoBuilder, custProps, key, defaultValueToSet);
            return defaultValueToSet;
        }
        internal DatabaseSummaryInfo SummaryInfo()
        {
            return mDatabase.SummaryInfo;
        }
    }
}
