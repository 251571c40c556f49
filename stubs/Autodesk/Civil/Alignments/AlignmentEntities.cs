// Stand-in for the CAD host's API: alignment entities and the entity collection with the fixed / floating / free creation calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class AlignmentEntity
    {
        [JsonProperty] public int EntityId { get; internal set; }
        [JsonProperty] internal List<AlignmentSubEntity> SubEntities = new List<AlignmentSubEntity>();
        internal AlignmentEntityCollection Owner;

        public int SubEntityCount => SubEntities.Count;
        public AlignmentSubEntity this[int index] { get { SubEntities[index].Parent = this; return SubEntities[index]; } }
        public double Length => SubEntities.Sum(x => x.Len);

        internal AlignmentSubEntity First => SubEntities[0];
        internal AlignmentSubEntity Last => SubEntities[SubEntities.Count - 1];
        internal Point2d Start => First.PointAt(0);
        internal Point2d End => Last.PointAt(Last.Len);
        internal double StartAngle => First.AngleAt(0);
        internal double EndAngle => Last.AngleAt(Last.Len);
        internal double StartCurvature => First.CurvatureAt(0);
        internal double EndCurvature => Last.CurvatureAt(Last.Len);
    }

    public abstract class AlignmentCurve : AlignmentEntity
    {
        public Point2d StartPoint => Start;
        public Point2d EndPoint => End;
    }

    public class AlignmentLine : AlignmentCurve
    {
        AlignmentLine() { }
        internal AlignmentLine(Point2d a, Point2d b) { SubEntities.Add(new AlignmentSubEntityLine(a, b)); }
        internal AlignmentSubEntityLine Line => (AlignmentSubEntityLine)SubEntities[0];
    }

    public class AlignmentArc : AlignmentCurve
    {
        AlignmentArc() { }
        internal AlignmentArc(AlignmentSubEntityArc arc) { SubEntities.Add(arc); }
        internal AlignmentSubEntityArc Arc => (AlignmentSubEntityArc)SubEntities[0];
        public bool Clockwise => Arc.Clockwise;
        public double Radius => Arc.Radius;
    }

    public class AlignmentSpiral : AlignmentCurve
    {
        AlignmentSpiral() { }
        internal AlignmentSpiral(AlignmentSubEntitySpiral s) { SubEntities.Add(s); }
        internal AlignmentSubEntitySpiral Spiral => (AlignmentSubEntitySpiral)SubEntities[0];
        public double RadiusOut => Spiral.RadiusOut;
        public SpiralType SpiralDefinition => Spiral.SpiralDefinition;
    }

    public class AlignmentSCS : AlignmentEntity
    {
        AlignmentSCS() { }
        internal AlignmentSCS(IEnumerable<AlignmentSubEntity> subs) { SubEntities.AddRange(subs); }
    }

    public class AlignmentSSCurve : AlignmentEntity
    {
        AlignmentSSCurve() { }
        internal AlignmentSSCurve(IEnumerable<AlignmentSubEntity> subs) { SubEntities.AddRange(subs); }
    }

    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        internal readonly Alignment Alignment;
        List<AlignmentEntity> Items => Alignment.EntityList;
        internal AlignmentEntityCollection(Alignment alignment) { Alignment = alignment; }

        const double Tol = 1e-6;

        /// <summary>Entities in alignment order: chained end to start (geometry order), chains in creation order.</summary>
        internal List<AlignmentEntity> Ordered()
        {
            foreach (var e in Items) e.Owner = this;
            var left = new List<AlignmentEntity>(Items);
            var result = new List<AlignmentEntity>();
            while (left.Count > 0)
            {
                var head = left.FirstOrDefault(e => !left.Any(o => o != e && o.End.GetDistanceTo(e.Start) < Tol)) ?? left[0];
                left.Remove(head); result.Add(head);
                var cur = head;
                while (true)
                {
                    var next = left.FirstOrDefault(o => o.Start.GetDistanceTo(cur.End) < Tol);
                    if (next == null) break;
                    left.Remove(next); result.Add(next); cur = next;
                }
            }
            return result;
        }

        public int Count => Items.Count;
        public AlignmentEntity GetEntityByOrder(int index) => Alignment.OrderedEntities[index];
        public IEnumerator<AlignmentEntity> GetEnumerator() => Alignment.OrderedEntities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Clear() { Items.Clear(); Alignment.Changed(); }

        T Add<T>(T e) where T : AlignmentEntity
        {
            e.EntityId = Items.Count == 0 ? 1 : Items.Max(x => x.EntityId) + 1;
            e.Owner = this;
            Items.Add(e);
            Alignment.Changed();
            return e;
        }

        AlignmentEntity ById(int id) => Items.FirstOrDefault(e => e.EntityId == id) ?? throw new ArgumentException("No alignment entity with id " + id);
        static Point2d P2(Point3d p) => new Point2d(p.X, p.Y);
        static double K(double radius, bool clockwise) => double.IsInfinity(radius) || radius <= 0 || radius > 1e12 ? 0 : (clockwise ? -1 : 1) / radius;

        static AlignmentSubEntityArc ArcByPoints(Point2d a, Point2d b, double radius, bool clockwise, bool major)
        {
            double c = a.GetDistanceTo(b);
            if (c < 1e-12) throw new ArgumentException("Arc end points coincide");
            radius = Math.Max(radius, c / 2);
            double h = Math.Sqrt(Math.Max(0, radius * radius - c * c / 4));
            var u = (b - a) * (1 / c);
            var right = new Vector2d(u.Y, -u.X);
            // minor clockwise arc: centre to the right of the chord; a major arc puts it on the other side
            double side = (clockwise ? 1 : -1) * (major ? -1 : 1);
            var m = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            return new AlignmentSubEntityArc(a, b, m + right * (side * h), clockwise);
        }

        public AlignmentLine AddFixedLine(Point3d startPoint, Point3d endPoint) => Add(new AlignmentLine(P2(startPoint), P2(endPoint)));

        public AlignmentArc AddFixedCurve(Point3d startPoint, Point3d endPoint, double radius, bool isClockwise)
            => Add(new AlignmentArc(ArcByPoints(P2(startPoint), P2(endPoint), radius, isClockwise, false)));

        public AlignmentArc AddFixedCurve(int previousEntityId, Point3d startPoint, Point3d endPoint, double radius, bool isClockwise, bool isGreaterThan180)
            => Add(new AlignmentArc(ArcByPoints(P2(startPoint), P2(endPoint), radius, isClockwise, isGreaterThan180)));

        /// <summary>A spiral fixed by its start point and direction, from the start radius to the end radius (infinite: straight).</summary>
        public AlignmentSpiral AddFixedSpiral(int previousEntityId, Point3d startPoint, Vector3d startDirection, double startRadius, double endRadius, double length, bool isClockwise, SpiralType spiralType)
            => Add(new AlignmentSpiral(new AlignmentSubEntitySpiral(P2(startPoint), Math.Atan2(startDirection.Y, startDirection.X), length, K(startRadius, isClockwise), K(endRadius, isClockwise), spiralType)));

        /// <summary>A spiral that starts at the end of the previous entity, tangent and with its curvature, ending at the given radius.</summary>
        public AlignmentSpiral AddFloatSpiral(int previousEntityId, double radius, double length, bool isClockwise, SpiralType spiralType)
        {
            var prev = ById(previousEntityId);
            double k0 = prev.EndCurvature, k1 = K(radius, k0 != 0 && !double.IsInfinity(radius) && radius > 0 ? k0 < 0 : isClockwise);
            if (length <= 0) throw new ArgumentException("Spiral length must be positive");
            return Add(new AlignmentSpiral(new AlignmentSubEntitySpiral(prev.End, prev.EndAngle, length, k0, k1, spiralType)));
        }

        /// <summary>A spiral that ends at the start of the next entity, tangent and with its curvature, starting at the given radius.</summary>
        public AlignmentSpiral AddFloatSpiral(double radius, double length, int nextEntityId, bool isClockwise, SpiralType spiralType)
        {
            var next = ById(nextEntityId);
            double k1 = next.StartCurvature, k0 = K(radius, k1 != 0 ? k1 < 0 : isClockwise);
            if (length <= 0) throw new ArgumentException("Spiral length must be positive");
            return Add(new AlignmentSpiral(AlignmentSubEntitySpiral.EndingAt(next.Start, next.StartAngle, length, k0, k1, spiralType)));
        }

        /// <summary>The turn (counter-clockwise positive) from the previous entity's end direction d1 to the next one's start
        /// direction d2; the long way round when greaterThan180.</summary>
        static double Deflection(AlignmentEntity prev, AlignmentEntity next, bool greaterThan180, out Vector2d d1, out Vector2d d2)
        {
            d1 = new Vector2d(Math.Cos(prev.EndAngle), Math.Sin(prev.EndAngle));
            d2 = new Vector2d(Math.Cos(next.StartAngle), Math.Sin(next.StartAngle));
            double delta = Math.Atan2(Geo.Cross(d1, d2), d1.DotProduct(d2));
            if (greaterThan180) delta = delta > 0 ? delta - 2 * Math.PI : delta + 2 * Math.PI;
            return delta;
        }

        /// <summary>
        /// Civil 3D makes a free line tangent to both neighbouring curves. This stub only joins the
        /// previous entity's end point to the next entity's start point, so with arcs on either
        /// side the line is generally not tangent to them.
        /// </summary>
        public AlignmentLine AddFreeLine(int previousEntityId, int nextEntityId)
        {
            var prev = ById(previousEntityId); var next = ById(nextEntityId);
            return Add(new AlignmentLine(prev.End, next.Start));
        }

        /// <summary>An arc tangent to both neighbours; fitted exactly between lines (the lines are trimmed to it).</summary>
        public AlignmentArc AddFreeCurve(int previousEntityId, int nextEntityId, double parameter, CurveParamType parameterType, bool isGreaterThan180, CurveType curveType)
        {
            var prev = ById(previousEntityId); var next = ById(nextEntityId);
            double delta = Deflection(prev, next, isGreaterThan180, out var d1, out var d2);
            if (Math.Abs(delta) < 1e-12) throw new ArgumentException("Neighbouring entities are parallel");
            bool clockwise = delta < 0;
            double radius = parameterType == CurveParamType.Radius ? parameter : parameter / Math.Abs(delta);
            AlignmentSubEntityArc arc;
            if (Geo.Intersect(prev.End, d1, next.Start, d2, out var pi) && !isGreaterThan180)
            {
                double t = radius * Math.Tan(Math.Abs(delta) / 2);
                var a = pi - d1 * t; var b = pi + d2 * t;
                var normal = clockwise ? new Vector2d(d1.Y, -d1.X) : new Vector2d(-d1.Y, d1.X);
                arc = new AlignmentSubEntityArc(a, b, a + normal * radius, clockwise);
                if (prev is AlignmentLine pl) pl.Line.End = a;
                if (next is AlignmentLine nl) nl.Line.Start = b;
            }
            else arc = ArcByPoints(prev.End, next.Start, radius, clockwise, isGreaterThan180);
            return Add(new AlignmentArc(arc));
        }

        /// <summary>A spiral between two entities: built backwards from an arc that follows a line, otherwise forwards
        /// from the previous entity; a neighbouring line is trimmed or extended to meet it.</summary>
        public AlignmentSpiral AddFreeSpiral(int previousEntityId, int nextEntityId, double parameter, SpiralParamType parameterType, SpiralCurveType curveType, SpiralType spiralType)
        {
            var prev = ById(previousEntityId); var next = ById(nextEntityId);
            double k0 = prev.EndCurvature, k1 = next.StartCurvature;
            if (Math.Abs(k1 - k0) < 1e-15 && parameterType == SpiralParamType.AValue) throw new ArgumentException("Spiral between equal curvatures");
            double length = parameterType == SpiralParamType.Length ? parameter : parameter * parameter * Math.Abs(k1 - k0);
            AlignmentSubEntitySpiral s;
            if (k0 == 0 && k1 != 0)
            {
                s = AlignmentSubEntitySpiral.EndingAt(next.Start, next.StartAngle, length, k0, k1, spiralType);
                if (prev is AlignmentLine pl) pl.Line.End = s.Start;
            }
            else
            {
                s = new AlignmentSubEntitySpiral(prev.End, prev.EndAngle, length, k0, k1, spiralType);
                if (next is AlignmentLine nl) nl.Line.Start = s.End;
            }
            return Add(new AlignmentSpiral(s));
        }

        /// <summary>Spiral-arc-spiral between two entities: the group is slid along the previous tangent until it ends on the next one.</summary>
        public AlignmentSCS AddFreeSCS(int previousEntityId, int nextEntityId, double spiral1Param, double spiral2Param, SpiralParamType spiralParamType, double radius, bool isGreaterThan180, SpiralType spiralType)
        {
            var prev = ById(previousEntityId); var next = ById(nextEntityId);
            double delta = Deflection(prev, next, isGreaterThan180, out var d1, out var d2);
            bool cw = delta < 0;
            double k = (cw ? -1 : 1) / radius;
            double l1 = spiralParamType == SpiralParamType.Length ? spiral1Param : spiral1Param * spiral1Param / radius;
            double l2 = spiralParamType == SpiralParamType.Length ? spiral2Param : spiral2Param * spiral2Param / radius;
            double arcAngle = Math.Abs(delta) - Math.Abs(Geo.SpiralAngle(spiralType, 0, prev.EndCurvature, k, l1, l1))
                - Math.Abs(Geo.SpiralAngle(spiralType, 0, k, next.StartCurvature, l2, l2));
            if (arcAngle <= 0) throw new ArgumentException("Spirals too long for the deflection");
            var subs = Chain(prev.End, prev.EndAngle, prev.EndCurvature, l1, k, arcAngle * radius, cw, l2, next.StartCurvature, spiralType);
            var end = subs[2].PointAt(subs[2].Len);
            double den = Geo.Cross(d2, d1);
            if (Math.Abs(den) > 1e-14)
            {
                double t = -Geo.Cross(d2, end - next.Start) / den;
                subs = Chain(prev.End + d1 * t, prev.EndAngle, prev.EndCurvature, l1, k, arcAngle * radius, cw, l2, next.StartCurvature, spiralType);
            }
            if (prev is AlignmentLine pl) pl.Line.End = subs[0].PointAt(0);
            if (next is AlignmentLine nl) nl.Line.Start = subs[2].PointAt(subs[2].Len);
            return Add(new AlignmentSCS(subs));
        }

        static List<AlignmentSubEntity> Chain(Point2d p, double angle, double k0, double l1, double k, double arcLength, bool cw, double l2, double k2, SpiralType type)
        {
            var s1 = new AlignmentSubEntitySpiral(p, angle, l1, k0, k, type);
            var a0 = s1.End; double ang = s1.AngleAt(l1);
            var normal = cw ? new Vector2d(Math.Sin(ang), -Math.Cos(ang)) : new Vector2d(-Math.Sin(ang), Math.Cos(ang));
            double r = 1 / Math.Abs(k);
            var c = a0 + normal * r; double phi = Math.Atan2(a0.Y - c.Y, a0.X - c.X) + (cw ? -1 : 1) * arcLength / r;
            var arc = new AlignmentSubEntityArc(a0, new Point2d(c.X + r * Math.Cos(phi), c.Y + r * Math.Sin(phi)), c, cw);
            var s2 = new AlignmentSubEntitySpiral(arc.End, arc.AngleAt(arc.Len), l2, k, k2, type);
            return new List<AlignmentSubEntity> { s1, arc, s2 };
        }

        /// <summary>Two spirals meeting at zero curvature between two arcs (length ratio given): solved by Newton on the
        /// start position along the previous arc and the first length, so the pair ends tangent on the next arc.</summary>
        public AlignmentSSCurve AddFreeSSBetweenCurves(int previousEntityId, int nextEntityId, double ratio, SpiralParamType spiralParamType, SpiralType spiralType)
        {
            var prev = ById(previousEntityId); var next = ById(nextEntityId);
            var prevSub = prev.Last; var nextSub = next.First;
            double k1 = prev.EndCurvature, k2 = next.StartCurvature;
            if (k1 == 0 || k2 == 0 || ratio <= 0) throw new ArgumentException("Spiral pair needs two arcs");
            var c2 = CenterOf(next.Start, next.StartAngle, k2);
            Func<double, double, Vector2d> residual = (shift, l1) =>
            {
                var pair = Pair(prevSub, shift, l1, l1 / ratio, k1, k2, spiralType);
                var e = pair[1];
                var c = CenterOf(e.PointAt(e.Len), e.AngleAt(e.Len), k2);
                return c - c2;
            };
            double x0 = 0, x1 = Math.Max(1e-3, prev.End.GetDistanceTo(next.Start) * ratio / (1 + ratio));
            for (int it = 0; it < 60; it++)
            {
                var f = residual(x0, x1);
                if (f.Length < 1e-9) break;
                double h = 1e-6 * Math.Max(1, x1);
                var fa = residual(x0 + h, x1); var fb = residual(x0, x1 + h);
                double a11 = (fa.X - f.X) / h, a21 = (fa.Y - f.Y) / h, a12 = (fb.X - f.X) / h, a22 = (fb.Y - f.Y) / h;
                double det = a11 * a22 - a12 * a21;
                if (Math.Abs(det) < 1e-18) break;
                double dx0 = (f.X * a22 - f.Y * a12) / det, dx1 = (a11 * f.Y - a21 * f.X) / det;
                x0 -= dx0; x1 = Math.Max(1e-6, x1 - dx1);
            }
            var subs = Pair(prevSub, x0, x1, x1 / ratio, k1, k2, spiralType);
            if (prevSub is AlignmentSubEntityArc pa) pa.End = subs[0].PointAt(0);
            if (nextSub is AlignmentSubEntityArc na) na.Start = subs[1].PointAt(subs[1].Len);
            return Add(new AlignmentSSCurve(subs));
        }

        static Point2d CenterOf(Point2d p, double angle, double k)
        {
            var left = new Vector2d(-Math.Sin(angle), Math.Cos(angle));
            return p + left * (1 / k);
        }

        static List<AlignmentSubEntity> Pair(AlignmentSubEntity prevSub, double shift, double l1, double l2, double k1, double k2, SpiralType type)
        {
            double s = prevSub.Len + shift;
            var p = prevSub.PointAt(s);
            double ang = prevSub.AngleAt(prevSub.Len) + k1 * shift;
            var a = new AlignmentSubEntitySpiral(p, ang, l1, k1, 0, type);
            var b = new AlignmentSubEntitySpiral(a.End, a.AngleAt(l1), l2, 0, k2, type);
            return new List<AlignmentSubEntity> { a, b };
        }
    }
}
