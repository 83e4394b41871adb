// Stands in for the ClipperLib polygon clipping library (Clipper 5 API, namespace ClipperLib),
// which no package source here serves. Only the members PolygonLib.Polygon calls are present;
// the clipping itself is done by the served Clipper2 package (namespace Clipper2Lib).
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }
    }

    public enum PolyType { ptSubject, ptClip }

    public enum ClipType { ctIntersection, ctDifference }

    public enum PolyFillType { pftNonZero }

    public class Clipper
    {
        private readonly Paths64 subjects = new Paths64();
        private readonly Paths64 clips = new Paths64();

        public bool AddPolygon(List<IntPoint> pg, PolyType polyType)
        {
            var path = new Path64(pg.Select(p => new Point64(p.X, p.Y)));
            (polyType == PolyType.ptSubject ? subjects : clips).Add(path);
            return true;
        }

        /// <summary>
        /// Clipper2 has one fill rule for both sets; the subject's is used (callers pass the same).
        /// </summary>
        public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            var result = Clipper2Lib.Clipper.BooleanOp(clipType == ClipType.ctIntersection ? Clipper2Lib.ClipType.Intersection : Clipper2Lib.ClipType.Difference, subjects, clips, FillRule.NonZero);

            solution.Clear();
            solution.AddRange(result.Select(path => path.Select(p => new IntPoint(p.X, p.Y)).ToList()));
            return true;
        }
    }
}
