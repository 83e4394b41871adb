/*
 * Exercises BiomechForm's entry points on a 400×600 photo that MakePhoto generates fresh for each
 * test. The dialog tests go through RunDialog, which runs a steps lambda on the open form from a
 * timer and returns whatever the dialog call returned. Those lambdas copy what they see into
 * locals, and the asserts check the locals only after the dialog has closed. The CalculateOnly
 * tests compute with no UI and need only a parent Form. Results are read back through ImageState
 * JSON and the result objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EldaRia;
using EldaRia.EN1991;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.EldaRia.EldaRiaHarness;

namespace Tests.EldaRia
{
    /// <summary>
    /// The biomechanics dialog's jobs, run the way the viewer runs them: BiomechForm's Browse,
    /// ShowDialog and CalculateOnly on a photo made for the test.
    /// </summary>
    public class BiomechJobsTests
    {
        /// <summary>
        /// Searches every descendant of the control named "toolbar", so it finds buttons nested in
        /// panels. This toolbar "OK" is a different control from the form's okButton, and First
        /// throws if no button has the text.
        /// </summary>
        private static Button ToolbarButton(Control root, string text) =>
            Walk(Find<Control>(root, "toolbar")).OfType<Button>().First(b => b.Text == text);

        /// <summary>
        /// Expects drawnImage.&lt;shape&gt;.points to exist and to be an array.
        /// </summary>
        private static JArray ShapePoints(BiomechOutput output, string shape) => (JArray)output.ImageState["drawnImage"][shape]["points"];

        [Fact]
        public void Browse_LoadsThePhoto()
        {
            var photo = MakePhoto();

            // fileToOpen makes the dialog timer type the photo's path into the file dialog and
            // press Open. The steps then just confirm.
            var output = RunDialog(
                () => BiomechForm.BrowseImageAndShowDialog_CallFromUI(null, Convert, isEN1991: true),
                form => Find<Button>(form, "okButton").PerformClick(),
                fileToOpen: photo);

            Assert.Equal(Path.GetFileName(photo), output.ImageSource.FileName);
            using (var image = Image.FromStream(new MemoryStream(output.ImageSource.Bytes)))
            {
                // The 400×600 photo is within maxImageSide 1280, so the converted JPEG keeps its
                // size.
                Assert.Equal(new Size(400, 600), image.Size);
            }
            Assert.NotNull(output.WindowSettings["window"]);
            // A freshly browsed photo has no drawing, so no EN1991 result can be computed.
            Assert.Empty(ShapePoints(output, "crown"));
            Assert.Null(output.EN1991ImageResult);
        }

        [Fact]
        public void Dialog_DrawsAndEditsTheFourShapes()
        {
            var photo = MakePhoto();
            var state = State();
            // Removing the drawing makes the dialog start with no shapes, while the wind
            // parameters stay present so the result can be computed at the end.
            state.Remove("drawnImage");

            var output = RunDialog(
                () => BiomechForm.ShowDialog_CallFromUI(null, Output(photo, state), true, Convert),
                form =>
                {
                    var paint = Find<ZennorioPaintControl>(form);
                    var conv = paint.Conv;

                    // The crown is drawn with clicks, then edited: a drag moves a point, a right
                    // click deletes one, and a click inserts one. Clicking the first point again
                    // ends the shape.
                    ToolbarButton(form, "Crown").PerformClick();
                    Click(paint, conv, 100, 190);
                    Click(paint, conv, 200, 40);
                    Click(paint, conv, 300, 190);
                    Click(paint, conv, 250, 250);
                    Drag(paint, conv, 200, 40, 200, 60);                   // move the top
                    Click(paint, conv, 250, 250, MouseButtons.Right);       // delete a point
                    Click(paint, conv, 250, 255);                           // on the closing edge: insert
                    Click(paint, conv, 100, 190);                           // first point: finish

                    ToolbarButton(form, "Trunk").PerformClick();
                    // The trunk's four corners, closed by clicking the first corner again.
                    Click(paint, conv, 190, 560);
                    Click(paint, conv, 210, 560);
                    Click(paint, conv, 208, 300);
                    Click(paint, conv, 192, 300);
                    Click(paint, conv, 190, 560);

                    ToolbarButton(form, "Horizontal").PerformClick();
                    Click(paint, conv, 50, 560);
                    Click(paint, conv, 350, 560);
                    ToolbarButton(form, "OK").PerformClick();

                    ToolbarButton(form, "Reference").PerformClick();
                    Click(paint, conv, 50, 580);
                    Click(paint, conv, 250, 580);
                    // OK opens the NumberInputForm, which the dialog timer answers with
                    // RunDialog's default referenceLength "2". That is why 2.0 is expected below.
                    ToolbarButton(form, "OK").PerformClick();              // asks for the length

                    Find<Button>(form, "okButton").PerformClick();
                });

            var crown = ShapePoints(output, "crown");
            Assert.Equal(4, crown.Count);
            // The range around 60 allows for rounding in the image-to-client conversion, since
            // Mouse rounds client coordinates to whole pixels.
            Assert.InRange((double)crown[1]["y"], 58, 62);
            Assert.InRange((double)crown[3]["y"], 251, 259);
            Assert.Equal(4, ShapePoints(output, "trunk").Count);
            Assert.Equal(2, ShapePoints(output, "level").Count);
            Assert.Equal(2.0, (double)output.ImageState["drawnImage"]["referenceLength"]["length_m"]);
            Assert.True(output.AreAllShapesValid());
            Assert.NotNull(output.EN1991ImageResult);
        }

        [Fact]
        public void Dialog_TakesTheParameters()
        {
            var photo = MakePhoto();
            var state = State();
            ((JObject)state["userParameters"]).Remove("baseWindVelocity_mps");
            // The starting values are the opposite of what the asserts expect, so the test fails
            // if the steps never run.
            string missingBefore = null;
            bool missingShownAfter = true;

            // The viewer's reopen call without a converter (toSource left at null).
            var output = RunDialog(
                () => BiomechForm.ShowDialog_CallFromUI(null, Output(photo, state), true),
                form =>
                {
                    var missingLabel = Find<Label>(form, "missingNumberErrorLabel");
                    missingBefore = missingLabel.Text;
                    Find<TextBox>(form, "BaseWindVelocity").Text = "30";
                    // The assertion below expects index 3 to be stored as "III".
                    Find<ComboBox>(form, "TerrainCategory").SelectedIndex = 3;
                    Find<CheckBox>(form, "ManualDBH").Checked = true;
                    // The DBH box is only taken once ManualDBH is checked, and "25" comes back as
                    // 0.25 m.
                    Find<TextBox>(form, "DBH").Text = "25";
                    missingShownAfter = missingLabel.Visible;
                    Find<Button>(form, "okButton").PerformClick();
                });

            Assert.Equal("Missing: Basic wind velocity", missingBefore);
            Assert.False(missingShownAfter);
            var userParameters = output.ImageState["userParameters"];
            Assert.Equal(30.0, (double)userParameters["baseWindVelocity_mps"]);
            Assert.Equal("III", (string)userParameters["terrainCategory"]);
            Assert.Equal(0.25, (double)userParameters["dbh_m"], 6);
            Assert.NotNull(output.EN1991ImageResult);
        }

        [Fact]
        public void CalculateOnly_GivesTheUniformResult()
        {
            using (var parent = new Form())
            {
                // With isEN1991 false only UniformImageResult is filled.
                var output = BiomechForm.CalculateOnly(parent, Output(MakePhoto(), State()), isEN1991: false);

                var result = output.UniformImageResult;
                Assert.Null(output.EN1991ImageResult);
                // The drawn crown is a diamond with diagonals of 200 and 260 px, which gives 26000
                // px². At 0.01 m/px that is 2.6 m², the lower bound.
                Assert.InRange(result.TotalCrownArea.SquareMeters, 2.6, 5.2);
                // The crown spans y 60 to 320, so its middle is at y 190. That is 370 px above the
                // ground at y 560, or 3.7 m.
                Assert.InRange(result.CrownCenterHeight.Meters, 3, 4);
                // F = ½ · 1.20 kg/m³ · v² · cd · A with the rounded inputs.
                var force = 0.6 * 30 * 30 * 0.25 * Math.Round(result.TotalCrownArea.SquareMeters, 2);
                var formulas = result.Formulas.ToString();
                Assert.Contains(NumberFormatter.Format(Math.Round(force), 0) + " N", formulas);
                Assert.Contains(NumberFormatter.Format(1.2, 2) + " kg/m<sup>3</sup>", formulas);
                // Placeholder tokens must all have been replaced in the formula text.
                Assert.DoesNotContain("VALUE1", formulas);
                Assert.DoesNotContain("SYMBOL_", formulas);
            }
        }

        [Fact]
        public void CalculateOnly_GivesTheEN1991Result()
        {
            using (var parent = new Form())
            {
                var output = BiomechForm.CalculateOnly(parent, Output(MakePhoto(), State()), isEN1991: true);

                var result = output.EN1991ImageResult;
                // 5 m tree, terrain II (zmin 2 m): six strips and the combined one in front.
                Assert.Equal(7, result.Strips.Count);
                Assert.Equal(EN1991ImplStandard.CombinedStripName, result.Strips[0].Strip.Name);
                // The combined strip at index 0 is left out of the sum, so the separate strips
                // alone add up to the total torque.
                Assert.Equal(result.Strips.Skip(1).Sum(s => s.Strip.TotalTorque.NewtonMeters), result.TotalTorque.NewtonMeters, 6);
                // The trunk is a trapezoid 20 px wide at the bottom and 16 px at the top over 260
                // px. That is 4680 px², or 0.468 m².
                Assert.InRange(result.TotalTrunkArea.SquareMeters, 0.4, 0.55);
                Assert.InRange(result.TotalCrownArea.SquareMeters, 2.6, 5.2);
                Assert.True(result.TotalTorque.NewtonMeters > 0);
                var formulas = result.Strips[0].CalcBuilder.ToString();
                Assert.Contains("Terrain factor (Part #1)", formulas);
                Assert.Contains("Peak velocity pressure", formulas);
                Assert.DoesNotContain("NUM1", formulas);
                Assert.DoesNotContain("CHAPTER", formulas);
            }
        }

        [Fact]
        public void ImageJson_SavesAndLoadsBack()
        {
            using (var parent = new Form())
            {
                var output = BiomechForm.CalculateOnly(parent, Output(MakePhoto(), State()), isEN1991: true);

                // The image bytes are read with File.ReadAllBytes, and the JSON is passed through
                // a string so the load works on parsed text.
                var json = output.ToImageJSON(File.ReadAllBytes).ToString();
                var loaded = BiomechOutput.LoadFrom(JObject.Parse(json), null);

                Assert.Equal(output.EN1991ImageResult.TotalTorque.NewtonMeters, loaded.EN1991ImageResult.TotalTorque.NewtonMeters, 6);
                // The state must survive unchanged, and recalculating from the loaded output must
                // give the same torque.
                Assert.True(JToken.DeepEquals(output.ImageState, loaded.ImageState));
                var again = BiomechForm.CalculateOnly(parent, loaded, isEN1991: true);
                Assert.Equal(output.EN1991ImageResult.TotalTorque.NewtonMeters, again.EN1991ImageResult.TotalTorque.NewtonMeters, 6);
            }
        }

        [Fact]
        public void ExportDrawnImage_WritesThePhotoWithTheShapes()
        {
            var output = Output(MakePhoto(), State());

            using (var stream = new MemoryStream())
            {
                BiomechForm.ExportDrawnImage(stream, output);
                // The stream is rewound before Bitmap reads what ExportDrawnImage wrote.
                stream.Position = 0;
                using (var image = new Bitmap(stream))
                {
                    Assert.Equal(new Size(400, 600), image.Size);
                    // The trunk's left edge (x 190..192) is drawn in royal blue over the brown trunk.
                    var pixel = image.GetPixel(191, 430);
                    // At y 430 the trunk's left edge runs from x 190 at the ground to x 192 at y
                    // 300, so it passes through x 191. High blue with low red tells the line apart
                    // from the SaddleBrown fill.
                    Assert.True(pixel.B > 150 && pixel.R < 120, pixel.ToString());
                }
            }
        }

        [Fact]
        public void TooTallTree_ShowsTheCodesOwnMessage()
        {
            var captions = new List<string>();
            string helpText = null;

            // A 50 m reference makes the drawn tree 125 m tall.
            var output = RunDialog(
                () => BiomechForm.ShowDialog_CallFromUI(null, Output(MakePhoto(), State(refLength_m: 50)), true, Convert),
                form =>
                {
                    // The tree height shows as a toolbar label, found by its text prefix. With a
                    // 50 m reference over 200 px the scale is 0.25 m/px, and the tree's 500 px
                    // give 125 m.
                    helpText = Walk(Find<Control>(form, "toolbar")).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("The tree"));
                    Find<Button>(form, "okButton").PerformClick();
                },
                messageCaptions: captions);

            Assert.Equal("The tree must be lower than 90 m: " + NumberFormatter.Format(125, 2) + " m", helpText);
            // The dialog timer closes message boxes and collects their captions, which must
            // include "Error".
            Assert.Contains("Error", captions);
            Assert.Null(output.EN1991ImageResult);
        }

        [Fact]
        public void MissingReferenceLength_IsShownAndGivesNoResult()
        {
            string[] statusTexts = null;

            var output = RunDialog(
                () => BiomechForm.ShowDialog_CallFromUI(null, Output(MakePhoto(), State(refLength_m: null)), false, Convert),
                form =>
                {
                    // Labels are collected in toolbar order, one status per shape.
                    statusTexts = Walk(Find<Control>(form, "toolbar")).OfType<Label>().Where(l => l.Text == "OK" || l.Text == "Missing").Select(l => l.Text).ToArray();
                    Find<Button>(form, "okButton").PerformClick();
                });

            // The reference length is the fourth status, and its null length makes it "Missing".
            Assert.Equal(new[] { "OK", "OK", "OK", "Missing" }, statusTexts);
            Assert.Null(output.UniformImageResult);
        }

        [Fact]
        public void TreeNoTallerThanZmin_GetsOneStripWithoutCombinedPart()
        {
            var state = State();
            state["userParameters"]["terrainCategory"] = "IV";   // zmin 10 m, the tree is 5 m

            using (var parent = new Form())
            {
                var result = BiomechForm.CalculateOnly(parent, Output(MakePhoto(), state), isEN1991: true).EN1991ImageResult;

                // The single strip is named "#1", there is no combined strip in front, and the
                // strip's torque is the total torque.
                Assert.Single(result.Strips);
                Assert.Equal("#1", result.Strips[0].Strip.Name);
                Assert.Equal(result.Strips[0].Strip.TotalTorque, result.TotalTorque);
            }
        }
    }
}
