// Stand-in for the CAD host's API: 4x4 transformation matrix, coordinate system and plane (real math).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix3d
    {
        /// <summary>
        /// A default-constructed Matrix3d therefore acts as the identity in this stub. In AutoCAD
        /// the default struct holds all zeros.
        /// </summary>
        readonly double[] m; // row major 4x4; null = identity

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected");
            m = (double[])data.Clone();
        }

        public double this[int row, int column] => m == null ? (row == column ? 1 : 0) : m[row * 4 + column];
        public double[] ToArray() { var a = new double[16]; for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4]; return a; }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        internal Point3d Apply(Point3d p)
        {
            if (m == null) return p;
            double x = m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3];
            double y = m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7];
            double z = m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11];
            double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
            if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        internal Vector3d Apply(Vector3d v)
        {
            if (m == null) return v;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        static Matrix3d FromColumns(Vector3d x, Vector3d y, Vector3d z, Point3d o) => new Matrix3d(new double[] {
            x.X, y.X, z.X, o.X,
            x.Y, y.Y, z.Y, o.Y,
            x.Z, y.Z, z.Z, o.Z,
            0, 0, 0, 1 });

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        public Matrix3d Inverse()
        {
            var a = ToArray();
            var inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[piv * 4 + c])) piv = r;
                if (Math.Abs(a[piv * 4 + c]) < 1e-300) throw new InvalidOperationException("Matrix is singular");
                if (piv != c)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[piv * 4 + k]) = (a[piv * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[piv * 4 + k]) = (inv[piv * 4 + k], inv[c * 4 + k]);
                    }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public bool IsEqualTo(Matrix3d other) => IsEqualTo(other, Tolerance.Global);
        public bool IsEqualTo(Matrix3d other, Tolerance tol)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (Math.Abs(this[i, j] - other[i, j]) > tol.EqualPoint) return false;
            return true;
        }

        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);

        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]), new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]));

        public double GetScale()
        {
            double s = 0;
            for (int c = 0; c < 3; c++) s = Math.Max(s, new Vector3d(this[0, c], this[1, c], this[2, c]).Length);
            return s;
        }

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[] {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1 };
            var rot = new Matrix3d(r);
            var moved = rot.Apply(center);
            r[3] = center.X - moved.X; r[7] = center.Y - moved.Y; r[11] = center.Z - moved.Z;
            return new Matrix3d(r);
        }

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
            => FromColumns(toXAxis, toYAxis, toZAxis, toOrigin) * FromColumns(fromXAxis, fromYAxis, fromZAxis, fromOrigin).Inverse();

        /// <summary>Parallel projection along a direction onto a plane.</summary>
        public static Matrix3d Projection(Plane projectionPlane, Vector3d projectDirection)
        {
            var n = projectionPlane.Normal;
            var d = projectDirection;
            double dn = d.DotProduct(n);
            if (Math.Abs(dn) < 1e-300) throw new ArgumentException("Direction is parallel to the plane");
            double on = projectionPlane.PointOnPlane.GetAsVector().DotProduct(n);
            var r = new double[16];
            double[] dv = { d.X, d.Y, d.Z }, nv = { n.X, n.Y, n.Z };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) r[i * 4 + j] = (i == j ? 1 : 0) - dv[i] * nv[j] / dn;
                r[i * 4 + 3] = dv[i] * on / dn;
            }
            r[15] = 1;
            return new Matrix3d(r);
        }

        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
        public static Matrix3d PlaneToWorld(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            return FromColumns(cs.Xaxis, cs.Yaxis, cs.Zaxis, cs.Origin);
        }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        public override string ToString() => string.Join(",", ToArray());
    }

    public struct CoordinateSystem3d
    {
        readonly bool mSet; readonly Vector3d mX, mY;
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; mX = xAxis; mY = yAxis; mSet = true;
        }
        public Point3d Origin { get; }
        // a default-constructed system is the world system
        public Vector3d Xaxis => mSet ? mX : Vector3d.XAxis;
        public Vector3d Yaxis => mSet ? mY : Vector3d.YAxis;
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis).GetNormal();
    }

    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }

        /// <summary>Plane axes by the arbitrary axis rule (the host's object coordinate system).</summary>
        public CoordinateSystem3d GetCoordinateSystem()
        {
            var x = ArbitraryXAxis(Normal);
            return new CoordinateSystem3d(PointOnPlane, x, Normal.CrossProduct(x).GetNormal());
        }

        internal static Vector3d ArbitraryXAxis(Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }
    }
}
