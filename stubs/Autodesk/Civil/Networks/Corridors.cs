// Stand-in for the CAD host's API: corridors (baselines, regions, applied assemblies with their calculated points, links and shapes, corridor feature lines).
// A corridor persists its baselines; each baseline its alignment/profile (or feature line), regions and offset baselines
// (a name and regions, whose points are offset from the main baseline); each region its
// assembly, frequency and the applied assemblies at stations; each applied subassembly its points (codes, offset, elevation
// relative to the baseline), links (codes, point indices) and shapes (codes, link indices). XYZ positions, stations, extents
// and feature lines are computed from that data; Rebuild() re-applies the assemblies' subassembly templates at the stations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>
    /// Holds a corridor as a stored tree of baselines, regions, applied assemblies and applied
    /// subassemblies, whose points keep only codes, offset and elevation relative to a baseline.
    /// The parent links are not stored, so LinkTree has to run before any walk that needs them.
    /// Baselines, IsOutOfDate, Rebuild, ExtentPoints and feature-line building each call it first.
    /// World XYZ positions are computed on demand from the baseline's alignment and profile, or
    /// from its feature line.
    /// </summary>
    public class Corridor : Entity
    {
        [JsonProperty] internal List<Baseline> BaselineList = new List<Baseline>();
        [JsonProperty] internal ObjectId CodeSetStyleId;
        [JsonProperty] public ObjectId FolderId { get; internal set; }

        public BaselineCollection Baselines { get { LinkTree(); return new BaselineCollection(BaselineList); } }

        public string CodeSetStyleName => (CodeSetStyleId.IsNull ? null : CodeSetStyleId.GetObject(OpenMode.ForRead) as StyleBase)?.Name ?? "";

        /// <summary>True when a region whose assembly has subassembly templates is not applied at the stations its range and frequency give.</summary>
        public bool IsOutOfDate
        {
            get
            {
                LinkTree();
                foreach (var region in BaselineList.SelectMany(b => b.RegionList))
                {
                    if (region.TemplateSubassemblies().Count == 0) continue;
                    // In this stub, out of date means only that the applied stations differ from
                    // those the region's range and frequency give. Edits to alignments, profiles
                    // or subassemblies never make it true, unlike Civil 3D, where changes to the
                    // data a corridor references mark it out of date.
                    var wanted = region.FrequencyStations();
                    var have = region.AppliedAssemblyList.Select(a => a.Station).OrderBy(s => s).ToList();
                    if (wanted.Count != have.Count || wanted.Where((s, i) => Math.Abs(s - have[i]) > 1e-6).Any()) return true;
                }
                return false;
            }
        }

        /// <summary>Applies the subassembly templates of each region's assembly at the region's frequency stations.</summary>
        public void Rebuild()
        {
            LinkTree();
            foreach (var region in BaselineList.SelectMany(b => b.RegionList))
            {
                var subs = region.TemplateSubassemblies();
                if (subs.Count == 0) continue;
                // This stub copies each subassembly's stored template section, unchanged, to every
                // station. Civil 3D instead runs each subassembly at each station, so its offsets
                // and elevations can vary along the corridor with targets and superelevation.
                region.AppliedAssemblyList = region.FrequencyStations().Select(s => new AppliedAssembly
                {
                    Station = s,
                    AppliedSubassemblyList = subs.Select(sub => sub.Apply()).ToList()
                }).ToList();
            }
            LinkTree();
        }

        public void GetWorldExtents(ref BoundBlock3d extents)
        {
            var points = ExtentPoints().ToList();
            if (points.Count == 0) throw new InvalidOperationException("The corridor has no calculated points.");
            extents = new BoundBlock3d();
            foreach (var p in points) extents.Extend(p);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            LinkTree();
            var result = new List<Point3d>();
            foreach (var pt in BaselineList.SelectMany(b => b.RegionList).SelectMany(r => r.AppliedAssemblyList)
                .SelectMany(a => a.AppliedSubassemblyList).SelectMany(s => s.PointList))
            {
                try { result.Add(pt.XYZ); } catch (Exception) { }
            }
            return result;
        }

        /// <summary>Sets the parent references of the persisted tree (not stored).</summary>
        internal void LinkTree()
        {
            foreach (var b in BaselineList)
            {
                b.mCorridor = this;
                foreach (var r in b.RegionList.Concat(b.OffsetBaselineList.SelectMany(o => o.RegionList)))
                {
                    r.mBaseline = b;
                    foreach (var a in r.AppliedAssemblyList)
                    {
                        a.mRegion = r;
                        foreach (var s in a.AppliedSubassemblyList)
                        {
                            s.mAssembly = a;
                            foreach (var p in s.PointList) p.mOwner = s;
                            foreach (var l in s.LinkList) l.mOwner = s;
                            foreach (var sh in s.ShapeList) sh.mOwner = s;
                        }
                    }
                }
            }
        }
    }

    public sealed class CorridorCollection : IEnumerable<ObjectId>
    {
        readonly Database mDatabase;
        internal CorridorCollection(Database db) { mDatabase = db; }
        public int Count => mDatabase.ObjectsOf<Corridor>().Count();

        public ObjectId Add(string corridorName)
        {
            if (mDatabase.ObjectsOf<Corridor>().Any(c => string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A corridor named '" + corridorName + "' already exists.");
            return mDatabase.AddObject(new Corridor { Name = corridorName }, mDatabase.ModelSpaceId);
        }

        public IEnumerator<ObjectId> GetEnumerator() => mDatabase.ObjectsOf<Corridor>().Select(c => c.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Baseline
    {
        [JsonProperty] public string Name { get; internal set; } = "";
        [JsonProperty] public ObjectId AlignmentId { get; internal set; }
        [JsonProperty] public ObjectId ProfileId { get; internal set; }
        [JsonProperty] public ObjectId FeatureLineId { get; internal set; }
        [JsonProperty] internal string Guid = "";
        [JsonProperty] internal List<BaselineRegion> RegionList = new List<BaselineRegion>();
        [JsonProperty] internal List<OffsetBaseline> OffsetBaselineList = new List<OffsetBaseline>();
        internal Corridor mCorridor;

        public BaselineRegionCollection BaselineRegions => new BaselineRegionCollection(RegionList);

        /// <summary>The stored GUID, or one derived from the corridor's handle and the baseline's name.</summary>
        public System.Guid baselineGUID
        {
            get
            {
                if (System.Guid.TryParse(Guid, out var g)) return g;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes((mCorridor?.Handle.ToString() ?? "") + "/" + Name)));
            }
        }

        public double StartStation => RegionList.Count > 0 ? RegionList.Min(r => r.StartStation) : (Alignment()?.StartingStation ?? 0);
        public double EndStation => RegionList.Count > 0 ? RegionList.Max(r => r.EndStation) : (Alignment()?.EndingStation ?? 0);

        public BaselineFeatureLines MainBaselineFeatureLines => new BaselineFeatureLines(BuildFeatureLines(RegionList), "");
        public OffsetBaselineFeatureLinesCollection OffsetBaselineFeatureLinesCol =>
            new OffsetBaselineFeatureLinesCollection(OffsetBaselineList.Select(o => new BaselineFeatureLines(BuildFeatureLines(o.RegionList), o.Name)).ToList());

        /// <summary>Station along the baseline, offset (positive to the right) and elevation above its profile, to world XYZ.</summary>
        public Point3d StationOffsetElevationToXYZ(Point3d stationOffsetElevation)
        {
            double station = stationOffsetElevation.X, offset = stationOffsetElevation.Y, elevation = stationOffsetElevation.Z;
            var alignment = Alignment();
            if (alignment != null)
            {
                double x = 0, y = 0;
                alignment.PointLocation(station, offset, ref x, ref y);
                var profile = ProfileId.IsNull ? null : ProfileId.GetObject(OpenMode.ForRead) as Profile;
                double z = profile != null ? profile.ElevationAt(station) : 0;
                return new Point3d(x, y, z + elevation);
            }
            var featureLine = FeatureLineId.IsNull ? null : FeatureLineId.GetObject(OpenMode.ForRead) as FeatureLine;
            if (featureLine == null) throw new InvalidOperationException("The baseline '" + Name + "' has neither an alignment nor a feature line.");
            double length = featureLine.GetDistanceAtParameter(featureLine.EndParam);
            double s = Math.Max(0, Math.Min(length, station)), h = Math.Max(1e-4, length * 1e-6);
            Point3d p = featureLine.GetPointAtDist(s);
            Point3d a = featureLine.GetPointAtDist(Math.Max(0, s - h)), b = featureLine.GetPointAtDist(Math.Min(length, s + h));
            double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d == 0) return new Point3d(p.X, p.Y, p.Z + elevation);
            return new Point3d(p.X + offset * dy / d, p.Y - offset * dx / d, p.Z + elevation);
        }

        internal Alignment Alignment() => AlignmentId.IsNull ? null : AlignmentId.GetObject(OpenMode.ForRead) as Alignment;

        /// <summary>
        /// Joins the coded points of consecutive applied assemblies of the regions into feature lines: one line per code, subassembly
        /// and occurrence of the code within that subassembly; a point is a break when the next point of its line skips a station.
        /// </summary>
        FeatureLineCollectionMap BuildFeatureLines(List<BaselineRegion> regions)
        {
            mCorridor?.LinkTree();
            var applied = regions.SelectMany(r => r.AppliedAssemblyList).OrderBy(a => a.Station).ToList();
            var lines = new List<Tuple<string, List<Tuple<int, CalculatedPoint>>>>();
            var byKey = new Dictionary<string, List<Tuple<int, CalculatedPoint>>>();
            for (int i = 0; i < applied.Count; i++)
            {
                var subs = applied[i].AppliedSubassemblyList;
                for (int j = 0; j < subs.Count; j++)
                {
                    var count = new Dictionary<string, int>();
                    string owner = subs[j].SubassemblyId.IsNull ? "#" + j : subs[j].SubassemblyId.Handle.ToString();
                    foreach (var pt in subs[j].PointList)
                    {
                        foreach (var code in pt.Codes ?? new string[0])
                        {
                            count.TryGetValue(code, out int k);
                            count[code] = k + 1;
                            string key = code + "|" + owner + "|" + k;
                            if (!byKey.TryGetValue(key, out var list))
                            {
                                byKey[key] = list = new List<Tuple<int, CalculatedPoint>>();
                                lines.Add(Tuple.Create(code, list));
                            }
                            list.Add(Tuple.Create(i, pt));
                        }
                    }
                }
            }
            var map = new List<FeatureLineCollection>();
            foreach (var group in lines.GroupBy(l => l.Item1))
            {
                var featureLines = group.Select(l => new CorridorFeatureLine(group.Key, l.Item2.Select((e, n) => new FeatureLinePoint(
                    e.Item2.XYZ, applied[e.Item1].Station, n + 1 < l.Item2.Count && l.Item2[n + 1].Item1 > e.Item1 + 1)).ToList())).ToList();
                map.Add(new FeatureLineCollection(group.Key, featureLines));
            }
            return new FeatureLineCollectionMap(map);
        }
    }

    /// <summary>An offset baseline of a baseline: its name and regions, whose applied assemblies' points are offset from the main baseline.</summary>
    internal class OffsetBaseline
    {
        [JsonProperty] internal string Name = "";
        [JsonProperty] internal List<BaselineRegion> RegionList = new List<BaselineRegion>();
    }

    public class BaselineCollection : ItemList<Baseline>
    {
        internal BaselineCollection(List<Baseline> items) : base(items) { }
    }

    public class BaselineRegion
    {
        [JsonProperty] public string Name { get; internal set; } = "";
        [JsonProperty] public double StartStation { get; internal set; }
        [JsonProperty] public double EndStation { get; internal set; }
        [JsonProperty] internal ObjectId AssemblyId;
        /// <summary>Distance between applied assemblies when the corridor is rebuilt (0: region start and end only).</summary>
        [JsonProperty] internal double Frequency = 10;
        [JsonProperty] internal List<AppliedAssembly> AppliedAssemblyList = new List<AppliedAssembly>();
        internal Baseline mBaseline;

        public AppliedAssemblyCollection AppliedAssemblies => new AppliedAssemblyCollection(AppliedAssemblyList);

        internal List<double> FrequencyStations()
        {
            var stations = new List<double>();
            double eps = 1e-6;
            if (Frequency > eps)
                for (double s = StartStation; s < EndStation - eps; s += Frequency) stations.Add(s);
            else stations.Add(StartStation);
            if (EndStation > StartStation + eps) stations.Add(EndStation);
            return stations;
        }

        /// <summary>The subassemblies of the region's assembly, in group order, that carry a template section.</summary>
        internal List<Subassembly> TemplateSubassemblies()
        {
            var assembly = AssemblyId.IsNull ? null : AssemblyId.GetObject(OpenMode.ForRead) as Assembly;
            if (assembly == null) return new List<Subassembly>();
            return assembly.GroupList.SelectMany(g => g.SubassemblyIds).Where(id => !id.IsNull)
                .Select(id => id.GetObject(OpenMode.ForRead) as Subassembly).Where(s => s != null && s.PointList.Count > 0).ToList();
        }
    }

    public class BaselineRegionCollection : ItemList<BaselineRegion>
    {
        internal BaselineRegionCollection(List<BaselineRegion> items) : base(items) { }
    }

    public class AppliedAssembly
    {
        [JsonProperty] internal double Station;
        [JsonProperty] internal List<AppliedSubassembly> AppliedSubassemblyList = new List<AppliedSubassembly>();
        internal BaselineRegion mRegion;

        public ObjectId AssemblyId => mRegion?.AssemblyId ?? ObjectId.Null;
        public AppliedSubassemblyCollection GetAppliedSubassemblies() => new AppliedSubassemblyCollection(AppliedSubassemblyList);
    }

    public class AppliedAssemblyCollection : ItemList<AppliedAssembly>
    {
        internal AppliedAssemblyCollection(List<AppliedAssembly> items) : base(items) { }
        public double[] Stations() => Items.Select(a => a.Station).ToArray();

        /// <summary>The applied assembly at the station (the nearest one).</summary>
        public AppliedAssembly GetItemAt(double station)
        {
            if (Items.Count == 0) throw new InvalidOperationException("The region has no applied assemblies.");
            return Items.OrderBy(a => Math.Abs(a.Station - station)).First();
        }
    }

    public class AppliedSubassembly
    {
        [JsonProperty] public ObjectId SubassemblyId { get; internal set; }
        [JsonProperty] internal List<CalculatedPoint> PointList = new List<CalculatedPoint>();
        [JsonProperty] internal List<CalculatedLink> LinkList = new List<CalculatedLink>();
        [JsonProperty] internal List<CalculatedShape> ShapeList = new List<CalculatedShape>();
        internal AppliedAssembly mAssembly;

        public Baseline BaselineHookedTo => mAssembly?.mRegion?.mBaseline;
        public CalculatedLinkCollection Links => new CalculatedLinkCollection(LinkList);
        public CalculatedShapeCollection Shapes => new CalculatedShapeCollection(ShapeList);
        internal double Station => mAssembly?.Station ?? 0;
    }

    public class AppliedSubassemblyCollection : ItemList<AppliedSubassembly>
    {
        internal AppliedSubassemblyCollection(List<AppliedSubassembly> items) : base(items) { }
    }

    /// <summary>A point of a section: codes, offset from the baseline (positive right) and elevation above the baseline's profile.</summary>
    public class CalculatedPoint
    {
        [JsonProperty] internal string[] Codes = new string[0];
        [JsonProperty] internal double Offset;
        [JsonProperty] internal double Elevation;
        internal AppliedSubassembly mOwner;

        public CorridorCodeCollection CorridorCodes => new CorridorCodeCollection(Codes);
        public Point3d StationOffsetElevationToBaseline => new Point3d(mOwner?.Station ?? 0, Offset, Elevation);

        /// <summary>Relative to the subassembly's origin, its first point.</summary>
        public Point3d StationOffsetElevationToSubassembly
        {
            get
            {
                var origin = mOwner?.PointList.FirstOrDefault() ?? this;
                return new Point3d(mOwner?.Station ?? 0, Offset - origin.Offset, Elevation - origin.Elevation);
            }
        }

        public Point3d XYZ
        {
            get
            {
                var baseline = mOwner?.BaselineHookedTo;
                if (baseline == null) throw new InvalidOperationException("The point is not part of a corridor baseline.");
                return baseline.StationOffsetElevationToXYZ(StationOffsetElevationToBaseline);
            }
        }

        internal CalculatedPoint Copy() => new CalculatedPoint { Codes = (string[])(Codes ?? new string[0]).Clone(), Offset = Offset, Elevation = Elevation };
    }

    public class CalculatedPointCollection : ItemList<CalculatedPoint>
    {
        internal CalculatedPointCollection(List<CalculatedPoint> items) : base(items) { }
    }

    /// <summary>A link of a section: codes and the indices of its points in the applied subassembly.</summary>
    public class CalculatedLink
    {
        [JsonProperty] internal string[] Codes = new string[0];
        [JsonProperty] internal List<int> Points = new List<int>();
        internal AppliedSubassembly mOwner;

        public CorridorCodeCollection CorridorCodes => new CorridorCodeCollection(Codes);
        public CalculatedPointCollection CalculatedPoints => new CalculatedPointCollection(Points.Select(i => mOwner.PointList[i]).ToList());
        public AppliedSubassembly SubassemblyBelongedTo => mOwner;
    }

    public class CalculatedLinkCollection : IEnumerable<CalculatedLink>
    {
        readonly List<CalculatedLink> mItems;
        internal CalculatedLinkCollection(List<CalculatedLink> items) { mItems = items; }
        public CalculatedLinkEnumerator GetEnumerator() => new CalculatedLinkEnumerator(mItems);
        IEnumerator<CalculatedLink> IEnumerable<CalculatedLink>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct CalculatedLinkEnumerator : IEnumerator<CalculatedLink>
        {
            readonly List<CalculatedLink> mItems;
            int mIndex;
            internal CalculatedLinkEnumerator(List<CalculatedLink> items) { mItems = items; mIndex = -1; }
            public CalculatedLink Current => mItems[mIndex];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++mIndex < mItems.Count;
            public void Reset() { mIndex = -1; }
            public void Dispose() { }
        }
    }

    /// <summary>A shape of a section: codes and the indices of its boundary links in the applied subassembly.</summary>
    public class CalculatedShape
    {
        [JsonProperty] internal string[] Codes = new string[0];
        [JsonProperty] internal List<int> Links = new List<int>();
        internal AppliedSubassembly mOwner;

        public CorridorCodeCollection CorridorCodes => new CorridorCodeCollection(Codes);
        public CalculatedLinkCollection CalculatedLinks => new CalculatedLinkCollection(Links.Select(i => mOwner.LinkList[i]).ToList());
    }

    public class CalculatedShapeCollection : IEnumerable<CalculatedShape>
    {
        readonly List<CalculatedShape> mItems;
        internal CalculatedShapeCollection(List<CalculatedShape> items) { mItems = items; }
        public CalculatedShapeEnumerator GetEnumerator() => new CalculatedShapeEnumerator(mItems);
        IEnumerator<CalculatedShape> IEnumerable<CalculatedShape>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct CalculatedShapeEnumerator : IEnumerator<CalculatedShape>
        {
            readonly List<CalculatedShape> mItems;
            int mIndex;
            internal CalculatedShapeEnumerator(List<CalculatedShape> items) { mItems = items; mIndex = -1; }
            public CalculatedShape Current => mItems[mIndex];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++mIndex < mItems.Count;
            public void Reset() { mIndex = -1; }
            public void Dispose() { }
        }
    }

    public class CorridorCodeCollection : IEnumerable<string>
    {
        readonly string[] mCodes;
        internal CorridorCodeCollection(string[] codes) { mCodes = codes ?? new string[0]; }
        public int Count => mCodes.Length;
        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)mCodes).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BaselineFeatureLines
    {
        internal BaselineFeatureLines(FeatureLineCollectionMap map, string offsetBaselineName) { FeatureLineCollectionMap = map; HardcodedOffsetBaselineName = offsetBaselineName; }
        public FeatureLineCollectionMap FeatureLineCollectionMap { get; }
        public string HardcodedOffsetBaselineName { get; }
    }

    public class OffsetBaselineFeatureLinesCollection : ItemList<BaselineFeatureLines>
    {
        internal OffsetBaselineFeatureLinesCollection(List<BaselineFeatureLines> items) : base(items) { }
    }

    public class FeatureLineCollectionMap : ItemList<FeatureLineCollection>
    {
        internal FeatureLineCollectionMap(List<FeatureLineCollection> items) : base(items) { }
    }

    public class FeatureLineCodeInfo
    {
        internal FeatureLineCodeInfo(string codeName) { CodeName = codeName; }
        public string CodeName { get; }
    }

    public class FeatureLineCollection : ItemList<CorridorFeatureLine>
    {
        internal FeatureLineCollection(string code, List<CorridorFeatureLine> items) : base(items) { FeatureLineCodeInfo = new FeatureLineCodeInfo(code); }
        public FeatureLineCodeInfo FeatureLineCodeInfo { get; }
    }

    public class CorridorFeatureLine
    {
        readonly List<FeatureLinePoint> mPoints;
        internal CorridorFeatureLine(string code, List<FeatureLinePoint> points) { CodeName = code; mPoints = points; }
        public string CodeName { get; }
        public FeatureLinePointCollection FeatureLinePoints => new FeatureLinePointCollection(mPoints);
    }

    public class FeatureLinePoint
    {
        internal FeatureLinePoint(Point3d xyz, double station, bool isBreak) { XYZ = xyz; Station = station; IsBreak = isBreak; }
        public Point3d XYZ { get; }
        public double Station { get; }
        public bool IsBreak { get; }
    }

    public class FeatureLinePointCollection : ItemList<FeatureLinePoint>
    {
        internal FeatureLinePointCollection(List<FeatureLinePoint> items) : base(items) { }
    }
}
