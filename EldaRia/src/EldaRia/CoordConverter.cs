using EldaRia.EN1991;
using PolygonLib;
using System;
using System.Linq;
using System.Windows.Forms;

namespace EldaRia
{
    /// <summary>
    /// Converts between three coordinate systems:
    /// client (pixels of the control, y down; the image is fitted into the control and centred),
    /// image (pixels of the photo, y down) and
    /// world (metres, y up, x along the drawn horizontal line, origin at the lowest trunk point,
    /// scaled by the reference length).
    /// Everything is computed from the current shapes and control size on each call.
    /// </summary>
    internal class CoordConverter
    {
        private readonly DrawnImage drawnImage;
        private readonly Control control;

        internal CoordConverter(DrawnImage drawnImage, Control control)
        {
            this.drawnImage = drawnImage ?? throw new ArgumentNullException(nameof(drawnImage));
            this.control = control ?? throw new ArgumentNullException(nameof(control));
        }

        // --- client <-> image ---

        private double ClientScale
        {
            get
            {
                var clientSize = control.ClientSize;
                return Math.Min((double)clientSize.Width / drawnImage.Image.Width, (double)clientSize.Height / drawnImage.Image.Height);
            }
        }

        private Vector ClientOffset
        {
            get
            {
                var scale = ClientScale;
                var clientSize = control.ClientSize;
                return new Vector((clientSize.Width - drawnImage.Image.Width * scale) / 2, (clientSize.Height - drawnImage.Image.Height * scale) / 2);
            }
        }

        internal Vector ClientToImage(double x, double y)
        {
            var offset = ClientOffset;
            var scale = ClientScale;
            return new Vector((x - offset.X) / scale, (y - offset.Y) / scale);
        }

        internal Vector ClientToImage(Vector client) => ClientToImage(client.X, client.Y);

        internal Vector ImageToClient(double x, double y) => ClientOffset + ClientScale * new Vector(x, y);

        internal Vector ImageToClient(Vector image) => ImageToClient(image.X, image.Y);

        internal Polygon ImageToClient(Polygon image) => new Polygon(image.Points.Select(ImageToClient).ToList());

        /// <summary>
        /// A length in image pixels as client pixels.
        /// </summary>
        internal double ImageToClientLength(double imageLength) => imageLength * ClientScale;

        internal double ClientToImageLength(double clientLength) => clientLength / ClientScale;

        internal Polygon ImageRectPoly_Client
        {
            get
            {
                var w = drawnImage.Image.Width;
                var h = drawnImage.Image.Height;
                return new Polygon(new[] { ImageToClient(0, 0), ImageToClient(w, 0), ImageToClient(w, h), ImageToClient(0, h) }.ToList());
            }
        }

        // --- image <-> world ---

        /// <summary>
        /// The world frame needs the horizontal line, the reference length and the trunk (its lowest
        /// point is the origin); the tree height needs the crown as well, so all four must be
        /// complete.
        /// </summary>
        internal bool CanConvertWorld
        {
            get
            {
                if (!drawnImage.AreShapesValid)
                {
                    return false;
                }

                var levelLength = (drawnImage.Level.Points[1] - drawnImage.Level.Points[0]).Length;
                var refLength = (drawnImage.ReferenceLength.Points[1] - drawnImage.ReferenceLength.Points[0]).Length;
                return levelLength > 0 && refLength > 0 && drawnImage.ReferenceLength.LengthMeters > 0;
            }
        }

        /// <summary>
        /// Angle of the horizontal line against the image x axis (y up), folded into (-π/2, π/2] so
        /// that a line drawn from right to left doesn't turn the world upside down.
        /// </summary>
        private double LevelAngle
        {
            get
            {
                var d = drawnImage.Level.Points[1] - drawnImage.Level.Points[0];
                var angle = Math.Atan2(-d.Y, d.X);
                if (angle > Math.PI / 2) angle -= Math.PI;
                if (angle <= -Math.PI / 2) angle += Math.PI;
                return angle;
            }
        }

        private double MetersPerPixel
        {
            get
            {
                var refLine = drawnImage.ReferenceLength;
                return refLine.LengthMeters / (refLine.Points[1] - refLine.Points[0]).Length;
            }
        }

        /// <summary>
        /// Image to world without the shift of the origin.
        /// </summary>
        private Vector ImageToUnshiftedWorld(Vector image, double angle, double metersPerPixel)
        {
            double x = image.X;
            double y = -image.Y;
            double cos = Math.Cos(-angle);
            double sin = Math.Sin(-angle);
            return metersPerPixel * new Vector(x * cos - y * sin, x * sin + y * cos);
        }

        private void GetTransform(out double angle, out double metersPerPixel, out Vector origin)
        {
            if (!CanConvertWorld)
            {
                throw new InvalidOperationException("The world coordinates need a complete crown, trunk, horizontal line and reference length!");
            }

            angle = LevelAngle;
            metersPerPixel = MetersPerPixel;
            var a = angle;
            var m = metersPerPixel;
            origin = drawnImage.Trunk.Points.Select(pt => ImageToUnshiftedWorld(pt, a, m)).OrderBy(pt => pt.Y).First();
        }

        internal Vector ImageToWorld(Vector image)
        {
            GetTransform(out var angle, out var metersPerPixel, out var origin);
            return ImageToUnshiftedWorld(image, angle, metersPerPixel) - origin;
        }

        internal Vector WorldToImage(Vector world)
        {
            GetTransform(out var angle, out var metersPerPixel, out var origin);
            return WorldToImage(world, angle, metersPerPixel, origin);
        }

        private static Vector WorldToImage(Vector world, double angle, double metersPerPixel, Vector origin)
        {
            var unshifted = (1 / metersPerPixel) * (world + origin);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return new Vector(unshifted.X * cos - unshifted.Y * sin, -(unshifted.X * sin + unshifted.Y * cos));
        }

        // The polygon forms work the transform out once for all their points.
        internal Polygon ImageToWorld(Polygon image)
        {
            GetTransform(out var angle, out var metersPerPixel, out var origin);
            return new Polygon(image.Points.Select(pt => ImageToUnshiftedWorld(pt, angle, metersPerPixel) - origin).ToList());
        }

        internal Polygon WorldToImage(Polygon world)
        {
            GetTransform(out var angle, out var metersPerPixel, out var origin);
            return new Polygon(world.Points.Select(pt => WorldToImage(pt, angle, metersPerPixel, origin)).ToList());
        }

        /// <summary>
        /// The strip as a world rectangle (four corners, top edge first) that reaches one image
        /// width beyond the picture on both sides, so clipping with it only cuts at its top and
        /// bottom.
        /// </summary>
        internal Polygon GetOversizedStripPolygon_World(Strip strip)
        {
            var w = drawnImage.Image.Width;
            var h = drawnImage.Image.Height;
            var cornersX = new[] { new Vector(0, 0), new Vector(w, 0), new Vector(w, h), new Vector(0, h) }.Select(ImageToWorld).Select(pt => pt.X).ToArray();
            var extra = cornersX.Max() - cornersX.Min();
            var left = cornersX.Min() - extra;
            var right = cornersX.Max() + extra;

            var bottom = strip.DistanceFromTreeBottom.Meters;
            var top = bottom + strip.Height.Meters;

            return new Polygon(new[] { new Vector(left, top), new Vector(right, top), new Vector(right, bottom), new Vector(left, bottom) }.ToList());
        }

        internal static Polygon GetOversizedStripPolygon_World(Polygon shape_World, double bottom, double top)
        {
            var extra = 1 + shape_World.Points.Select(pt => Math.Abs(pt.X)).DefaultIfEmpty(0).Max();
            return new Polygon(new[] { new Vector(-extra, top), new Vector(extra, top), new Vector(extra, bottom), new Vector(-extra, bottom) }.ToList());
        }
    }
}
