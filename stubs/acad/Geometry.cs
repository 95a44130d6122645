// Stand-in for the CAD host's Autodesk.AutoCAD.Geometry types, written from what the project's
// files call; not the maker's code.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public partial struct Point2d
    {
        [JsonConstructor] public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        /// <summary>
        /// The plane is ignored here and Z is simply set to 0, unlike AutoCAD, which places the 2D
        /// coordinates in the given plane's coordinate system to give the 3D point.
        /// </summary>
        public Point3d Convert3d(Plane plane) => new Point3d(X, Y, 0);
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Vector2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public double this[int i] => i == 0 ? X : Y;
        public double[] ToArray() => new[] { X, Y };
        public override string ToString() => $"({X},{Y})";
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle { get { var a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) => Math.Acos(Math.Max(-1, Math.Min(1, GetNormal().DotProduct(v.GetNormal()))));
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator *(double d, Vector2d v) => v * d;
    }

    public partial struct Point3d
    {
        [JsonConstructor] public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        /// <summary>
        /// The plane is ignored here and Z is simply dropped, unlike AutoCAD, which projects the
        /// point onto the given plane and returns its coordinates in that plane's system.
        /// </summary>
        public Point2d Convert2d(Plane plane) => new Point2d(X, Y);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial struct Vector3d
    {
        [JsonConstructor] public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) => Math.Acos(Math.Max(-1, Math.Min(1, GetNormal().DotProduct(v.GetNormal()))));
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            var a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        /// <summary>
        /// The plane is ignored here and Z is simply dropped, unlike AutoCAD, which expresses the
        /// vector in the given plane's coordinate system.
        /// </summary>
        public Vector2d Convert2d(Plane plane) => new Vector2d(X, Y);
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= Tolerance.Global.EqualVector;
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-9 * Length * v.Length;
        public Vector3d MultiplyBy(double d) => this * d;
        public Vector3d DivideBy(double d) => this * (1 / d);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static Vector3d operator /(Vector3d v, double d) => v * (1 / d);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object o) => o is Vector3d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal; }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
    }

    /// <summary>Affine 4x4 matrix, row-major; points are column vectors.</summary>
    public partial struct Matrix3d
    {
        readonly double[] _m;
        [JsonConstructor] public Matrix3d(double[] elements) { _m = (double[])elements.Clone(); }
        [JsonProperty("Elements")] double[] Elements => _m ?? Identity._m;
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int row, int col] => Elements[row * 4 + col];
        public bool IsIdentity => Elements[0] == 1 && Elements[5] == 1 && Elements[10] == 1 && Elements[15] == 1 && Elements[1] == 0 && Elements[2] == 0 && Elements[3] == 0 && Elements[4] == 0 && Elements[6] == 0 && Elements[7] == 0 && Elements[8] == 0 && Elements[9] == 0 && Elements[11] == 0;
        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);
        public Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);
        public Vector3d Apply(Vector3d p) => new Vector3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z,
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z,
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z);
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(Point3d.Origin), Apply(Vector3d.XAxis), Apply(Vector3d.YAxis));
        public static Matrix3d operator *(Matrix3d a, Matrix3d b) => a.PostMultiplyBy(b);
        public Matrix3d PostMultiplyBy(Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += this[i, k] * b[k, j]; r[i * 4 + j] = s; }
            return new Matrix3d(r);
        }
        public Matrix3d PreMultiplyBy(Matrix3d b) => b.PostMultiplyBy(this);
        public Matrix3d Inverse()
        {
            // General 4x4 inverse by Gauss-Jordan elimination.
            var a = (double[])Elements.Clone(); var inv = Identity.Elements.Clone() as double[];
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "singular matrix");
                for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]); }
                double d = a[c * 4 + c]; for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r * 4 + c]; for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; } }
            }
            return new Matrix3d(inv);
        }
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d c) => Displacement(c.GetAsVector()) * new Matrix3d(new double[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1 }) * Displacement(-c.GetAsVector());
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            var n = axis.GetNormal(); double cs = Math.Cos(angle), sn = Math.Sin(angle), t = 1 - cs;
            var r = new Matrix3d(new double[] {
                t * n.X * n.X + cs, t * n.X * n.Y - sn * n.Z, t * n.X * n.Z + sn * n.Y, 0,
                t * n.X * n.Y + sn * n.Z, t * n.Y * n.Y + cs, t * n.Y * n.Z - sn * n.X, 0,
                t * n.X * n.Z - sn * n.Y, t * n.Y * n.Z + sn * n.X, t * n.Z * n.Z + cs, 0, 0, 0, 0, 1 });
            return Displacement(c.GetAsVector()) * r * Displacement(-c.GetAsVector());
        }
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
            => FromCs(toOrigin, toX, toY, toZ) * FromCs(fromOrigin, fromX, fromY, fromZ).Inverse();
        static Matrix3d FromCs(Point3d o, Vector3d x, Vector3d y, Vector3d z)
            => new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        /// <summary>
        /// This method and WorldToPlane below both return the identity matrix whatever normal is
        /// passed, unlike AutoCAD, which builds the transform between world coordinates and the
        /// coordinate system of a plane with that normal. In this stub, results that rely on them
        /// therefore match only for planes parallel to the world XY plane.
        /// </summary>
        public static Matrix3d PlaneToWorld(Vector3d normal) => Identity;
        public static Matrix3d WorldToPlane(Vector3d normal) => Identity;
        public double[] ToArray() => (double[])Elements.Clone();
        public override string ToString() => "(" + string.Join(",", Elements) + ")";
        public override bool Equals(object o) => o is Matrix3d m && System.Linq.Enumerable.SequenceEqual(m.Elements, Elements);
        public override int GetHashCode() => Elements[3].GetHashCode() ^ Elements[7].GetHashCode();
        public bool IsEqualTo(Matrix3d m) => Equals(m);
    }

    public partial class CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y) { Origin = origin; Xaxis = x; Yaxis = y; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
    }

    public partial class Point3dCollection : System.Collections.ObjectModel.Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { foreach (var p in points) Add(p); }
    }

    public partial class Point2dCollection : System.Collections.ObjectModel.Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) { foreach (var p in points) Add(p); }
    }
}
