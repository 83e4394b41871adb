using Newtonsoft.Json.Linq;
using PolygonLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using UnitsNet;

namespace EldaRia
{
    /// <summary>
    /// One shape drawn on the photo: its points in image coordinates, how it is drawn, its JSON form
    /// and the editing operations of the paint control.
    /// </summary>
    internal class DrawnShape
    {
        /// <summary>Client pixels within which a click hits a point or a line.</summary>
        private const double PickRadiusClient = 8;
        private const float LineWidth = 3;
        private const double BezierTension = 0.5;
        private const double ClipperMultiplier = 1000;

        private static readonly Dictionary<(Color, float), Pen> PenCache = new Dictionary<(Color, float), Pen>();

        protected readonly List<Vector> points = new List<Vector>();

        internal DrawnShape(string name, Color color, DrawnShapeStyle style, bool isUnion, int minPointsToDraw)
        {
            Name = name;
            Color = color;
            Style = style;
            IsUnion = isUnion;
            MinPointsToDraw = minPointsToDraw;
            Points = new ReadOnlyCollection<Vector>(points);
        }

        internal string Name { get; }
        internal Color Color { get; }
        internal DrawnShapeStyle Style { get; }

        /// <summary>
        /// The shape is one piece (e.g. a measuring line) whose points are drawn and moved together
        /// with its label.
        /// </summary>
        internal bool IsUnion { get; }
        internal int MinPointsToDraw { get; }

        /// <summary>
        /// Areas are painted first, lines on top of them.
        /// </summary>
        internal int Zorder => Style == DrawnShapeStyle.Line ? 1 : 0;

        internal ReadOnlyCollection<Vector> Points { get; }

        // --- JSON ---

        /// <summary>
        /// A null object (no entry saved) leaves the shape empty.
        /// </summary>
        internal virtual void LoadFrom(JObject obj)
        {
            points.Clear();
            if (obj?["points"] is JArray array)
            {
                points.AddRange(array.Select(pt => new Vector((double)pt["x"], (double)pt["y"])));
            }
        }

        internal virtual JObject ToJson()
        {
            return new JObject(new JProperty("points", new JArray(points.Select(pt => new JObject(JsonHelper.JProperty("x", pt.X), JsonHelper.JProperty("y", pt.Y))))));
        }

        internal virtual void SaveState(out Dictionary<string, object> state)
        {
            state = new Dictionary<string, object> { ["points"] = points.ToList() };
        }

        internal virtual void RestoreState(Dictionary<string, object> state)
        {
            if (state == null) return;

            points.Clear();
            points.AddRange((List<Vector>)state["points"]);
        }

        // --- editing ---

        internal virtual void Clear() => points.Clear();

        internal void AppendPoint(Vector point_Image) => points.Add(point_Image);

        /// <summary>
        /// False for no index, an index outside the points or a point that is already there, so a
        /// press without movement doesn't count as a drag.
        /// </summary>
        internal bool TrySetPoint(int? index, Vector point_Image)
        {
            if (index == null || index < 0 || index >= points.Count || points[index.Value] == point_Image)
            {
                return false;
            }

            points[index.Value] = point_Image;
            return true;
        }

        internal bool TryRemovePoint(int? index)
        {
            if (index == null || index < 0 || index >= points.Count)
            {
                return false;
            }

            points.RemoveAt(index.Value);
            return true;
        }

        /// <summary>
        /// The nearest point within the pick radius (in client pixels), else null and false.
        /// </summary>
        internal bool TryGetNearestPointIndex(CoordConverter conv, Vector point_Image, out int? index)
        {
            index = null;
            var radius_Image = conv.ClientToImageLength(PickRadiusClient);
            var best = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                var distance = (points[i] - point_Image).Length;
                if (distance <= radius_Image && distance < best)
                {
                    best = distance;
                    index = i;
                }
            }
            return index != null;
        }

        /// <summary>
        /// The edges of the outline as drawn: the closing edge only for areas with 3 or more points.
        /// </summary>
        private IEnumerable<(int index, Vector from, Vector to)> GetEdges()
        {
            for (int i = 0; i + 1 < points.Count; i++)
            {
                yield return (i, points[i], points[i + 1]);
            }
            if (Style != DrawnShapeStyle.Line && points.Count >= 3)
            {
                yield return (points.Count - 1, points[points.Count - 1], points[0]);
            }
        }

        private static double DistanceToSegment(Vector p, Vector a, Vector b)
        {
            var ab = b - a;
            var lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
            var t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / lengthSquared));
            return (p - (a + t * ab)).Length;
        }

        internal bool IsCloseToLine(CoordConverter conv, Vector point_Image)
        {
            var radius_Image = conv.ClientToImageLength(PickRadiusClient);
            return GetEdges().Any(e => DistanceToSegment(point_Image, e.from, e.to) <= radius_Image);
        }

        /// <summary>
        /// Inserts the point into the nearest edge, i.e. after that edge's first point.
        /// </summary>
        internal void InsertPoint(CoordConverter conv, Vector point_Image, out int insertedPointIndex)
        {
            var nearest = GetEdges().OrderBy(e => DistanceToSegment(point_Image, e.from, e.to)).Select(e => (int?)e.index).FirstOrDefault();
            insertedPointIndex = nearest == null ? points.Count : nearest.Value + 1;
            points.Insert(insertedPointIndex, point_Image);
        }

        // --- geometry ---

        /// <summary>
        /// The outline in image coordinates; a Bézier style is smoothed into many points.
        /// </summary>
        internal Polygon GetShapePolygon_Image()
        {
            var polygon = new Polygon(points.ToList());
            return Style == DrawnShapeStyle.BezierPolygon ? Polygon.GetBezierCurve(polygon, BezierTension, true) : polygon;
        }

        internal Polygon GetShapePolygon_World(CoordConverter conv) => conv.ImageToWorld(GetShapePolygon_Image());

        /// <summary>
        /// The parts of the shape between the two heights above the tree bottom, in world
        /// coordinates (square metres for areas).
        /// </summary>
        internal IEnumerable<Polygon> GetStripPolygonIntersections_World(CoordConverter conv, Length distanceFromTreeBottom, Length stripHeight)
        {
            var shape = GetShapePolygon_World(conv);
            var bottom = distanceFromTreeBottom.Meters;
            var strip = CoordConverter.GetOversizedStripPolygon_World(shape, bottom, bottom + stripHeight.Meters);
            return shape.PolygonIntersect(strip, ClipperMultiplier);
        }

        // --- drawing ---

        internal static void ClearPenCache_CallFromUI()
        {
            lock (PenCache)
            {
                foreach (var pen in PenCache.Values) pen.Dispose();
                PenCache.Clear();
            }
        }

        private static Pen GetPen(Color color, float width)
        {
            lock (PenCache)
            {
                if (!PenCache.TryGetValue((color, width), out var pen))
                {
                    pen = new Pen(color, width) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                    PenCache[(color, width)] = pen;
                }
                return pen;
            }
        }

        /// <summary>
        /// Text grows with the picture: 1.0 at 800 client pixels of image height, times factor.
        /// </summary>
        internal static void SetupTextRendering(StringRenderer renderer, CoordConverter conv, double factor)
        {
            var imageRect_Client = conv.ImageRectPoly_Client.Points;
            var zoom = Math.Max(0.5, Math.Min(3, (imageRect_Client[3].Y - imageRect_Client[0].Y) / 800));
            renderer.FontSizePx = (float)(renderer.BaseFontSizePx * factor * zoom);
        }

        /// <summary>
        /// While another shape is edited this one is drawn faded. With a strip polygon (image
        /// coordinates) the part of an area inside the strip is filled.
        /// </summary>
        internal void Draw_CallFromUI(Graphics g, CoordConverter conv, StringRenderer stringRenderer, Polygon strip_Image, int? highlightedPointIndex, bool isBeingEdited, bool isAnyShapeEdited)
        {
            if (points.Count < Math.Max(1, MinPointsToDraw))
            {
                return;
            }

            var color = isAnyShapeEdited && !isBeingEdited ? Color.FromArgb(96, Color) : Color;
            var pen = GetPen(color, LineWidth);
            var shape_Image = GetShapePolygon_Image();
            var outline_Client = conv.ImageToClient(shape_Image).Points.Select(pt => (PointF)pt).ToArray();

            if (Style != DrawnShapeStyle.Line && strip_Image != null && points.Count >= 3)
            {
                using (var brush = new SolidBrush(Color.FromArgb(96, Color)))
                {
                    foreach (var part in shape_Image.PolygonIntersect(strip_Image, ClipperMultiplier))
                    {
                        g.FillPolygon(brush, conv.ImageToClient(part).Points.Select(pt => (PointF)pt).ToArray());
                    }
                }
            }

            if (outline_Client.Length >= 2)
            {
                if (Style != DrawnShapeStyle.Line && points.Count >= 3 && !isBeingEdited)
                {
                    g.DrawPolygon(pen, outline_Client);
                }
                else
                {
                    g.DrawLines(pen, outline_Client);
                    if (Style != DrawnShapeStyle.Line && points.Count >= 3)
                    {
                        // The closing edge is dashed while the shape is being edited.
                        using (var dashed = new Pen(color, LineWidth) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        {
                            g.DrawLine(dashed, outline_Client[outline_Client.Length - 1], outline_Client[0]);
                        }
                    }
                }
            }

            if (isBeingEdited || IsUnion)
            {
                using (var brush = new SolidBrush(color))
                {
                    for (int i = 0; i < points.Count; i++)
                    {
                        var center = conv.ImageToClient(points[i]);
                        var r = highlightedPointIndex == i && isBeingEdited ? 7f : 4f;
                        g.FillEllipse(brush, (float)center.X - r, (float)center.Y - r, 2 * r, 2 * r);
                        g.DrawEllipse(Pens.White, (float)center.X - r, (float)center.Y - r, 2 * r, 2 * r);
                    }
                }
            }

            DrawText_CallFromUI(g, conv, stringRenderer);
        }

        protected virtual void DrawText_CallFromUI(Graphics g, CoordConverter conv, StringRenderer stringRenderer)
        {
        }

        internal void DrawAddOrInsertIndicator(Graphics g, CoordConverter conv, Vector point_Image)
        {
            var center = conv.ImageToClient(point_Image);
            var pen = GetPen(Color, 1.5f);
            g.DrawEllipse(pen, (float)center.X - 5, (float)center.Y - 5, 10, 10);
        }
    }

    internal class CrownShape : DrawnShape
    {
        internal CrownShape(string name, Color color, DrawnShapeStyle style, bool isUnion, int minPointsToDraw)
            : base(name, color, style, isUnion, minPointsToDraw)
        {
        }
    }

    internal class TrunkShape : DrawnShape
    {
        internal TrunkShape(string name, Color color, DrawnShapeStyle style, bool isUnion, int minPointsToDraw)
            : base(name, color, style, isUnion, minPointsToDraw)
        {
        }
    }

    /// <summary>
    /// The measuring line: two points and the real length between them, shown as a clickable label.
    /// </summary>
    internal class RefLengthShape : DrawnShape
    {
        private RectangleF? displayText_Image;

        internal RefLengthShape(string name, Color color, DrawnShapeStyle style, bool isUnion, int minPointsToDraw)
            : base(name, color, style, isUnion, minPointsToDraw)
        {
        }

        internal double? Length_m { get; private set; }

        internal bool IsLengthSet => Length_m != null;

        /// <summary>
        /// Throws while no length is set; values must be finite and above zero.
        /// </summary>
        internal double LengthMeters
        {
            get => Length_m ?? throw new InvalidOperationException("No reference length set!");
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                Length_m = value;
            }
        }

        /// <summary>
        /// The label can be clicked once it is shown next to a complete line.
        /// </summary>
        internal bool DisplayTextClickable => Points.Count == 2 && displayText_Image != null;

        internal bool IsInDisplayText(Vector point_Image) => displayText_Image?.Contains((PointF)point_Image) == true;

        internal override void LoadFrom(JObject obj)
        {
            base.LoadFrom(obj);
            Length_m = JsonHelper.ToNullableDouble(obj, "length_m");
        }

        internal override JObject ToJson()
        {
            var result = base.ToJson();
            result.Add(JsonHelper.JProperty("length_m", Length_m));
            return result;
        }

        internal override void SaveState(out Dictionary<string, object> state)
        {
            base.SaveState(out state);
            state["length_m"] = Length_m;
        }

        internal override void RestoreState(Dictionary<string, object> state)
        {
            base.RestoreState(state);
            if (state != null) Length_m = (double?)state["length_m"];
        }

        internal override void Clear()
        {
            base.Clear();
            displayText_Image = null;
        }

        protected override void DrawText_CallFromUI(Graphics g, CoordConverter conv, StringRenderer stringRenderer)
        {
            displayText_Image = null;
            if (Points.Count != 2)
            {
                return;
            }

            SetupTextRendering(stringRenderer, conv, 1);
            var middle = conv.ImageToClient(0.5 * (Points[0] + Points[1]));
            var text = IsLengthSet ? EN1991.NumberFormatter.Format(LengthMeters, 2) + " m" : "? m";
            stringRenderer.DrawText(g, text, false, (PointF)middle, out var bounds_Client);

            var topLeft = conv.ClientToImage(bounds_Client.Left, bounds_Client.Top);
            var bottomRight = conv.ClientToImage(bounds_Client.Right, bounds_Client.Bottom);
            displayText_Image = RectangleF.FromLTRB((float)topLeft.X, (float)topLeft.Y, (float)bottomRight.X, (float)bottomRight.Y);
        }
    }
}
