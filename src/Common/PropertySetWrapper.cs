/*
 * Opens a Civil 3D property set and its definition for reading through a caller's transaction, and
 * reads property values as strings. The constructor caches the definition's property names, so
 * TryGetStringValue can skip names the set does not define before calling into the property set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.Ifc;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace Civil3D_IFC.Common
{
    class PropertySetWrapper
    {
        internal PropertySet mPropertySet;
        internal PropertySetDefinition mPropertySetDefinition;
        private HashSet<string> mPropertyNames = new HashSet<string>();
        internal PropertySetWrapper(ObjectId propertySetId, Transaction transaction)
        {
            // Both objects are opened ForRead through the caller's transaction.
            mPropertySet = transaction.GetObject(propertySetId, OpenMode.ForRead) as PropertySet;
            mPropertySetDefinition = transaction.GetObject(mPropertySet.PropertySetDefinition, OpenMode.ForRead) as PropertySetDefinition;
            foreach (PropertyDefinition pd in mPropertySetDefinition.Definitions)
                mPropertyNames.Add(pd.Name);
        }
        internal bool TryGetStringValue(string propertyName, out string stringValue)
        {
            if (mPropertyNames.Contains(propertyName))
            {
                try
                {
                    int index = mPropertySet.PropertyNameToId(propertyName);
                    if (index >= 0)
                    {
                        // Only non-empty string values count. A non-string or empty value, a
                        // negative index or any exception ends with null and false.
                        stringValue = mPropertySet.GetAt(index) as string;
                        if (string.IsNullOrEmpty(stringValue) == false)
                            return true;
                    }
                }
                catch
                {
                }
            }
            stringValue = null;
            return false;
        }
    }
}
