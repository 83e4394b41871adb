/*
 * Provides an immutable double-precision 2-D vector with arithmetic and exact equality. It
 * intersects segments or lines, and converts to GDI+ points and sizes and to ClipperLib's integer
 * points through a scale factor.
 */
using ClipperLib;
using System;
using System.Drawing;

namespace PolygonLib
{
    /// <summary>
    /// Immutable 2-D point or direction with double coordinates.
    /// </summary>
    public readonly struct Vector : IEquatable<Vector>
    {
        public Vector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Direction angle in radians, in (-π, π].
        /// </summary>
        public double Atan2() => Math.Atan2(Y, X);

        public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y);
        public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y);
        public static Vector operator *(double s, Vector v) => new Vector(s * v.X, s * v.Y);

        /// <summary>
        /// Exact comparison with no tolerance, so (0.1 + 0.2, 0) differs from (0.3, 0).
        /// </summary>
        public static bool operator ==(Vector a, Vector b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector a, Vector b) => !(a == b);
        public bool Equals(Vector other) => this == other;
        public override bool Equals(object obj) => obj is Vector v && this == v;
        public override int GetHashCode() => (X.GetHashCode() * 397) ^ Y.GetHashCode();

        /// <summary>
        /// Intersection of a1-a2 with b1-b2. With segmentsOnly the point must lie on both segments,
        /// otherwise the two infinite lines are intersected. Parallel lines give null.
        /// </summary>
        public static Vector? LineIntersect(Vector a1, Vector a2, Vector b1, Vector b2, bool segmentsOnly = true)
        {
            // The lines are a1 + t·r and b1 + u·s, with t and u in [0, 1] on the segments.
            var r = a2 - a1;
            var s = b2 - b1;
            // This cross product of the directions is zero for parallel lines and when either
            // segment has zero length. The 1e-12 limit is absolute, so it depends on the
            // coordinate scale.
            double denominator = r.X * s.Y - r.Y * s.X;
            if (Math.Abs(denominator) < 1e-12)
            {
                return null;
            }

            var d = b1 - a1;
            // Example: a1 (0,0), a2 (2,0), b1 (1,-1), b2 (1,1) give r (2,0), s (0,2), denominator
            // 4 and d (1,-1). Then t = 2/4 = 0.5 and u = 2/4 = 0.5, and the result is (1,0).
            double t = (d.X * s.Y - d.Y * s.X) / denominator;
            double u = (d.X * r.Y - d.Y * r.X) / denominator;
            // t or u exactly 0 or 1 still counts as on the segment, so segments that only touch at
            // an end intersect.
            if (segmentsOnly && (t < 0 || t > 1 || u < 0 || u > 1))
            {
                return null;
            }

            return a1 + t * r;
        }

        /// <summary>
        /// Scales, then rounds to a long; X 1.234 with mul 1000 becomes 1234. FromClipperLib with
        /// the same div maps back, losing anything finer than 1/mul.
        /// </summary>
        public IntPoint ToClipperLib(double mul) => new IntPoint((long)Math.Round(X * mul), (long)Math.Round(Y * mul));

        public static Vector FromClipperLib(IntPoint p, double div) => new Vector(p.X / div, p.Y / div);

        public static implicit operator Vector(Point p) => new Vector(p.X, p.Y);
        public static implicit operator PointF(Vector v) => new PointF((float)v.X, (float)v.Y);
        public static explicit operator Point(Vector v) => new Point((int)Math.Round(v.X), (int)Math.Round(v.Y));
        public static explicit operator Size(Vector v) => new Size((int)Math.Round(v.X), (int)Math.Round(v.Y));

        public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
    }
}
