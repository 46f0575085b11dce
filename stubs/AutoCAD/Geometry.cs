// Stand-in for the CAD host's geometry types (not the real product): points, vectors and 4x4
// transforms, enough for the plug-in's own arithmetic.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Row-major 4x4 affine transform.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        private Matrix3d(double[] m) { _m = m; }

        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double factor, Point3d center) =>
            new Matrix3d(new double[] { factor, 0, 0, center.X * (1 - factor), 0, factor, 0, center.Y * (1 - factor), 0, 0, factor, center.Z * (1 - factor), 0, 0, 0, 1 });

        /// <summary>Rotation about an axis through center (the axis is taken as Z or -Z).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            // Only the sign of the axis's Z is read, so an X or Y axis still turns about Z here,
            // unlike AutoCAD, which rotates about whatever axis is given.
            double a = axis.Z < 0 ? -angle : angle;
            double c = Math.Cos(a), s = Math.Sin(a);
            var r = new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        /// <summary>Plane-to-world for a plane through the origin; only the Z normal is supported.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal) => Identity;

        public double this[int row, int col] => M[row * 4 + col];

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            var x = a.M;
            var y = b.M;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        public Matrix3d Inverse()
        {
            // Affine inverse: invert the 3x3 part and transform the translation.
            var m = M;
            double a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("Matrix is singular.");
            var n = new double[16];
            n[0] = (e * i - f * h) / det; n[1] = (c * h - b * i) / det; n[2] = (b * f - c * e) / det;
            n[4] = (f * g - d * i) / det; n[5] = (a * i - c * g) / det; n[6] = (c * d - a * f) / det;
            n[8] = (d * h - e * g) / det; n[9] = (b * g - a * h) / det; n[10] = (a * e - b * d) / det;
            for (int r = 0; r < 3; r++)
                n[r * 4 + 3] = -(n[r * 4] * m[3] + n[r * 4 + 1] * m[7] + n[r * 4 + 2] * m[11]);
            n[15] = 1;
            return new Matrix3d(n);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(
                m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
    }
}
