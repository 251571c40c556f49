/*
 * Creates IFC unit objects in the export's IFC database on request. The metre, foot, area, volume
 * and megapascal units are cached, so each is created at most once per factory. createBaseUnits
 * picks the feet or metric length, area and volume set from the drawing unit type and adds a
 * radian angle unit, and getUnit maps a short text label to a unit. mExportFactory.mDatabaseIfc
 * must be set before the first unit is requested.
 */
using Civil3D_IFC.Common;
using Autodesk.Civil.Settings;
using System;
using System.Collections.Generic;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter
{
    class UnitFactory
    {
        private ExportFactory mExportFactory;
        private IfcSIUnit mMetreUnit;
        private IfcSIUnit mSquareMetreUnit;
        private IfcSIUnit mCubicMetreUnit;
        private IfcUnit mFootUnit;
        private IfcUnit mSquareFootUnit;
        private IfcUnit mCubicFootUnit;
        private IfcUnit mMegaPascalUnit;
        internal UnitFactory(ExportFactory exportFactory)
        {
            mExportFactory = exportFactory;
        }
        /// <summary>
        /// Each cached accessor creates its unit in mDatabaseIfc on the first call and returns that
        /// same instance afterwards.
        /// </summary>
        internal IfcSIUnit MetreUnit()
        {
            if (mMetreUnit == null)
            {
                mMetreUnit = new IfcSIUnit(mExportFactory.mDatabaseIfc, IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.NULL, IfcSIUnitName.METRE);
            }
            return mMetreUnit;
        }
        internal IfcSIUnit SquareMetreUnit()
        {
            if (mSquareMetreUnit == null)
            {
                mSquareMetreUnit = new IfcSIUnit(mExportFactory.mDatabaseIfc, IfcUnitEnum.AREAUNIT, IfcSIPrefix.NULL, IfcSIUnitName.SQUARE_METRE);
            }
            return mSquareMetreUnit;
        }
        internal IfcSIUnit CubicMetreUnit()
        {
            if (mCubicMetreUnit == null)
            {
                mCubicMetreUnit = new IfcSIUnit(mExportFactory.mDatabaseIfc, IfcUnitEnum.VOLUMEUNIT, IfcSIPrefix.NULL, IfcSIUnitName.CUBIC_METRE);
            }
            return mCubicMetreUnit;
        }
        internal IfcUnit FootUnit()
        {
            if (mFootUnit == null)
            {
                mFootUnit = mExportFactory.mDatabaseIfc.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.ft);
            }
            return mFootUnit;
        }
        internal IfcUnit SquareFootUnit()
        {
            if (mSquareFootUnit == null)
            {
                mSquareFootUnit = mExportFactory.mDatabaseIfc.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.ft2);
            }
            return mSquareFootUnit;
        }
        internal IfcUnit CubicFootUnit()
        {
            if (mCubicFootUnit == null)
            {
                mCubicFootUnit = mExportFactory.mDatabaseIfc.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.ft3);
            }
            return mCubicFootUnit;
        }
        internal IfcUnit MegaPascalUnit()
        {
            if (mMegaPascalUnit == null)
            {
                mMegaPascalUnit = new IfcSIUnit(mExportFactory.mDatabaseIfc, IfcUnitEnum.PRESSUREUNIT, IfcSIPrefix.MEGA, IfcSIUnitName.PASCAL);
            }
            return mMegaPascalUnit;
        }
        /// <summary>
        /// Any drawing unit type other than Feet falls through to the metric set. For example, Feet
        /// yields the list ft, ft², ft³ and radian with metricUnits false.
        /// </summary>
        internal List<IfcUnit> createBaseUnits(out bool metricUnits)
        {
          List<IfcUnit> listIfcUnits = new List<IfcUnit>();
          if (mExportFactory.mDrawingUnitType == DrawingUnitType.Feet)
          {
            listIfcUnits.Add(FootUnit());
            listIfcUnits.Add(SquareFootUnit());
            listIfcUnits.Add(CubicFootUnit());
            metricUnits = false;
          }
          else
          {
            listIfcUnits.Add(MetreUnit());
            listIfcUnits.Add(SquareMetreUnit());
            listIfcUnits.Add(CubicMetreUnit());
            metricUnits = true;
          }
          // The radian unit is not cached, so each call adds a new radian unit to the database.
          listIfcUnits.Add(new IfcSIUnit(mExportFactory.mDatabaseIfc, IfcUnitEnum.PLANEANGLEUNIT, IfcSIPrefix.NULL, IfcSIUnitName.RADIAN));
          return listIfcUnits;
        }
        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " M " returns the cached metre
        /// unit. For "in", "inch" and "mm", the unit is requested from the database factory on
        /// every call rather than cached here. Any other label returns null.
        /// </summary>
        internal IfcUnit getUnit(string unitLabel)
        {
            string unit = unitLabel.Trim();

            if (string.Compare(unit, "m", true) == 0)
            {
                return MetreUnit();
            }
            if (string.Compare(unit, "ft", true) == 0)
            {
                return FootUnit();
            }
            if ((string.Compare(unit, "inch", true) == 0) || (string.Compare(unit, "in", true) == 0))
            {
                return mExportFactory.mDatabaseIfc.Factory.ConversionUnit(IfcConversionBasedUnit.CommonUnitName.inch);
            }
            if (string.Compare(unit, "mm", true) == 0)
            {
                return mExportFactory.mDatabaseIfc.Factory.LengthUnit(IfcUnitAssignment.Length.MILLI);
            }
            if (string.Compare(unit, "sq m", true) == 0)
            {
                return SquareMetreUnit();
            }
            if (string.Compare(unit, "cu m", true) == 0)
            {
                return CubicMetreUnit();
            }
            return null;
        }
    }
}
