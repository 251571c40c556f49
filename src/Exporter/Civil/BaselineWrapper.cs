using System;
using System.Collections.Generic;
using System.Linq;
using Civil3D_IFC.Common;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Exporter.Civil
{
  // Represents a baseline in a corridor.
  // Contains the BaselineRegions that define points along the baseline, which creates regions of continuity
  //     defined by an Assembly.
  internal class BaselineWrapper
  {
    /// <summary>
    /// The alignment or feature line must be resolved before the assembly regions, because the
    /// station strings are formatted through mAlignment.
    /// </summary>
    internal BaselineWrapper(Baseline baseline, CorridorEntityPropertyDefinitions baselineProperties, ExportFactory exportFactory)
    {
      mBaseline = baseline;
      setAlignmentOrFeatureline(exportFactory);
      IdentifyAssemblyRegions(exportFactory.Transaction);
      mBaselineProperties = baselineProperties;
    }

    internal void SetIfcObject(IfcProduct baselineIfc, ExportFactory exportFactory)
    {
      mBaselineIFC = baselineIfc;
      // Referents are placed only when the profile has an alignment. One is added at the baseline
      // start station and one at its end station.
      if (mBaselineProfile != null && mBaselineProfile.Alignment != null)
      {
        mGradientCurve = mBaselineProfile.GradientCurve;
        mBaselineProfile.Alignment.PositionByReferent(baselineIfc, mBaseline.StartStation, exportFactory);
        mBaselineProfile.Alignment.PositionByReferent(baselineIfc, mBaseline.EndStation, exportFactory);
      }
    }

    internal Baseline mBaseline;
    internal IfcGradientCurve mGradientCurve;
    internal ProfileWrapper mBaselineProfile;
    internal IfcProduct mBaselineIFC;
    internal Alignment mAlignment;
    internal AlignmentWrapper mAlignmentWrapper;
    internal FeatureLine mFeatureLine;
    internal CorridorEntityPropertyDefinitions mBaselineProperties;
    internal BaselineUserProperties mBaselineUserProperties;
    // FeatureLines created from a Feature SubassemblyNode
    internal Dictionary<string, List<PointDictionary>> mFeatureLineDictionaries = new Dictionary<string, List<PointDictionary>>();

    // The Assemblies for a particular Baseline indicate a region of transition from one Assembly to another.
    // We capture information about these Assemblies by iterating over the BaselineRegions and setting the 
    //     Assembly for a particular region.  This provides information we would otherwise have to parse from the 
    //     CrossSection, which provides a lot less information about the context of the Assembly.
    private void setAlignmentOrFeatureline(ExportFactory exportFactory)
    {
      var transaction = exportFactory.Transaction;
      try
      {
        // Any failure while resolving the alignment or profile is swallowed, leaving the fields
        // null.
        var alignmentId = mBaseline.AlignmentId;
        if (exportFactory.mCivilObjectCollection.mAlignments.TryGetValue(alignmentId, out mAlignmentWrapper))
        {
          mAlignment = mAlignmentWrapper.mAlignment;
        }
        else
        {
          mAlignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
        }
        // If this lookup throws, mAlignment may already be set while mBaselineProfile stays null.
        mBaselineProfile = exportFactory.profileFromId(mBaseline.ProfileId);
      }
      catch { }
      // The feature line is read only when no alignment could be obtained; otherwise mFeatureLine
      // stays null.
      if (mAlignment == null)
      {
        try
        {
          var flId = mBaseline.FeatureLineId;
          mFeatureLine = transaction.GetObject(flId, OpenMode.ForRead) as FeatureLine;
        }
        catch { }
      }
    }

    private void IdentifyAssemblyRegions(Transaction transaction)
    {
      AssemblyRegionWrapper assemblyRegion = null;
      Assembly assembly = null;
      Dictionary<ObjectId, Assembly> Assemblies = new Dictionary<ObjectId, Assembly>();
      double eps = 0.00001;
      double previousEndStation = double.MinValue;
      // Regions that touch end to start and use the same assembly are merged into one wrapper, so
      // each wrapper covers a contiguous run of one assembly.
      foreach (BaselineRegion region in mBaseline.BaselineRegions)
      {
        // First() throws if a region has no applied assemblies; with two or more, the last entry
        // is taken instead of the first.
        var appliedAssembly = region.AppliedAssemblies.First();
        if (region.AppliedAssemblies.Count > 1)
        {
          appliedAssembly = region.AppliedAssemblies[region.AppliedAssemblies.Count - 1];
        }
        var assemblyId = appliedAssembly.AssemblyId; // You can include multiple Assemblies for a region, so if we want the Assembly to be from sweeps, we should use the last one.
        var startStation = region.StartStation;
        var endStation = region.EndStation;

        // A gap larger than eps from the previous end station starts a new wrapper even when the
        // assembly is unchanged. The first region always starts one, because previousEndStation
        // begins at double.MinValue.
        if (Math.Abs(startStation - previousEndStation) > eps)
        {
          assemblyRegion = null;
        }

        // A change of assembly also forces a new wrapper.
        if (assembly != null && assembly.Id != assemblyId)
        {
          assembly = null;
          assemblyRegion = null;
        }
        // Assemblies are cached by id, so a repeated assembly is opened from the transaction only
        // once. A failed cast leaves assembly null, and the wrapper is still created with a null
        // assembly.
        if (assembly == null && !Assemblies.TryGetValue(appliedAssembly.AssemblyId, out assembly))
        {
          assembly = transaction.GetObject(appliedAssembly.AssemblyId, OpenMode.ForRead) as Assembly;
          if (assembly != null)
            Assemblies[appliedAssembly.AssemblyId] = assembly;
        }

        if (assemblyRegion != null)
        {
          // Extends the current run, for example 0–100 followed by 100–250 becomes one wrapper
          // spanning 0–250.
          assemblyRegion.SetEndStation(mAlignment, endStation);
        }
        else
        {
          assemblyRegion = new AssemblyRegionWrapper(assembly, mAlignment, startStation, endStation);
          mAssembliesByRegion.Add(assemblyRegion);
        }

        previousEndStation = endStation;
      }
    }

    List<AssemblyRegionWrapper> mAssembliesByRegion = new List<AssemblyRegionWrapper>();
    /// <summary>
    /// Returns the first merged wrapper whose span fully contains the region, or null if none does.
    /// </summary>
    internal AssemblyRegionWrapper GetAssemblyForRegion (BaselineRegion baselineRegion)
    {
      var region_start_station = baselineRegion.StartStation;
      var region_end_station = baselineRegion.EndStation;

      foreach (var assemblyRegion in mAssembliesByRegion)
      {
        if (assemblyRegion.ContainsRange(region_start_station, region_end_station))
        {
          return assemblyRegion;
        }
      }
      return null;
    }
  }
}
