using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EldaRia;
using Newtonsoft.Json.Linq;
using PolygonLib;

namespace Tests.EldaRia
{
    /// <summary>
    /// A photo made for the tests (400×600: sky, a green crown, a brown trunk, a 2 m stick on the
    /// ground), a drawing of it as the dialog saves one, and a driver that works the modal dialog
    /// from a timer like a user with the mouse.
    /// </summary>
    internal static class EldaRiaHarness
    {
        internal static string MakePhoto()
        {
            // In a folder of their own, not among the files of the temp folder that file dialogs may open.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldaria-photos")).FullName, "eldaria-tree-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(400, 600))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.LightSkyBlue);
                g.FillRectangle(Brushes.OliveDrab, 0, 560, 400, 40);
                g.FillRectangle(Brushes.SaddleBrown, 190, 300, 20, 260);
                g.FillEllipse(Brushes.ForestGreen, 100, 60, 200, 260);
                g.FillRectangle(Brushes.Black, 50, 578, 200, 4);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        internal static ImageSource Convert(string path) => ImageSource.ToPreparedJpegBytes(path, maxImageSide: 1280, quality: 90);

        private static JArray Points(params double[] xy) =>
            new JArray(Enumerable.Range(0, xy.Length / 2).Select(i => new JObject(new JProperty("x", xy[2 * i]), new JProperty("y", xy[2 * i + 1]))));

        /// <summary>
        /// Level along the ground, the stick as reference (200 px = refLength_m), a trunk 20 px wide
        /// from the ground (y 560) and a crown up to y 60: with 2 m that is 0.01 m/px and a 5 m tree.
        /// </summary>
        internal static JObject State(double? refLength_m = 2)
        {
            return new JObject(
                new JProperty("drawnImage", new JObject(
                    new JProperty("crown", new JObject(new JProperty("points", Points(100, 190, 200, 60, 300, 190, 200, 320)))),
                    new JProperty("trunk", new JObject(new JProperty("points", Points(190, 560, 210, 560, 208, 300, 192, 300)))),
                    new JProperty("level", new JObject(new JProperty("points", Points(50, 560, 350, 560)))),
                    new JProperty("referenceLength", new JObject(new JProperty("points", Points(50, 580, 250, 580)), new JProperty("length_m", refLength_m)))
                )),
                new JProperty("userParameters", new JObject(
                    new JProperty("baseWindVelocity_mps", 25.0),
                    new JProperty("terrainCategory", "II"),
                    new JProperty("dragFactor", 0.25),
                    new JProperty("treeDensity_kgm3", 800.0),
                    new JProperty("maximalWind_mps", 30.0))));
        }

        internal static BiomechOutput Output(string photo, JObject state) =>
            BiomechOutput.LoadFrom(new JObject(
                new JProperty("imageFileName", "tree.jpg"),
                new JProperty("imageBase64", System.Convert.ToBase64String(Convert(photo).Bytes)),
                new JProperty("guiParameters", state)), null);

        internal static T Find<T>(Control root, string name = null) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c is T t && (name == null || c.Name == name) ? t : Find<T>(c, name)).FirstOrDefault(c => c != null);

        internal static System.Collections.Generic.IEnumerable<Control> Walk(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Walk(c)));

        internal static void Mouse(Control control, string what, Vector client, MouseButtons button = MouseButtons.Left)
        {
            var args = new MouseEventArgs(button, 1, (int)Math.Round(client.X), (int)Math.Round(client.Y), 0);
            typeof(Control).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        /// <summary>
        /// A click at image coordinates on the paint control.
        /// </summary>
        internal static void Click(Control paintControl, CoordConverter conv, double x, double y, MouseButtons button = MouseButtons.Left)
        {
            var client = conv.ImageToClient(x, y);
            Mouse(paintControl, "Move", client);
            Mouse(paintControl, "Down", client, button);
            Mouse(paintControl, "Up", client, button);
        }

        internal static void Drag(Control paintControl, CoordConverter conv, double x1, double y1, double x2, double y2)
        {
            Mouse(paintControl, "Down", conv.ImageToClient(x1, y1));
            Mouse(paintControl, "Move", conv.ImageToClient(x2, y2));
            Mouse(paintControl, "Up", conv.ImageToClient(x2, y2));
        }

        /// <summary>
        /// Runs showDialog while a timer acts as the user: it answers the reference length dialog
        /// with referenceLength, closes message boxes (their captions are collected), and once the
        /// biomechanics form is up runs steps on it. An open file dialog is given fileToOpen.
        /// </summary>
        internal static T RunDialog<T>(Func<T> showDialog, Action<BiomechForm> steps, string referenceLength = "2", System.Collections.Generic.List<string> messageCaptions = null, string fileToOpen = null)
        {
            bool done = false;
            // Two timers: a timer does not fire again while its own handler runs, and the steps
            // open modal dialogs that the other timer must answer.
            using (var dialogTimer = new Timer { Interval = 100 })
            using (var stepTimer = new Timer { Interval = 200 })
            {
                dialogTimer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (form is NumberInputForm numberForm && numberForm.Visible)
                        {
                            Find<TextBox>(numberForm, "valueTextBox").Text = referenceLength;
                            Find<Button>(numberForm, "okButton").PerformClick();
                            return;
                        }
                        if (fileToOpen != null && form.Visible && Walk(form).OfType<Button>().Any(b => b.Text == "Open"))
                        {
                            // Mono's own file dialog: the file name box and its "Open" button.
                            Walk(form).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = fileToOpen;
                            Walk(form).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                            return;
                        }
                        if (form.GetType().Name.Contains("MessageBox") && form.Visible)
                        {
                            messageCaptions?.Add(form.Text);
                            form.Close();
                            return;
                        }
                    }
                };
                stepTimer.Tick += (s, e) =>
                {
                    var biomechForm = Application.OpenForms.OfType<BiomechForm>().FirstOrDefault();
                    if (biomechForm != null && biomechForm.Visible && !done)
                    {
                        done = true;
                        steps(biomechForm);
                    }
                };
                dialogTimer.Start();
                stepTimer.Start();
                // Mono's file dialog opens in its last folder and makes thumbnails of the images there on a
                // thread that ends the process if the dialog closes under it: open it (and leave it) in an empty folder.
                var emptyFolder = fileToOpen == null ? null : Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldaria-open-" + Guid.NewGuid().ToString("N"))).FullName;
                SetLastFolder(emptyFolder);
                try { return showDialog(); }
                finally { SetLastFolder(emptyFolder); }
            }
        }

        private static void SetLastFolder(string folder)
        {
            if (folder != null)
                typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", folder });
        }
    }
}
