/*
 * Records one assembly with the station span it covers, keeping numeric stations for range tests
 * and display strings for IFC properties. The strings come from the alignment with station
 * equations when one is given, otherwise from plain ToString. The end can be moved later, and
 * SetAssemblyProperties writes the name, handle and both strings as corridor properties.
 */
using Autodesk.Civil.DatabaseServices;

namespace Civil3D_IFC.Exporter.Civil
{
  internal class AssemblyRegionWrapper
  {
    internal AssemblyRegionWrapper(Assembly assembly, Alignment alignment, double startStation, double endStation)
    {
      mAssembly = assembly;
      mStartStation = startStation;
      mEndStation = endStation;
      if (alignment != null)
      {
        mStartStationString = alignment.GetStationStringWithEquations(startStation);
        mEndStationString = alignment.GetStationStringWithEquations(endStation);
      }
      else
      {
        mStartStationString = startStation.ToString();
        mEndStationString = endStation.ToString();
      }
    }
    /// <summary>
    /// Moves only the end; the start station and its string stay as set in the constructor, and the
    /// end string is rebuilt in the same way.
    /// </summary>
    internal void SetEndStation(Alignment alignment, double endStation)
    {
      mEndStation = endStation;
      if (alignment != null)
      {
        mEndStationString = alignment.GetStationStringWithEquations(endStation);
      }
      else
      {
        mEndStationString = endStation.ToString();
      }
    }

    /// <summary>
    /// Both bounds are inclusive: a span of 100–200 contains 100–150 and 100–200, but not 90–150 or
    /// 150–210.
    /// </summary>
    internal bool ContainsRange (double startStation, double endStation)
    {
      return startStation >= mStartStation && endStation <= mEndStation;
    }

    internal void SetAssemblyProperties(CorridorEntityPropertyDefinitions baselineRegionProperties)
    {
      baselineRegionProperties.SetCorridorShapeInformationProperty("AssemblyName", new GeometryGym.Ifc.IfcLabel(mAssembly.Name));
      baselineRegionProperties.SetCorridorIdentityProperty("AssemblyHandle", Civil3DUtils.HandleToIfcValue(mAssembly));
      baselineRegionProperties.SetCorridorShapeInformationProperty("AssemblyStartStation", new GeometryGym.Ifc.IfcLabel(mStartStationString));
      baselineRegionProperties.SetCorridorShapeInformationProperty("AssemblyEndStation", new GeometryGym.Ifc.IfcLabel(mEndStationString));
    }
    internal Assembly mAssembly;

    double mStartStation;
    double mEndStation;
    string mStartStationString = "";
    string mEndStationString = "";
  }
}
