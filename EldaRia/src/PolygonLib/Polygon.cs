/*
 * Represents a polygon as an ordered list of Vector points and provides geometry on it:
 * orientation, convexity, area, centroid, point containment, segment intersections, smoothing into
 * sampled Bezier curves, and Clipper-based intersection and difference. The indexer wraps any
 * integer onto the point list, so vertex walks reach neighbours at i-1 and i+1 without bounds
 * checks. GetInnerAngleRange, inAngleRange and an edge-crossing test combine in IsPointVisible,
 * which GetVisibilityGraph runs for every ordered vertex pair to build a weighted Graph.
 */
using ClipperLib;
using DijkstraNET;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PolygonLib
{

    public class Polygon : IEquatable<Polygon>
    {
        public IList<Vector> Points { get; }
        /// <summary>
        /// The list is stored as given, not copied, so later changes to it change this polygon.
        /// </summary>
        public Polygon(IList<Vector> points)
        {
            Points = points;
        }

        /// <summary>
        /// Equal when both have the same count and b's points appear in a as a cyclic rotation
        /// starting where b[0] first occurs; a=[P,Q,R] equals b=[Q,R,P], but the reversed order
        /// does not. Only the first occurrence of b[0] in a is tried as the start.
        /// </summary>
        public static bool operator ==(Polygon a, Polygon b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a is null || b is null)
            {
                return false;
            }

            IList<Vector> aPoints = a.Points;
            IList<Vector> bPoints = b.Points;

            if (aPoints.Count != bPoints.Count)
            {
                return false;
            }
            if (aPoints.Count == 0 && bPoints.Count == 0)
            {
                return true;
            }

            int count = aPoints.Count;

            Vector bStart = bPoints[0];
            int aStartIndex = aPoints.IndexOf(bStart);
            if (aStartIndex == -1)
            {
                return false;
            }

            int startIndex = aStartIndex;
            for (int i = 0; i < count; i++)
            {
                if (aPoints[startIndex % count] != bPoints[i])
                {
                    return false;
                }
                startIndex++;
            }
            return true;
        }

        public static bool operator !=(Polygon a, Polygon b) => !(a == b);
        public bool Equals(Polygon other) => this == other;
        public override bool Equals(object obj) => (obj is Polygon objPolygon) && this == objPolygon;
        /// <summary>
        /// Summing point hashes ignores order, so rotations that compare equal also hash equal.
        /// </summary>
        public override int GetHashCode() => Points.Aggregate(480822998, (hash, p) => unchecked(hash + p.GetHashCode()));

        public Vector this[int index]
        {
            get
            {
                // Maps any index into 0..b-1 even for negatives: with 4 points, -1 % 4 is -1, plus
                // 4 gives 3; an empty polygon throws here.
                int Mod(int a, int b)
                {
                    if (b <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(b));
                    }

                    int result = a % b;
                    return result >= 0 ? result : result + b;
                }
                return Points[Mod(index, Points.Count)];
            }
        }

        public int Count => Points.Count;
        /// <summary>
        /// Sums (x2 - x1) * (y2 + y1) over every edge, closing edge included; for
        /// (0,0),(0,1),(1,1),(1,0) the sum is 2, so it reports clockwise with y pointing up.
        /// </summary>
        public bool IsClockwise()
        {
            double sum = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector current = this[i];
                Vector next = this[i + 1];

                sum += (next.X - current.X) * (next.Y + current.Y);
            }
            return sum > 0;
        }
        public bool IsConcave()
        {
            // Three or fewer points are always reported convex.
            if (Count <= 3)
            {
                return false;
            }

            bool clockwise = IsClockwise();

            for (int i = 0; i < Count; i++)
            {
                Vector prev = this[i - 1];
                Vector mid = this[i];
                Vector ahead = this[i + 1];

                Vector toPrev = prev - mid;
                Vector toAhead = ahead - mid;

                // Measures the angle from one edge to the other in the winding's direction,
                // normalized into 0..2π; an angle above π is a reflex vertex, which makes the
                // polygon concave.
                double angleDiff;
                if (clockwise)
                {
                    angleDiff = NormalizeAngle(toAhead.Atan2() - toPrev.Atan2(), Math.PI);
                }
                else
                {
                    angleDiff = NormalizeAngle(toPrev.Atan2() - toAhead.Atan2(), Math.PI);
                }

                if (angleDiff > Math.PI)
                {
                    return true;
                }
            }
            return false;
        }
        private double NormalizeAngle(double a, double center = 0)
        {
            // Shifts a by whole turns into [center - π, center + π); with center π, -π/2 becomes
            // 3π/2.
            return a - 2 * Math.PI * Math.Floor((a + Math.PI - center) / (2 * Math.PI));
        }
        /// <summary>
        /// Returns the directions of the vertex's two edges in 0..2π, ordered by winding so the
        /// sector swept counterclockwise from start to end is the inner side; at (0,1) of the
        /// clockwise square above this gives (3π/2, 0).
        /// </summary>
        private (double, double) GetInnerAngleRange(int index)
        {
            Vector mid = this[index];

            Vector start, end;
            if (IsClockwise())
            {
                start = this[index - 1];
                end = this[index + 1];
            }
            else
            {
                start = this[index + 1];
                end = this[index - 1];
            }

            Vector toStart = start - mid;
            Vector toEnd = end - mid;

            double startAngle = NormalizeAngle(toStart.Atan2(), Math.PI);
            double endAngle = NormalizeAngle(toEnd.Atan2(), Math.PI);

            return (startAngle, endAngle);
        }
        private bool inAngleRange((double, double) angleRange, double angle)
        {
            double normalizedAngle = NormalizeAngle(angle, Math.PI);
            // When start exceeds end the sector passes through angle 0, so either bound suffices:
            // (3π/2, 0) accepts 7π/4.
            if (angleRange.Item1 < angleRange.Item2)
            {
                return angleRange.Item1 <= normalizedAngle && normalizedAngle <= angleRange.Item2;
            }
            else
            {
                return angleRange.Item1 <= normalizedAngle || normalizedAngle <= angleRange.Item2;
            }
        }
        /// <summary>
        /// Two vertices see each other when each lies inside the other's inner wedge and the
        /// segment between them crosses no edge. GetInnerAngleRange recomputes orientation, so each
        /// call costs O(n).
        /// </summary>
        private bool IsPointVisible(int indexA, int indexB)
        {
            Vector pointA = this[indexA];
            Vector pointB = this[indexB];

            (double, double) angleRangeA = GetInnerAngleRange(indexA);
            (double, double) angleRangeB = GetInnerAngleRange(indexB);

            if (!inAngleRange(angleRangeA, (pointB - pointA).Atan2())
                || !inAngleRange(angleRangeB, (pointA - pointB).Atan2()))
            {
                return false;
            }

            for (int i = 0; i < Count; i++)
            {
                if (Vector.LineIntersect(pointA, pointB, this[i - 1], this[i], true).HasValue)
                {
                    return false;
                }
            }
            return true;
        }
        public List<(int, Vector)> GetVisiblePointsFrom(int indexFrom)
        {
            List<(int, Vector)> results = new List<(int, Vector)>();
            for (int i = 0; i < Count; i++)
            {
                if (i != indexFrom && IsPointVisible(indexFrom, i))
                {
                    results.Add((i, this[i]));
                }
            }
            return results;
        }
        /// <summary>
        /// Adds one node per point before any Connect, then joins each vertex to every vertex it
        /// sees, weighted by Euclidean distance; each pair is visited from both ends, so a mutually
        /// visible pair is connected in both directions. The nested visibility tests make this
        /// O(n³).
        /// </summary>
        public Graph GetVisibilityGraph()
        {
            Graph graph = new Graph();

            foreach (Vector p in Points)
            {
                graph.AddNode();
            }

            for (int i = 0; i < Count; i++)
            {
                Vector current = this[i];
                foreach ((int Index, Vector vector) in GetVisiblePointsFrom(i))
                {
                    int index = Index;
                    double length = (vector - current).Length;

                    graph.Connect(i, index, length);
                }
            }

            return graph;
        }
        public double Area()
        {
            return Math.Abs(SignedArea());
        }
        /// <summary>
        /// Shoelace formula including the closing edge; the clockwise unit square above gives -2 /
        /// 2 = -1, so the sign is opposite to IsClockwise's sum. An empty polygon yields 0.
        /// </summary>
        public double SignedArea()
        {
            double area = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                double x1 = Points[i].X;
                double y1 = Points[i].Y;

                double x2 = Points[(i + 1) % Points.Count].X;
                double y2 = Points[(i + 1) % Points.Count].Y;

                double deltaArcArea = (x1 * y2) - (x2 * y1);
                area += deltaArcArea;
            }
            area = area / 2f;
            return area;
        }
        public Vector? CenterOfMass()
        {
            double cx = 0;
            double cy = 0;

            double area = SignedArea();

            // Zero, NaN or infinite area means empty, collinear or overflowing points, where the
            // centroid formula would divide by zero.
            if (double.IsInfinity(area)
                || double.IsNaN(area)
                || Math.Abs(area) <= 0.0000000001)
            {
                return null;
            }

            for (int i = 0; i < Points.Count; i++)
            {
                Vector p0 = Points[i];
                Vector p1 = Points[(i + 1) % Points.Count];

                double x0 = p0.X;
                double y0 = p0.Y;
                double x1 = p1.X;
                double y1 = p1.Y;

                // Dividing by the signed area makes the result the same for either winding.
                double deltaCx = (x0 + x1) * (x0 * y1 - x1 * y0) / (6 * area);
                double deltaCy = (y0 + y1) * (x0 * y1 - x1 * y0) / (6 * area);

                cx += deltaCx;
                cy += deltaCy;
            }

            return new Vector(cx, cy);
        }
        /// <summary>
        /// Plain mean of the vertices, not the area centroid; null when empty.
        /// </summary>
        public Vector? Average()
        {
            if (Points.Count == 0)
            {
                return null;
            }
            return new Vector(Points.Select(p => p.X).Average(),
                                Points.Select(p => p.Y).Average());
        }
        public double Length
        {
            get
            {
                // Sums the open path from first to last point without the closing edge; a single
                // point gives 0 because Aggregate never calls the lambda.
                double totalLength = 0;
                try
                {
                    Points.Aggregate((prevV, currentV) =>
                    {
                        totalLength += (currentV - prevV).Length;
                        return currentV;
                    });
                }
                catch (InvalidOperationException)
                {
                    // Aggregate without a seed throws on an empty list, so an empty polygon has
                    // length 0.
                    return 0;
                }

                return totalLength;
            }
        }

        /// <summary>
        /// Relies on Vector's implicit conversion from System.Drawing.Point for each element.
        /// </summary>
        public static implicit operator Polygon(List<Point> pts)
        {
            List<Vector> ps = new List<Vector>();
            foreach (Point p in pts)
            {
                ps.Add(p);
            }

            return new Polygon(ps);
        }

        public static implicit operator Polygon(Point[] pts)
        {
            List<Vector> ps = new List<Vector>(pts.Length);
            foreach (Point p in pts)
            {
                ps.Add(p);
            }
            return new Polygon(ps);
        }

        public static explicit operator PointF[](Polygon polygon)
        {
            PointF[] points = new PointF[polygon.Points.Count];
            for (int i = 0; i < points.Length; i++)
            {
                // Goes through the wrapping indexer and Vector's conversion to PointF.
                points[i] = polygon[i];
            }
            return points;
        }
        /// <summary>
        /// Clipper works on integer coordinates, so each point is scaled by mul before conversion;
        /// FromClipperLib scales back by the same factor.
        /// </summary>
        public List<IntPoint> ToClipperLib(double mul)
        {
            List<IntPoint> plist = new List<IntPoint>(Count);
            foreach (Vector p in Points)
            {
                plist.Add(p.ToClipperLib(mul));
            }
            return plist;
        }

        public static Polygon FromClipperLib(List<IntPoint> intPoints, double div)
        {
            List<Vector> vPts = new List<Vector>();
            foreach (IntPoint p in intPoints)
            {
                vPts.Add(Vector.FromClipperLib(p, div));
            }
            return new Polygon(vPts);
        }

        public List<Vector> LineInsersect(Vector p0, Vector p1)
        {
            List<Vector> intersects = new List<Vector>();

            // Guards the empty case, where Aggregate would throw.
            if (Count <= 1)
            {
                return intersects;
            }

            // Tests only consecutive point pairs, so the closing edge from last to first point is
            // not checked.
            Points.Aggregate((prevV, currentV) =>
            {
                Vector? s = Vector.LineIntersect(p0, p1, prevV, currentV);
                if (s.HasValue)
                {
                    intersects.Add(s.Value);
                }
                return currentV;
            });

            return intersects;
        }

        /// <summary>
        /// This polygon is the subject and other the clip, both with nonzero fill; the result can
        /// hold several polygons or none. Both sides must use the same multiplier to share one
        /// integer grid.
        /// </summary>
        public List<Polygon> PolygonIntersect(Polygon other, double clipperMultiplier)
        {
            Clipper clipper = new Clipper();
            clipper.AddPolygon(ToClipperLib(clipperMultiplier), PolyType.ptSubject);
            clipper.AddPolygon(other.ToClipperLib(clipperMultiplier), PolyType.ptClip);

            List<List<IntPoint>> polygons = new List<List<IntPoint>>();
            clipper.Execute(ClipType.ctIntersection, polygons, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            List<Polygon> intersectedPolygons = new List<Polygon>();
            foreach (List<IntPoint> intPoints in polygons)
            {
                intersectedPolygons.Add(FromClipperLib(intPoints, clipperMultiplier));
            }

            return intersectedPolygons;
        }

        /// <summary>
        /// Returns the parts of this polygon outside other, with the same scaling and fill rules as
        /// PolygonIntersect.
        /// </summary>
        public List<Polygon> PolygonDifference(Polygon other, double clipperMultiplier)
        {
            Clipper clipper = new Clipper();
            clipper.AddPolygon(ToClipperLib(clipperMultiplier), PolyType.ptSubject);
            clipper.AddPolygon(other.ToClipperLib(clipperMultiplier), PolyType.ptClip);

            List<List<IntPoint>> polygons = new List<List<IntPoint>>();
            clipper.Execute(ClipType.ctDifference, polygons, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            List<Polygon> intersectedPolygons = new List<Polygon>();
            foreach (List<IntPoint> intPoints in polygons)
            {
                intersectedPolygons.Add(FromClipperLib(intPoints, clipperMultiplier));
            }

            return intersectedPolygons;
        }

        public static Polygon GetBezierCurve(Polygon poly, double tension, bool closed)
        {
            // Control points sit alpha times a neighbour chord away from each endpoint.
            double alpha = tension / 3f;

            List<Vector> curvePoints = new List<Vector>();

            // Fewer than three points returns the input instance itself.
            if (poly.Points.Count < 3)
            {
                return poly;
            }

            int CalcResolution(Vector p0, Vector p1)
            {
                // About one sample per unit of chord length, at least 10: a chord of 25.4 gives
                // 25, a chord of 3 gives 10.
                return Math.Max(Convert.ToInt32((p0 - p1).Length / 1f), 10);
            }

            int pCount = poly.Points.Count;
            // An open curve has pCount - 1 segments, a closed one pCount, the last joining the
            // final point back to the first.
            for (int i = 0; i < pCount - 1 + (closed ? 1 : 0); i++)
            {
                // Open ends have no outer neighbour, so the first and last segments use one-sided
                // control point rules.
                if (i == 0 && !closed)
                {
                    Vector p0 = poly[i];
                    Vector p1 = poly[i + 1];
                    Vector p2 = poly[i + 2];

                    GetControlPointsStart(p0, p1, p2, out Vector c1, out Vector c2, alpha);
                    int resolution1 = CalcResolution(p0, p1);
                    curvePoints.AddRange(CubicBezierSegment(p0, c1, c2, p1, resolution1, false));
                }
                else if (i == poly.Points.Count - 2 && !closed)
                {
                    Vector p0 = poly[i - 1];
                    Vector p1 = poly[i];
                    Vector p2 = poly[i + 1];

                    GetControlPointsEnd(p0, p1, p2, out Vector c1, out Vector c2, alpha);
                    int resolution2 = CalcResolution(p1, p2);
                    curvePoints.AddRange(CubicBezierSegment(p1, c1, c2, p2, resolution2, true));
                }
                else
                {
                    Vector p0 = poly[(pCount + i - 1) % pCount];
                    Vector p1 = poly[i % pCount];
                    Vector p2 = poly[(i + 1) % pCount];
                    Vector p3 = poly[(i + 2) % pCount];

                    GetControlPoints(p0, p1, p2, p3, out Vector c1, out Vector c2, alpha);
                    int resolution = CalcResolution(p1, p2);
                    // Only the closing segment of a closed curve adds its end sample, which lands
                    // on the first point again.
                    curvePoints.AddRange(CubicBezierSegment(p1, c1, c2, p2, resolution, i == pCount - 1));
                }

            }

            return new Polygon(curvePoints);
        }
        private static List<Vector> CubicBezierSegment(Vector p0, Vector c0, Vector c1, Vector p1, int resolution, bool includeLastLineSegment = false)
        {
            List<Vector> points = new List<Vector>();

            // Samples t = i / resolution from 0 up to but not including 1, so adjacent segments
            // don't repeat their shared point; includeLastLineSegment adds t = 1.
            for (int i = 0; i < resolution + (includeLastLineSegment ? 1 : 0); i++)
            {
                double t = (1f * i) / resolution;
                Vector p = (1 - t) * (1 - t) * (1 - t) * p0
                         + 3 * (1 - t) * (1 - t) * t * c0
                         + 3 * (1 - t) * t * t * c1
                         + t * t * t * p1;

                points.Add(p);
            }

            return points;
        }
        private static void GetControlPoints(Vector p0, Vector p1, Vector p2, Vector p3, out Vector c1, out Vector c2, double tension)
        {
            // Each control point follows the chord between the segment endpoint's two neighbours,
            // so adjacent segments share tangent directions.
            c1 = p1 + tension * (p2 - p0);
            c2 = p2 - tension * (p3 - p1);
        }
        private static void GetControlPointsStart(Vector p0, Vector p1, Vector p2, out Vector c0, out Vector c1, double tension)
        {
            // The first control point lies on the line from p0 to p1, as p0 has no predecessor.
            c0 = p0 + tension * (p1 - p0);
            c1 = p1 - tension * (p2 - p0);
        }
        private static void GetControlPointsEnd(Vector p0, Vector p1, Vector p2, out Vector c1, out Vector c2, double tension)
        {
            c1 = p1 + tension * (p2 - p0);
            // Mirror of the start rule: the last control point lies on the line from p2 back
            // toward p1.
            c2 = p2 - tension * (p2 - p1);
        }
        public bool Contains(Vector p)
        {
            bool result = false;
            // Even-odd ray cast toward +X: each edge straddling p's horizontal line and crossing
            // it to the right of p flips the result; an empty polygon gives false.
            for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
            {
                // The strict straddle test skips horizontal edges, so the division below never has
                // a zero denominator.
                if ((Points[i].Y > p.Y) != (Points[j].Y > p.Y) &&
             p.X < (Points[j].X - Points[i].X) * (p.Y - Points[i].Y) / (Points[j].Y - Points[i].Y) + Points[i].X)
                {
                    result = !result;
                }
            }
            return result;
        }
        public IEnumerable<(Vector, Vector)> GetLineSegments()
        {
            // Zero or one point has no segments, and two points give a single segment rather than
            // the same one twice.
            if (Points.Count <= 1)
            {
                yield break;
            }

            if (Points.Count == 2)
            {
                yield return (Points[0], Points[1]);
                yield break;
            }

            // With three or more points this yields every edge including the closing one, starting
            // with (last, first).
            for (int i = 0; i < Points.Count; i++)
            {
                Vector prev = Points[(i - 1 + Points.Count) % Points.Count];
                Vector current = Points[i];

                yield return (prev, current);
            }
        }
        /// <summary>
        /// Yields each edge crossed by the given segment together with the crossing point.
        /// </summary>
        public IEnumerable<(Vector, (Vector, Vector))> GetLineSegmentsIntersectedBy(Vector intersectingLineSegment1, Vector intersectingLineSegment2)
        {
            foreach ((Vector, Vector) lineSegment in GetLineSegments())
            {
                Vector? intersect = Vector.LineIntersect(lineSegment.Item1, lineSegment.Item2,
                    intersectingLineSegment1, intersectingLineSegment2);

                if (intersect.HasValue)
                {
                    yield return (intersect.Value, (lineSegment.Item1, lineSegment.Item2));
                }
            }
        }
    }
}
