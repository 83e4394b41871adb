/*
 * Holds the four shapes drawn over an image (crown, trunk, level line and reference length) with
 * their colours and draw styles, and converts them to and from JSON keyed by shape name. The
 * static validators define when each shape is complete. AreAllShapesValid loads a saved state onto
 * a shared 2×2 placeholder bitmap, so checking a BiomechOutput needs no real image.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using WinImage = System.Drawing.Image;

namespace EldaRia
{
    internal class DrawnImage
    {
        public DrawnImage(WinImage image)
        {
            Image = image ?? throw new ArgumentNullException(nameof(image));

            // Only the reference line is a union and needs at least one point before it is drawn;
            // the other shapes need none.
            Crown = new CrownShape(ShapeNames.Crown, System.Drawing.Color.Red, DrawnShapeStyle.BezierPolygon, isUnion: false, minPointsToDraw: 0);
            Trunk = new TrunkShape(ShapeNames.Trunk, System.Drawing.Color.RoyalBlue, DrawnShapeStyle.Polygon, isUnion: false, minPointsToDraw: 0);
            Level = new DrawnShape(ShapeNames.Level, System.Drawing.Color.FromArgb(255, 189, 38), DrawnShapeStyle.Line, isUnion: false, minPointsToDraw: 0);

            ReferenceLength = new RefLengthShape(ShapeNames.Reference, System.Drawing.Color.Black, DrawnShapeStyle.Line, isUnion: true, minPointsToDraw: 1);

            this.AllShapes = new ReadOnlyCollection<DrawnShape>(new DrawnShape[] { this.Level, this.Crown, this.Trunk, this.ReferenceLength });
        }

        public WinImage Image { get; }
        public CrownShape Crown { get; }
        public TrunkShape Trunk { get; }
        public DrawnShape Level { get; }
        public RefLengthShape ReferenceLength { get; }

        public ReadOnlyCollection<DrawnShape> AllShapes { get; }

        /// <summary>
        /// The keys must match those written by ToJson.
        /// </summary>
        internal void LoadFrom(JObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            this.Crown.LoadFrom((JObject)obj["crown"]);
            this.Trunk.LoadFrom((JObject)obj["trunk"]);
            this.Level.LoadFrom((JObject)obj["level"]);
            this.ReferenceLength.LoadFrom((JObject)obj["referenceLength"]);
        }

        internal JObject ToJson()
        {
            var level = this.Level.ToJson();
            var crown = this.Crown.ToJson();
            var trunk = this.Trunk.ToJson();
            var refLen = this.ReferenceLength.ToJson();

            var result = new JObject(
                new JProperty("crown", crown),
                new JProperty("trunk", trunk),
                new JProperty("level", level),
                new JProperty("referenceLength", refLen));

            return result;
        }

        private static class ShapeNames
        {
            internal const string Level = "level";
            internal const string Reference = "reference";
            internal const string Crown = "crown";
            internal const string Trunk = "trunk";
        }


        /// <summary>
        /// A level line is valid only with exactly two points.
        /// </summary>
        internal const int ValidLevelPointCount = 2;

        /// <summary>
        /// Shared placeholder; it only gives the validation instance a non-null image.
        /// </summary>
        private static readonly System.Drawing.Bitmap ValidationImage = new System.Drawing.Bitmap(2, 2);

        /// <summary>
        /// Needs at least three points to enclose an area; a null shape or point list makes the
        /// lifted comparison false.
        /// </summary>
        internal static bool IsValidCrown(CrownShape crown)
        {
            return crown?.Points?.Count >= 3;
        }
        internal static bool IsValidTrunk(TrunkShape trunk)
        {
            return trunk?.Points?.Count >= 3;
        }
        internal static bool IsValidLevel(DrawnShape level)
        {
            return level?.Points?.Count == ValidLevelPointCount;
        }
        /// <summary>
        /// Needs exactly two endpoints and a set length.
        /// </summary>
        internal static bool IsValidRefLen(RefLengthShape refLen)
        {
            return refLen?.Points?.Count == 2 && refLen.IsLengthSet;
        }

        /// <summary>
        /// Despite the variable name, this reads ImageState and needs its "drawnImage" key; a
        /// missing output, state or key returns false.
        /// </summary>
        internal static bool AreAllShapesValid(BiomechOutput biomechOutput)
        {
            var userParameters = biomechOutput?.ImageState;
            if (userParameters == null || !userParameters.ContainsKey("drawnImage"))
            {
                return false;
            }

            var drawnImage = new DrawnImage(ValidationImage);
            drawnImage.LoadFrom((JObject)userParameters["drawnImage"]);

            return drawnImage.AreShapesValid;
        }

        internal bool AreShapesValid => IsValidCrown(Crown) &&
                                        IsValidTrunk(Trunk) &&
                                        IsValidLevel(Level) &&
                                        IsValidRefLen(ReferenceLength);
    }
}
