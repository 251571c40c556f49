// Stand-in for the CAD host's API: profiles (PVIs with optional vertical curves, owned by their alignment) and their derived entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public class Profile : Feature
    {
        [JsonProperty] internal List<ProfilePVI> PVIList = new List<ProfilePVI>();
        [JsonProperty] public ProfileType ProfileType { get; internal set; } = ProfileType.FG;
        [JsonProperty] public ObjectId DataSourceId { get; internal set; }

        Profile() { }

        public ObjectId AlignmentId => OwnerId;

        /// <summary>
        /// This stub ignores labelSetId and uses layerId only to copy the layer's name, whereas
        /// Civil 3D applies the given label set to the new profile.
        /// </summary>
        public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
            => Add(new Profile { Name = profileName ?? "", StyleId = styleId, ProfileType = ProfileType.FG }, alignmentId, layerId);

        /// <summary>An existing-ground profile: the surface's elevation sampled along the alignment (about every unit of length,
        /// at most 2000 steps, and at every entity boundary); stations off the surface are left out.</summary>
        public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var db = alignmentId.Database;
            var alignment = db?.Find(alignmentId) as Alignment ?? throw new ArgumentException("Not an alignment");
            var surface = db.Find(surfaceId) as Autodesk.Civil.DatabaseServices.Surface ?? throw new ArgumentException("Not a surface");
            var p = new Profile { Name = profileName ?? "", StyleId = styleId, ProfileType = ProfileType.EG, DataSourceId = surfaceId };
            double len = alignment.Length;
            int n = Math.Max(1, Math.Min(2000, (int)Math.Ceiling(len)));
            var stations = Enumerable.Range(0, n + 1).Select(i => alignment.StartingStation + len * i / n)
                .Concat(alignment.Subs.Select(s => s.StartStation)).OrderBy(x => x).ToList();
            double prev = double.NegativeInfinity;
            foreach (var st in stations)
            {
                if (st - prev < 1e-6) continue;
                double x = 0, y = 0;
                alignment.PointLocation(st, 0, ref x, ref y);
                double z;
                try { z = surface.FindElevationAtXY(x, y); } catch (Exception) { continue; }
                if (double.IsNaN(z)) continue;
                p.PVIList.Add(new ProfilePVI { Station = st, Elevation = z });
                prev = st;
            }
            return Add(p, alignmentId, layerId);
        }

        static ObjectId Add(Profile p, ObjectId alignmentId, ObjectId layerId)
        {
            var db = alignmentId.Database ?? throw new ArgumentException("Alignment not in a drawing");
            if (db.Find(layerId) is SymbolTableRecord layer) p.Layer = layer.Name;
            return db.AddObject(p, alignmentId);
        }

        public ProfilePVICollection PVIs => new ProfilePVICollection(this);
        public ProfileEntityCollection Entities => new ProfileEntityCollection(this);
        public double StartingStation => PVIList.Count == 0 ? 0 : PVIList.Min(x => x.Station);
        public double EndingStation => PVIList.Count == 0 ? 0 : PVIList.Max(x => x.Station);

        public double ElevationAt(double station)
        {
            var list = BuildEntities();
            if (list.Count == 0) throw new InvalidOperationException("Profile has no entities");
            var e = list.FirstOrDefault(x => station >= x.StartStation - 1e-9 && station <= x.EndStation + 1e-9);
            if (e != null) return e.ElevationAt(station);
            // For a station before the first entity or after the last, this stub extrapolates
            // along the end grade, whereas Civil 3D's Profile.ElevationAt throws for stations
            // outside the profile.
            var edge = station < list[0].StartStation ? list[0] : list[list.Count - 1];
            double at = station < list[0].StartStation ? edge.StartStation : edge.EndStation;
            return edge.ElevationAt(at) + edge.GradeAt(at) * (station - at);
        }

        internal List<ProfilePVI> Sorted { get { PVIList.Sort((a, b) => a.Station.CompareTo(b.Station)); foreach (var p in PVIList) p.Owner = this; return PVIList; } }

        internal static double Grade(ProfilePVI a, ProfilePVI b) => b.Station - a.Station < 1e-12 ? 0 : (b.Elevation - a.Elevation) / (b.Station - a.Station);

        /// <summary>The vertical curve at an intermediate PVI, or null.</summary>
        internal ProfileEntity CurveAt(int i)
        {
            var pts = Sorted;
            if (i <= 0 || i >= pts.Count - 1) return null;
            var v = pts[i];
            double g1 = Grade(pts[i - 1], v), g2 = Grade(v, pts[i + 1]);
            if (v.CurveRadius > 0)
            {
                double t1 = Math.Atan(g1), t2 = Math.Atan(g2), r = v.CurveRadius;
                double t = r * Math.Tan(Math.Abs(t2 - t1) / 2);
                return new ProfileCircular(new Point2d(v.Station - t * Math.Cos(t1), v.Elevation - t * Math.Sin(t1)),
                    new Point2d(v.Station + t * Math.Cos(t2), v.Elevation + t * Math.Sin(t2)), g1, g2, r);
            }
            if (v.CurveLengthIn > 0 && v.CurveLengthOut > 0 && Math.Abs(v.CurveLengthIn - v.CurveLengthOut) > 1e-9)
            {
                double l1 = v.CurveLengthIn, l2 = v.CurveLengthOut;
                return new ProfileParabolaAsymmetric(new Point2d(v.Station - l1, v.Elevation - g1 * l1), new Point2d(v.Station + l2, v.Elevation + g2 * l2), g1, g2, l1);
            }
            if (v.CurveLength > 0)
            {
                double l = v.CurveLength;
                return new ProfileParabolaSymmetric(new Point2d(v.Station - l / 2, v.Elevation - g1 * l / 2), new Point2d(v.Station + l / 2, v.Elevation + g2 * l / 2), g1, g2);
            }
            return null;
        }

        internal List<ProfileEntity> BuildEntities()
        {
            var pts = Sorted; var list = new List<ProfileEntity>();
            if (pts.Count < 2) return list;
            var cur = new Point2d(pts[0].Station, pts[0].Elevation);
            for (int i = 1; i < pts.Count; i++)
            {
                var c = CurveAt(i);
                var target = c != null ? new Point2d(c.StartStation, c.StartElevation) : new Point2d(pts[i].Station, pts[i].Elevation);
                if (target.X - cur.X > 1e-9) list.Add(new ProfileTangent(cur, target));
                if (c != null) { list.Add(c); cur = new Point2d(c.EndStation, c.EndElevation); }
                else cur = target;
            }
            return list;
        }

        /// <summary>Throws when the curve at PVI i overlaps its neighbours' curves or runs past the neighbouring PVIs.</summary>
        internal void CheckFit(int i)
        {
            var pts = Sorted; var c = CurveAt(i);
            if (c == null) return;
            double lo = CurveAt(i - 1)?.EndStation ?? pts[i - 1].Station, hi = CurveAt(i + 1)?.StartStation ?? pts[i + 1].Station;
            if (c.StartStation < lo - 1e-6 || c.EndStation > hi + 1e-6) throw new ArgumentException("Vertical curve does not fit between the neighbouring PVIs");
        }
    }

    public class ProfilePVI
    {
        [JsonProperty] public double Station { get; internal set; }
        [JsonProperty] public double Elevation { get; internal set; }
        /// <summary>Radius of a circular vertical curve at this PVI (0: none).</summary>
        [JsonProperty] internal double CurveRadius;
        /// <summary>Length of a symmetric parabola at this PVI (0: none).</summary>
        [JsonProperty] internal double CurveLength;
        /// <summary>Lengths of an asymmetric parabola before and after this PVI (both above 0 and different; else none).</summary>
        [JsonProperty] internal double CurveLengthIn;
        [JsonProperty] internal double CurveLengthOut;
        internal Profile Owner;

        int Index => Owner == null ? -1 : Owner.Sorted.IndexOf(this);
        public double GradeIn { get { int i = Index; return i > 0 ? Profile.Grade(Owner.Sorted[i - 1], this) : double.NaN; } }
        public double GradeOut { get { int i = Index; return i >= 0 && i + 1 < Owner.Sorted.Count ? Profile.Grade(this, Owner.Sorted[i + 1]) : double.NaN; } }
    }

    public class ProfilePVICollection : IEnumerable<ProfilePVI>
    {
        readonly Profile mProfile;
        internal ProfilePVICollection(Profile p) { mProfile = p; }

        public ProfilePVI AddPVI(double station, double elevation)
        {
            var v = new ProfilePVI { Station = station, Elevation = elevation, Owner = mProfile };
            mProfile.PVIList.Add(v);
            return v;
        }

        public ProfilePVI GetPVIAt(double station, double elevation)
            => mProfile.Sorted.OrderBy(v => Math.Abs(v.Station - station) + Math.Abs(v.Elevation - elevation)).FirstOrDefault()
               ?? throw new ArgumentException("Profile has no PVIs");

        public IEnumerator<ProfilePVI> GetEnumerator() => mProfile.Sorted.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProfileEntityCollection : IEnumerable<ProfileEntity>
    {
        readonly Profile mProfile;
        internal ProfileEntityCollection(Profile p) { mProfile = p; }
        List<ProfilePVI> Pvis => mProfile.PVIList;
        public int Count => mProfile.BuildEntities().Count;
        public IEnumerator<ProfileEntity> GetEnumerator() => mProfile.BuildEntities().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Clear() => Pvis.Clear();

        ProfilePVI AddPoint(Point2d p)
        {
            var v = new ProfilePVI { Station = p.X, Elevation = p.Y, Owner = mProfile };
            Pvis.Add(v);
            return v;
        }

        void StartAt(Point2d p)
        {
            var last = mProfile.Sorted.LastOrDefault();
            if (last == null || Math.Abs(last.Station - p.X) > 1e-6 || Math.Abs(last.Elevation - p.Y) > 1e-6) AddPoint(p);
        }

        public ProfileTangent AddFixedTangent(Point2d startPoint, Point2d endPoint)
        {
            if (endPoint.X - startPoint.X <= 0) throw new ArgumentException("Tangent must run forward in station");
            StartAt(startPoint); AddPoint(endPoint);
            return new ProfileTangent(startPoint, endPoint);
        }

        /// <summary>A parabola through two points with the given radius (K·100): its PVI sits at mid-length.</summary>
        public ProfileParabolaSymmetric AddFixedSymmetricParabolaByTwoPointsAndRadius(Point2d startPoint, Point2d endPoint, VerticalCurveType curveType, double radius)
        {
            double l = endPoint.X - startPoint.X;
            if (l <= 0 || radius == 0) throw new ArgumentException("Invalid parabola");
            double s = curveType == VerticalCurveType.Sag ? 1 : -1, r = Math.Abs(radius);
            double g1 = ((endPoint.Y - startPoint.Y) - s * l * l / (2 * r)) / l, g2 = g1 + s * l / r;
            StartAt(startPoint);
            var m = AddPoint(new Point2d(startPoint.X + l / 2, startPoint.Y + g1 * l / 2));
            m.CurveLength = l;
            AddPoint(endPoint);
            return new ProfileParabolaSymmetric(startPoint, endPoint, g1, g2);
        }

        ProfileEntity AddCurve(ProfilePVI pvi, double radius, double length)
        {
            int i = mProfile.Sorted.IndexOf(pvi);
            if (i <= 0 || i >= Pvis.Count - 1) throw new ArgumentException("A vertical curve needs a PVI between two others");
            double r0 = pvi.CurveRadius, l0 = pvi.CurveLength;
            pvi.CurveRadius = radius; pvi.CurveLength = length;
            try { mProfile.CheckFit(i); }
            catch { pvi.CurveRadius = r0; pvi.CurveLength = l0; throw; }
            return mProfile.CurveAt(i);
        }

        public ProfileCircular AddFreeCircularCurveByPVIAndRadius(ProfilePVI pvi, double radius)
        {
            if (radius <= 0) throw new ArgumentException("Radius must be positive");
            return (ProfileCircular)AddCurve(pvi, radius, 0);
        }

        /// <summary>A circular curve at the PVI whose horizontal length is given: R = L / (tan(Δ/2)(cos θ1 + cos θ2)).</summary>
        public ProfileCircular AddFreeCircularCurveByPVIAndLength(ProfilePVI pvi, double length)
        {
            double t1 = Math.Atan(pvi.GradeIn), t2 = Math.Atan(pvi.GradeOut);
            double k = Math.Tan(Math.Abs(t2 - t1) / 2) * (Math.Cos(t1) + Math.Cos(t2));
            if (length <= 0 || !(k > 1e-15)) throw new ArgumentException("No circular curve of this length at the PVI");
            return (ProfileCircular)AddCurve(pvi, length / k, 0);
        }

        public ProfileParabolaSymmetric AddFreeSymmetricParabolaByPVIAndCurveLength(ProfilePVI pvi, double length)
        {
            if (length <= 0) throw new ArgumentException("Length must be positive");
            return (ProfileParabolaSymmetric)AddCurve(pvi, 0, length);
        }
    }

    public class ProfileEntity
    {
        internal ProfileEntity(Point2d start, Point2d end) { StartStation = start.X; StartElevation = start.Y; EndStation = end.X; EndElevation = end.Y; }
        public double StartStation { get; }
        public double EndStation { get; }
        public double StartElevation { get; }
        public double EndElevation { get; }
        public double Length => EndStation - StartStation;
        internal virtual double ElevationAt(double station) => StartElevation + (EndElevation - StartElevation) * (station - StartStation) / Math.Max(1e-12, Length);
        internal virtual double GradeAt(double station) => (EndElevation - StartElevation) / Math.Max(1e-12, Length);
    }

    public class ProfileTangent : ProfileEntity
    {
        internal ProfileTangent(Point2d start, Point2d end) : base(start, end) { }
        public double Grade => GradeAt(StartStation);
    }

    public class ProfileParabolaSymmetric : ProfileEntity
    {
        internal ProfileParabolaSymmetric(Point2d start, Point2d end, double gradeIn, double gradeOut) : base(start, end) { GradeIn = gradeIn; GradeOut = gradeOut; }
        public double GradeIn { get; }
        public double GradeOut { get; }
        internal override double ElevationAt(double station) { double x = station - StartStation; return StartElevation + GradeIn * x + (GradeOut - GradeIn) / (2 * Length) * x * x; }
        internal override double GradeAt(double station) => GradeIn + (GradeOut - GradeIn) * (station - StartStation) / Length;
    }

    /// <summary>Two parabolas meeting below (or above) the PVI, lengthIn before it: A = g2 - g1, L = l1 + l2; the first is
    /// y = y0 + g1·x + A·l2/(2·L·l1)·x², the second y = y1 - g2·u + A·l1/(2·L·l2)·u² with u back from the end.</summary>
    public class ProfileParabolaAsymmetric : ProfileEntity
    {
        readonly double mLengthIn;
        internal ProfileParabolaAsymmetric(Point2d start, Point2d end, double gradeIn, double gradeOut, double lengthIn) : base(start, end) { GradeIn = gradeIn; GradeOut = gradeOut; mLengthIn = lengthIn; }
        public double GradeIn { get; }
        public double GradeOut { get; }
        double LengthOut => Length - mLengthIn;
        internal override double ElevationAt(double station)
        {
            double a = GradeOut - GradeIn, x = station - StartStation, u = EndStation - station;
            return x <= mLengthIn ? StartElevation + GradeIn * x + a * LengthOut / (2 * Length * mLengthIn) * x * x
                : EndElevation - GradeOut * u + a * mLengthIn / (2 * Length * LengthOut) * u * u;
        }
        internal override double GradeAt(double station)
        {
            double a = GradeOut - GradeIn, x = station - StartStation, u = EndStation - station;
            return x <= mLengthIn ? GradeIn + a * LengthOut / (Length * mLengthIn) * x : GradeOut - a * mLengthIn / (Length * LengthOut) * u;
        }
    }

    public class ProfileCircular : ProfileEntity
    {
        internal ProfileCircular(Point2d start, Point2d end, double gradeIn, double gradeOut, double radius) : base(start, end)
        {
            GradeIn = gradeIn; GradeOut = gradeOut; Radius = radius;
            double t1 = Math.Atan(gradeIn), side = gradeOut > gradeIn ? 1 : -1; // sag: centre above
            Center = new Point2d(start.X - side * radius * Math.Sin(t1), start.Y + side * radius * Math.Cos(t1));
        }
        public double GradeIn { get; }
        public double GradeOut { get; }
        public double Radius { get; }
        internal Point2d Center { get; }
        internal override double ElevationAt(double station)
        {
            double dx = station - Center.X, h = Math.Sqrt(Math.Max(0, Radius * Radius - dx * dx));
            return GradeOut > GradeIn ? Center.Y - h : Center.Y + h;
        }
        internal override double GradeAt(double station)
        {
            double dx = station - Center.X, h = Math.Sqrt(Math.Max(1e-300, Radius * Radius - dx * dx));
            return GradeOut > GradeIn ? dx / h : -dx / h;
        }
    }
}
