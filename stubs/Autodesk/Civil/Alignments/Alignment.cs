// Stand-in for the CAD host's API: the alignment (entities, stationing, equations, design speeds, cant, station/offset math), label groups, sample lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public class Alignment : Feature
    {
        [JsonProperty] internal List<AlignmentEntity> EntityList = new List<AlignmentEntity>();
        [JsonProperty] internal double StartingStationValue;
        [JsonProperty] public AlignmentType AlignmentType { get; internal set; }
        [JsonProperty] public ObjectId SiteId { get; internal set; }
        [JsonProperty] public ObjectId FolderId { get; internal set; }
        [JsonProperty] internal List<StationEquation> StationEquationList = new List<StationEquation>();
        [JsonProperty] internal List<DesignSpeed> DesignSpeedList = new List<DesignSpeed>();
        [JsonProperty] internal List<CANTCurve> CantCurveList = new List<CANTCurve>();
        [JsonProperty] internal double TrackWidth = 1.435;
        Point2d? mReferencePoint;
        List<AlignmentEntity> mOrdered;
        List<AlignmentSubEntity> mSubs;
        List<double> mSubStarts;

        Alignment() { }

        /// <summary>
        /// Only the name, site, style, type and the layer's name are taken here; labelSetId is
        /// ignored, so no labels are created, whereas Civil 3D applies the label set to the new
        /// alignment.
        /// </summary>
        public static ObjectId Create(CivilDocument document, string alignmentName, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId, AlignmentType alignmentType)
        {
            var db = document.Database;
            var a = new Alignment { Name = alignmentName ?? "", SiteId = siteId, StyleId = styleId, AlignmentType = alignmentType };
            if (db.Find(layerId) is SymbolTableRecord layer) a.Layer = layer.Name;
            return db.AddObject(a, db.ModelSpaceId);
        }

        internal void Changed() { mOrdered = null; mSubs = null; mSubStarts = null; }

        internal List<AlignmentEntity> OrderedEntities => mOrdered ?? (mOrdered = Entities.Ordered());

        internal List<AlignmentSubEntity> Subs
        {
            get
            {
                if (mSubs == null)
                {
                    var subs = new List<AlignmentSubEntity>(); var starts = new List<double>(); double s = 0;
                    foreach (var e in OrderedEntities)
                        for (int i = 0; i < e.SubEntityCount; i++) { var sub = e[i]; subs.Add(sub); starts.Add(s); s += sub.Len; }
                    mSubStarts = starts; mSubs = subs;
                }
                return mSubs;
            }
        }

        internal double StationOfSub(AlignmentSubEntity sub)
        {
            int i = Subs.IndexOf(sub);
            return StartingStation + (i < 0 ? 0 : mSubStarts[i]);
        }

        public AlignmentEntityCollection Entities => new AlignmentEntityCollection(this);
        public double Length => Subs.Sum(x => x.Len);
        public double StartingStation => StartingStationValue;
        public double EndingStation => StartingStation + Length;

        public Point2d ReferencePoint
        {
            get => mReferencePoint ?? (Subs.Count > 0 ? Subs[0].StartPoint : Point2d.Origin);
            set { double st = ReferencePointStation; mReferencePoint = value; ReferencePointStation = st; }
        }
        public double ReferencePointStation
        {
            get => StartingStation + DistanceAlong(ReferencePoint);
            set => StartingStationValue = value - DistanceAlong(ReferencePoint);
        }

        double DistanceAlong(Point2d p) { Locate(p, out double d, out _, out _); return d; }

        public void Update() { Changed(); }

        // ---- curve behaviour (the alignment as a plan curve, parameter = distance from start)
        internal override double ParamAtEnd => Length;
        public override Point3d GetPointAtParameter(double value) { var p = PointAtDistance(value, 0); return new Point3d(p.X, p.Y, 0); }
        public override Point3d GetPointAtDist(double value) => GetPointAtParameter(value);
        public override Point3d StartPoint { get => GetPointAtParameter(0); set { } }
        public override Point3d EndPoint { get => GetPointAtParameter(Length); set { } }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var s in Subs)
            {
                int n = s is AlignmentSubEntityLine ? 1 : 32;
                for (int i = 0; i <= n; i++) { var p = s.PointAt(s.Len * i / n); yield return new Point3d(p.X, p.Y, 0); }
            }
        }

        // ---- station/offset math
        int SubAt(double dist)
        {
            var subs = Subs;
            if (subs.Count == 0) throw new InvalidOperationException("Alignment has no entities");
            int i = 0;
            while (i + 1 < subs.Count && mSubStarts[i + 1] <= dist) i++;
            return i;
        }

        Point2d PointAtDistance(double dist, double offset) => PointAtDistance(dist, offset, out _);

        Point2d PointAtDistance(double dist, double offset, out double angle)
        {
            int i = SubAt(dist);
            var sub = Subs[i];
            double local = dist - mSubStarts[i];
            Point2d p;
            if (local < 0 || local > sub.Len)
            {
                double end = local < 0 ? 0 : sub.Len;
                angle = sub.AngleAt(end);
                var t = sub.TangentAt(end);
                p = sub.PointAt(end) + t * (local - end);
            }
            else { p = sub.PointAt(local); angle = sub.AngleAt(local); }
            var right = new Vector2d(Math.Sin(angle), -Math.Cos(angle));
            return p + right * offset;
        }

        /// <summary>Distance from the start and right-positive offset of a plan point; false when it lies before or past the alignment.</summary>
        bool Locate(Point2d p, out double dist, out double offset, out bool outOfRange)
        {
            var subs = Subs;
            dist = 0; offset = 0; outOfRange = true;
            if (subs.Count == 0) return false;
            double best = double.MaxValue; const double eps = 1e-7;
            for (int i = 0; i < subs.Count; i++)
            {
                var sub = subs[i];
                double s = sub.Project(p);
                bool before = s < -eps, after = s > sub.Len + eps;
                bool extend = (before && i == 0) || (after && i == subs.Count - 1);
                double sc = before || after ? (extend ? s : (before ? 0 : sub.Len)) : Math.Max(0, Math.Min(sub.Len, s));
                var q = extend ? sub.PointAt(before ? 0 : sub.Len) + sub.TangentAt(before ? 0 : sub.Len) * (before ? s : s - sub.Len) : sub.PointAt(sc);
                double d = q.GetDistanceTo(p);
                if (d < best - 1e-12)
                {
                    best = d;
                    dist = mSubStarts[i] + sc;
                    double ang = sub.AngleAt(Math.Max(0, Math.Min(sub.Len, sc)));
                    var v = p - q;
                    offset = v.X * Math.Sin(ang) - v.Y * Math.Cos(ang);
                    outOfRange = extend;
                }
            }
            return !outOfRange;
        }

        /// <summary>
        /// Civil 3D throws when the point lies before the start or past the end. This stub instead
        /// measures along the extended first or last tangent, so a point 5 units behind the start,
        /// on that tangent's line, yields StartingStation - 5 with offset 0.
        /// </summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            Locate(new Point2d(easting, northing), out double d, out double o, out _);
            station = StartingStation + d; offset = o;
        }

        public void StationOffsetAcceptOutOfRange(double easting, double northing, ref double station, ref double offset, ref bool outOfRange)
        {
            Locate(new Point2d(easting, northing), out double d, out double o, out bool oor);
            station = StartingStation + d; offset = o; outOfRange = oor;
        }

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            var p = PointAtDistance(station - StartingStation, offset);
            easting = p.X; northing = p.Y;
        }

        public void PointLocation(double station, double offset, double tolerance, ref double easting, ref double northing, ref double bearing)
        {
            var p = PointAtDistance(station - StartingStation, offset, out double angle);
            easting = p.X; northing = p.Y; bearing = AlignmentSubEntity.Bearing(angle);
        }

        // ---- stationing with equations
        public StationEquationCollection StationEquations => new StationEquationCollection(this);

        internal double StationWithEquations(double rawStation)
        {
            StationEquation last = null;
            foreach (var e in StationEquationList.OrderBy(x => x.RawStationBack)) if (e.RawStationBack <= rawStation + 1e-9) last = e;
            if (last == null) return rawStation;
            return last.StationAhead + (last.EquationType == StationEquationType.Decreasing ? -1 : 1) * (rawStation - last.RawStationBack);
        }

        /// <summary>
        /// The format is fixed here to a 1000-unit split with two decimals, whereas Civil 3D
        /// follows the drawing's station settings. For example, raw 12345.678 with no equations
        /// rounds to 12345.68, splits into major 12 and rest 345.68, and gives 12+345.68.
        /// </summary>
        public string GetStationStringWithEquations(double rawStation)
        {
            double st = Math.Round(StationWithEquations(rawStation), 2);
            string sign = st < 0 ? "-" : "";
            st = Math.Abs(st);
            double major = Math.Floor(st / 1000 + 1e-12);
            double rest = Math.Round(st - major * 1000, 2);
            return sign + major.ToString("0", CultureInfo.InvariantCulture) + "+" + rest.ToString("000.00", CultureInfo.InvariantCulture);
        }

        public Station[] GetStationSet(StationTypes types)
        {
            var list = new List<Station>();
            if (Subs.Count > 0)
            {
                list.Add(new Station(StartingStation, StationTypes.GeometryPoint));
                for (int i = 0; i < Subs.Count; i++) list.Add(new Station(StartingStation + mSubStarts[i] + Subs[i].Len, StationTypes.GeometryPoint));
            }
            foreach (var e in StationEquationList) list.Add(new Station(e.RawStationBack, StationTypes.StationEquation));
            if (RailAlignmentInfo != null)
                foreach (var c in CANTCurves) foreach (var cs in c.CANTCriticalStations) list.Add(new Station(cs.Station, StationTypes.SuperTransition));
            return list.Where(s => (s.StationType & types) != 0).OrderBy(s => s.RawStation).ToArray();
        }

        // ---- design speeds, cant
        public DesignSpeedCollection DesignSpeeds => new DesignSpeedCollection(this);

        // Rail and transition alignments carry cant (the importer makes an alignment with cant a transition alignment).
        public RailAlignmentInfo RailAlignmentInfo => AlignmentType == AlignmentType.Rail || AlignmentType == AlignmentType.Transition ? new RailAlignmentInfo(this) : null;

        /// <summary>One cant curve per arc (full cant over the arc); their critical stations are kept with the alignment.</summary>
        public CANTCurveCollection CANTCurves
        {
            get
            {
                var curves = new List<CANTCurve>();
                foreach (var arc in Subs.OfType<AlignmentSubEntityArc>())
                {
                    double s = arc.StartStation, e = arc.EndStation;
                    var c = CantCurveList.FirstOrDefault(x => Math.Abs(x.StartStation - s) < 1e-6 && Math.Abs(x.EndStation - e) < 1e-6);
                    if (c == null) { c = new CANTCurve(s, e); CantCurveList.Add(c); }
                    c.Arc = arc;
                    curves.Add(c);
                }
                CantCurveList.RemoveAll(x => !curves.Contains(x) && x.Critical.Count == 0);
                return new CANTCurveCollection(curves);
            }
        }

        // ---- owned objects
        ObjectIdCollection Owned<T>() where T : DBObject
            => new ObjectIdCollection(Database.OwnedBy(ObjectId).OfType<T>());
        public ObjectIdCollection GetProfileIds() => Owned<Profile>();
        public ObjectIdCollection GetSampleLineGroupIds() => Owned<SampleLineGroup>();
        public ObjectIdCollection GetAlignmentLabelGroupIds() => Owned<AlignmentLabelGroup>();
    }

    public class Station
    {
        internal Station(double raw, StationTypes type) { RawStation = raw; StationType = type; }
        public double RawStation { get; }
        public StationTypes StationType { get; }
    }

    public class StationEquation
    {
        [JsonProperty] public double RawStationBack { get; internal set; }
        [JsonProperty] public double StationAhead { get; internal set; }
        [JsonProperty] public StationEquationType EquationType { get; internal set; }
        internal Alignment Owner;
        public double StationBack
        {
            get
            {
                if (Owner == null) return RawStationBack;
                var others = Owner.StationEquationList.Where(e => e != this && e.RawStationBack < RawStationBack).OrderBy(e => e.RawStationBack).LastOrDefault();
                return others == null ? RawStationBack : others.StationAhead + (others.EquationType == StationEquationType.Decreasing ? -1 : 1) * (RawStationBack - others.RawStationBack);
            }
        }
    }

    public class StationEquationCollection : IEnumerable<StationEquation>
    {
        readonly Alignment mAlignment;
        internal StationEquationCollection(Alignment a) { mAlignment = a; }
        List<StationEquation> Sorted { get { var l = mAlignment.StationEquationList.OrderBy(e => e.RawStationBack).ToList(); l.ForEach(e => e.Owner = mAlignment); return l; } }
        public int Count => mAlignment.StationEquationList.Count;
        public StationEquation this[int index] => Sorted[index];
        public StationEquation Add(double rawStationBack, double stationAhead, StationEquationType equationType)
        {
            if (rawStationBack < mAlignment.StartingStation - 1e-9 || rawStationBack > mAlignment.EndingStation + 1e-9)
                throw new ArgumentException("Station equation outside the alignment");
            var e = new StationEquation { RawStationBack = rawStationBack, StationAhead = stationAhead, EquationType = equationType, Owner = mAlignment };
            mAlignment.StationEquationList.Add(e);
            return e;
        }
        public void Remove(int index) => mAlignment.StationEquationList.Remove(Sorted[index]);
        public IEnumerator<StationEquation> GetEnumerator() => Sorted.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DesignSpeed
    {
        [JsonProperty] public double Station { get; internal set; }
        [JsonProperty] public double Value { get; set; }
    }

    public class DesignSpeedCollection : IEnumerable<DesignSpeed>
    {
        readonly Alignment mAlignment;
        internal DesignSpeedCollection(Alignment a) { mAlignment = a; }
        public int Count => mAlignment.DesignSpeedList.Count;
        public DesignSpeed Add(double station, double value)
        {
            mAlignment.DesignSpeedList.RemoveAll(x => Math.Abs(x.Station - station) < 1e-9);
            var d = new DesignSpeed { Station = station, Value = value };
            mAlignment.DesignSpeedList.Add(d);
            mAlignment.DesignSpeedList.Sort((a, b) => a.Station.CompareTo(b.Station));
            return d;
        }
        public IEnumerator<DesignSpeed> GetEnumerator() => mAlignment.DesignSpeedList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CANTCriticalStation
    {
        [JsonProperty] public double Station { get; internal set; }
        [JsonProperty] public double AppliedCANT { get; set; }
        [JsonProperty] public SuperelevationCriticalStationType StationType { get; internal set; }
        [JsonProperty] public SuperelevationAttainmentRegionType RegionType { get; internal set; }
    }

    public class CANTCriticalStationCollection : IEnumerable<CANTCriticalStation>
    {
        readonly CANTCurve mCurve;
        internal CANTCriticalStationCollection(CANTCurve c) { mCurve = c; }
        public int Count => mCurve.Critical.Count;
        public CANTCriticalStation Add(double station, SuperelevationCriticalStationType stationType, SuperelevationAttainmentRegionType regionType)
        {
            var c = new CANTCriticalStation { Station = station, StationType = stationType, RegionType = regionType };
            mCurve.Critical.Add(c);
            mCurve.Critical.Sort((a, b) => a.Station.CompareTo(b.Station));
            return c;
        }
        public CANTCriticalStation GetCriticalStationAt(double station, double tolerance)
            => mCurve.Critical.FirstOrDefault(c => Math.Abs(c.Station - station) <= tolerance) ?? throw new ArgumentException("No critical station at " + station);
        public bool IsCriticalStation(double station, double tolerance) => mCurve.Critical.Any(c => Math.Abs(c.Station - station) <= tolerance);
        public IEnumerator<CANTCriticalStation> GetEnumerator() => mCurve.Critical.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CANTCurve
    {
        [JsonProperty] public double StartStation { get; internal set; }
        [JsonProperty] public double EndStation { get; internal set; }
        [JsonProperty] public CantPivotMethodType CantPivotMethod { get; set; }
        [JsonProperty] internal List<CANTCriticalStation> Critical = new List<CANTCriticalStation>();
        internal AlignmentSubEntityArc Arc;
        CANTCurve() { }
        internal CANTCurve(double start, double end) { StartStation = start; EndStation = end; }
        public CANTCriticalStationCollection CANTCriticalStations => new CANTCriticalStationCollection(this);

        /// <summary>Applied cant at a station, linear between the critical stations; NaN outside them.</summary>
        internal double CantAt(double station)
        {
            if (Critical.Count == 0 || station < Critical[0].Station - 1e-9 || station > Critical[Critical.Count - 1].Station + 1e-9) return double.NaN;
            for (int i = 0; i + 1 < Critical.Count; i++)
            {
                var a = Critical[i]; var b = Critical[i + 1];
                if (station <= b.Station + 1e-12)
                    return b.Station - a.Station < 1e-12 ? b.AppliedCANT : a.AppliedCANT + (b.AppliedCANT - a.AppliedCANT) * (station - a.Station) / (b.Station - a.Station);
            }
            return Critical[Critical.Count - 1].AppliedCANT;
        }
    }

    public class CANTCurveCollection : ItemList<CANTCurve>
    {
        internal CANTCurveCollection(List<CANTCurve> items) : base(items) { }
    }

    public class RailAlignmentInfo
    {
        readonly Alignment mAlignment;
        internal RailAlignmentInfo(Alignment a) { mAlignment = a; }
        public double TrackWidth { get => mAlignment.TrackWidth; set => mAlignment.TrackWidth = value; }

        /// <summary>Applied cant and the rails' elevation changes: the outer rail is raised (low-rail pivot), the inner lowered
        /// (high-rail pivot) or both by half (centre-line pivot).</summary>
        public RailCANTInfo GetCantInfoAtStation(double station)
        {
            foreach (var c in mAlignment.CANTCurves)
            {
                double cant = c.CantAt(station);
                if (double.IsNaN(cant)) continue;
                bool clockwise = c.Arc != null && c.Arc.Clockwise;
                double outer = 0, inner = 0;
                switch (c.CantPivotMethod)
                {
                    case CantPivotMethodType.LowRail: outer = cant; break;
                    case CantPivotMethodType.HighRail: inner = -cant; break;
                    default: outer = cant / 2; inner = -cant / 2; break;
                }
                return new RailCANTInfo(cant, clockwise ? outer : inner, clockwise ? inner : outer);
            }
            return new RailCANTInfo(0, 0, 0);
        }
    }

    public class RailCANTInfo
    {
        internal RailCANTInfo(double applied, double left, double right) { AppliedCANT = applied; LeftRailElevationDifference = left; RightRailElevationDifference = right; }
        public double AppliedCANT { get; }
        public double LeftRailElevationDifference { get; }
        public double RightRailElevationDifference { get; }
    }

    public class AlignmentLabelGroup : Entity
    {
        [JsonProperty] public LabelType LabelType { get; internal set; }
        [JsonProperty] internal List<LabelGroupSubEntity> Labels = new List<LabelGroupSubEntity>();
        public IEnumerable<LabelGroupSubEntity> SubEntities => Labels;
    }

    public class LabelGroupSubEntity
    {
        [JsonProperty] public Point3d LabelLocation { get; internal set; }
        [JsonProperty] public bool Visibility { get; internal set; } = true;
    }

    public class SampleLineGroup : Entity
    {
        public ObjectIdCollection GetSampleLineIds()
            => new ObjectIdCollection(Database.OwnedBy(ObjectId).OfType<SampleLine>());
    }

    public class SampleLine : Entity
    {
        [JsonProperty] public double Station { get; internal set; }
        [JsonProperty] internal List<SampleLineVertex> VertexList = new List<SampleLineVertex>();
        public SampleLineVertexCollection Vertices => new SampleLineVertexCollection(VertexList);
    }

    public class SampleLineVertex
    {
        [JsonProperty] public Point3d Location { get; internal set; }
    }

    public class SampleLineVertexCollection : ItemList<SampleLineVertex>
    {
        internal SampleLineVertexCollection(List<SampleLineVertex> items) : base(items) { }
    }
}
