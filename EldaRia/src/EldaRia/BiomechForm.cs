/*
 * Hosts a BiomechControl in a modal dialog and offers static entry points that each build a
 * short-lived form, load an image and any saved JSON state into its control, and turn the
 * control's state into a BiomechOutput. The browse path picks and converts an image file first and
 * then opens the dialog. The reopen path restores an earlier output's image, drawn state and
 * window settings. CalculateOnly and ExportDrawnImage reuse the same control without showing the
 * form, to recompute results or render a JPEG. Each path sets translations, then window settings,
 * then the image or its state, then the external overrides, before it shows, saves or calculates.
 * Exceptions in the form's own handlers are routed to the static UnhandledException event instead
 * of being thrown.
 */
using Zennorio.Translation3;
using Zennorio.Utils;
using EldaRia.EN1991;
using EldaRia.Uniform;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using UnitsNet;

namespace EldaRia
{
    public class BiomechForm : Form
    {
        /// <summary>
        /// Built once for the type from the embedded CSV; every dialog reads
        /// CurrentAssemblyTranslations from it when it is created.
        /// </summary>
        public static AssemblyTranslations Translations { get; } = LoadEmbeddedTranslations();

        public BiomechForm()
        {
            InitializeComponent();

            // OK only closes the form; the tree-height check then runs in OnFormClosing.
            biomechControl.OkButtonClick += BiomechControl_OkButtonClick;
        }

        /// <summary>
        /// Returns null when the user cancels the file dialog or the image is rejected. Otherwise
        /// the dialog opens with no previous image state, so the control does a fresh image load.
        /// The same toSource also converts any image the user picks later inside the dialog.
        /// </summary>
        public static BiomechOutput BrowseImageAndShowDialog_CallFromUI(Form parentForm, Func<string, ImageSource> toSource, bool isEN1991, JObject windowSettings = null, double? dragFactor = null, Density? treeDensity = null, Speed? initialUniformMaximalWind = null, string windowTitleSuffix = null)
        {
            if (toSource == null) throw new ArgumentNullException(nameof(toSource));

            // No owner is passed for the file dialog itself, while parentForm still owns the error
            // message boxes.
            var image = BrowseImage_CallFromUI(parentForm, null, toSource);
            if (image == null)
            {
                return null;
            }

            return ShowDialog_CallFromUI(parentForm, toSource, isEN1991, image, null, windowSettings, dragFactor, treeDensity, initialUniformMaximalWind, windowTitleSuffix);
        }

        /// <summary>
        /// Lets the user pick an image file (the file dialog owned by dialogOwner) and converts it with
        /// toSource. Returns null when the file dialog is cancelled, or when the image is too big or
        /// cannot be saved (the user has been told). Any other conversion failure propagates.
        /// </summary>
        internal static ImageSource BrowseImage_CallFromUI(Form parentForm, IWin32Window dialogOwner, Func<string, ImageSource> toSource)
        {
            string filename;
            using (var dlg = BiomechControl.CreateOpenImageDialog(Translations.CurrentAssemblyTranslations))
            {
                if (dlg.ShowDialog(dialogOwner) != DialogResult.OK)
                {
                    return null;
                }

                filename = dlg.FileName;
            }

            ImageSource image;
            try
            {
                // A null from the delegate becomes an exception, so it passes through the catch
                // clauses below like any other conversion failure.
                image = toSource(filename) ?? throw new Exception("Delegate \"toSource\" returned null!");
            }
            catch (ImageSource.ImageTooBigException exc)
            {
                ZennorioUtils.RaiseSilentErrorLog("Image too big!", exc);
                BiomechControl.ShowImageTooBigMessageBox(parentForm);
                return null;
            }
            catch (Exception exc) when (ImageSource.IsImageSaveException(exc))
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to save image!", exc);
                BiomechControl.ShowImageSaveErrorMessageBox(parentForm);
                return null;
            }

            return image;
        }

        /// <summary>
        /// Reopens the dialog for an existing output. When toSource is null,
        /// ImageSource.FromFilePath converts any new image the user picks.
        /// </summary>
        public static BiomechOutput ShowDialog_CallFromUI(Form parentForm, BiomechOutput lastOutput, bool isEN1991, Func<string, ImageSource> toSource = null, double? dragFactor = null, Density? treeDensity = null, Speed? initialUniformMaximalWind = null, string windowTitleSuffix = null)
        {
            if (lastOutput == null) throw new ArgumentNullException(nameof(lastOutput));

            return ShowDialog_CallFromUI(parentForm, toSource ?? ImageSource.FromFilePath, isEN1991, lastOutput.ImageSource, lastOutput.ImageState, lastOutput.WindowSettings, dragFactor, treeDensity, initialUniformMaximalWind, windowTitleSuffix);
        }


        /// <summary>
        /// Core dialog routine. The DialogResult of ShowDialog is ignored, so closing the window
        /// any way still produces an output from the control's current state. Only the result for
        /// the chosen model is calculated; the other stays null.
        /// </summary>
        private static BiomechOutput ShowDialog_CallFromUI(Form parentForm, Func<string, ImageSource> changeImageConvert, bool isEN1991, ImageSource imageSource, JObject imageState, JObject windowSettings, double? dragFactor, Density? treeDensity, Speed? initialUniformMaximalWind, string windowTitleSuffix)
        {
            if (imageSource == null) throw new ArgumentNullException(nameof(imageSource));
            if (changeImageConvert == null) throw new ArgumentNullException(nameof(changeImageConvert));

            using (var form = new BiomechForm())
            {
                var translations = Translations.CurrentAssemblyTranslations;
                // The suffix is appended with no separator, and a whitespace-only suffix is
                // dropped.
                form.Text = translations["FormTitle", true] + (!string.IsNullOrWhiteSpace(windowTitleSuffix) ? windowTitleSuffix : string.Empty);
                form.biomechControl.Translations = translations;

                form.biomechControl.ChangeImageConvert = changeImageConvert;

                form.Owner = parentForm;
                form.StartPosition = FormStartPosition.CenterParent;

                // Settings must be applied before the form is shown. Saved settings without a
                // "window" key still fall back to the default size inside the loader.
                if (windowSettings != null)
                {
                    form.LoadWindowSettingsFromJson_CallBeforeFormLoad(isEN1991, windowSettings);
                }
                else
                {
                    form.SetDefaultFormSize();
                }

                // Without saved state the image is loaded fresh; with it, the drawn shapes and
                // parameters are restored on top of the image.
                if (imageState == null)
                {
                    form.biomechControl.LoadImage_CallFromUI(isEN1991, imageSource);
                }
                else
                {
                    form.biomechControl.LoadImageStateFromJson_CallFromUI(isEN1991, imageSource, imageState);
                }

                form.biomechControl.ExternalDragFactor_CallFromUI = dragFactor;
                form.biomechControl.ExternalTreeDensity_CallFromUI = treeDensity;

                // The initial maximal wind is passed only for the uniform model.
                if (!isEN1991 && initialUniformMaximalWind != null)
                {
                    form.biomechControl.SetUniformMaximalWind_IfUnset(initialUniformMaximalWind.Value);
                }

                // Runs after all inputs and overrides are set, so the label reflects the external
                // values too.
                form.biomechControl.UpdateMissingNumberErrorLabel_CallFromUI();

                form.ShowDialog(parentForm);

                // Read after the dialog closes but before the using block disposes the form and
                // its control.
                var imageStateObj = form.biomechControl.SaveImageStateToJsonObj_CallFromUI();
                var windowSettingsObj = form.SaveWindowSettingsToJsonObj_CallFromUI();

                EN1991Result en1991ImageResult = isEN1991 ? form.biomechControl.CalculateEN1991Result() : null;
                UniformResult uniformImageResult = isEN1991 ? null : form.biomechControl.CalculateUniformResult();

                // checkWindowSettings is true here: a dialog run must yield window settings, and
                // From throws if they are null.
                var result = BiomechOutput.From(form.biomechControl.ImageSource, imageStateObj, en1991ImageResult, uniformImageResult, windowSettingsObj, checkWindowSettings: true);
                return result;
            }
        }

        /// <summary>
        /// Recomputes results for lastOutput with the form only as a host for the control; it is
        /// never shown. Window settings are copied unchanged from lastOutput, which may lack them,
        /// hence checkWindowSettings is false. Unlike the dialog path, lastOutput.ImageState is
        /// always restored through the state loader and never through a fresh image load.
        /// </summary>
        public static BiomechOutput CalculateOnly(Form parentForm, BiomechOutput lastOutput, bool isEN1991, double? dragFactor = null, Density? treeDensity = null, Speed? initialUniformMaximalWind = null)
        {
            if (parentForm == null) throw new ArgumentNullException(nameof(parentForm));
            if (lastOutput == null) throw new ArgumentNullException(nameof(lastOutput));

            using (var form = new BiomechForm())
            {
                form.Owner = parentForm;
                form.biomechControl.Translations = Translations.CurrentAssemblyTranslations;

                form.biomechControl.LoadImageStateFromJson_CallFromUI(isEN1991, lastOutput.ImageSource, lastOutput.ImageState);

                form.biomechControl.ExternalDragFactor_CallFromUI = dragFactor;
                form.biomechControl.ExternalTreeDensity_CallFromUI = treeDensity;

                if (!isEN1991 && initialUniformMaximalWind != null)
                {
                    form.biomechControl.SetUniformMaximalWind_IfUnset(initialUniformMaximalWind.Value);
                }

                JObject imageStateObj = form.biomechControl.SaveImageStateToJsonObj_CallFromUI();

                EN1991Result en1991ImageResult = isEN1991 ? form.biomechControl.CalculateEN1991Result() : null;
                UniformResult uniformImageResult = isEN1991 ? null : form.biomechControl.CalculateUniformResult();

                // lastOutput.ImageSource is reused because the image cannot change without the
                // dialog.
                var result = BiomechOutput.From(lastOutput.ImageSource, imageStateObj, en1991ImageResult, uniformImageResult, lastOutput.WindowSettings, checkWindowSettings: false);
                return result;
            }
        }

        /// <summary>
        /// Renders the saved drawing into jpegStream through a hidden form, always loading with
        /// isEN1991 set to true. A null lastOutput fails when its members are read.
        /// </summary>
        public static void ExportDrawnImage(Stream jpegStream, BiomechOutput lastOutput)
        {
            using (var form = new BiomechForm())
            {
                form.biomechControl.Translations = Translations.CurrentAssemblyTranslations;

                form.biomechControl.LoadImageStateFromJson_CallFromUI(isEN1991: true, lastOutput.ImageSource, lastOutput.ImageState);
                form.biomechControl.ExportDrawnImage(jpegStream);
            }
        }

        /// <summary>
        /// Adds the form's own position and size under "window", replacing any "window" key the
        /// control wrote.
        /// </summary>
        private JObject SaveWindowSettingsToJsonObj_CallFromUI()
        {
            var result = biomechControl.SaveWindowSettingsToJsonObj_CallFromUI();

            var windowStatus = WindowStatus.From(this);
            result["window"] = windowStatus.ToJSON();

            return result;
        }

        /// <summary>
        /// The screen comes from Owner, so Owner must be set before this call, as the dialog
        /// routine does.
        /// </summary>
        private void LoadWindowSettingsFromJson_CallBeforeFormLoad(bool isEN1991, JObject obj)
        {
            if (obj.ContainsKey("window"))
            {
                var windowStatus = WindowStatus.Parse((JObject)obj["window"]);

                var screen = Screen.FromControl(this.Owner);

                windowStatus.ApplyToBeforeFormLoad(this, screen);
            }
            else
            {
                SetDefaultFormSize();
            }

            biomechControl.LoadWindowSettingsFromJson(isEN1991, obj);
        }

        /// <summary>
        /// Makes a square of 80% of the primary screen's working-area height, but never smaller
        /// than the current form height. Example: working area 1040 px high and Height 600 gives
        /// round(832) = 832, so the size is 832 × 832.
        /// </summary>
        private void SetDefaultFormSize()
        {
            var initialHeight = this.Height;
            var initialClientSize = Math.Max((int)Math.Round(Screen.PrimaryScreen.WorkingArea.Height * 0.80), initialHeight);

            WindowStatus.SetInitialBounds(this, new System.Drawing.Size(initialClientSize, initialClientSize));
        }

        private static AssemblyTranslations LoadEmbeddedTranslations()
        {
            return AssemblyTranslations.FromEmbeddedTranslations(typeof(BiomechForm).Assembly, "EldaRia.translations.csv", OnLanguageChanged);
        }

        /// <summary>
        /// Empty callback: a language change refreshes nothing in open forms.
        /// </summary>
        private static void OnLanguageChanged(TranslationDictionary translations)
        {
        }

        /// <summary>
        /// Subscribers receive the exception together with the source file, member and line of the
        /// reporting call.
        /// </summary>
        public static event Action<(Exception Exception, string File, string Member, int Line)> UnhandledException;

        /// <summary>
        /// The caller-info attributes fill in the location of the call, so callers pass only the
        /// exception. Null is ignored.
        /// </summary>
        internal static void RaiseUnhandledException(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (exception == null) return;

            try
            {
                UnhandledException?.Invoke((exception, file, member, line));
            }
            catch (Exception exc) // catch anything to not propagate it from unstable event emitting context
            {
                // Breaks only when a debugger is attached, then logs silently, so a failing
                // subscriber never throws out of this method.
                if (Debugger.IsAttached) Debugger.Break();
                ZennorioUtils.RaiseSilentErrorLog("Failed to raise BiomechForm.UnhandledException!", exc);
            }
        }

        /// <summary>
        /// Keeps exceptions from Close out of the WinForms message loop by reporting them through
        /// the event.
        /// </summary>
        private void BiomechControl_OkButtonClick(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception exc)
            {
                RaiseUnhandledException(exc);
            }
        }

        /// <summary>
        /// The base runs first so FormClosing subscribers see the event first. An invalid tree
        /// height only produces a warning box: this override does not set e.Cancel, so the form
        /// still closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                base.OnFormClosing(e);

                if (this.biomechControl.HasInvalidTreeHeight(out var invalidTreeHeight))
                {
                    var invalidTreeHeightStr = NumberFormatter.ToHeightM(invalidTreeHeight);

                    var messageText = this.biomechControl.Translations["Toolbar_Right", "InvalidTreeHeightError", true];
                    MessageBox.Show(this, messageText + ": " + invalidTreeHeightStr, this.biomechControl.Translations["Error", true], MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception exc)
            {
                RaiseUnhandledException(exc);
            }
        }

        private IContainer components;
        private BiomechControl biomechControl;

        /// <summary>
        /// Disposes the designer container when present; the base Dispose then releases the form
        /// and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The control fills the client area inside a 5 px padding. The designer title is replaced
        /// at runtime by the dialog routine.
        /// </summary>
        private void InitializeComponent()
        {
            this.biomechControl = new EldaRia.BiomechControl();
            this.SuspendLayout();
            // 
            // biomechControl
            // 
            this.biomechControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.biomechControl.Location = new System.Drawing.Point(5, 5);
            this.biomechControl.Margin = new System.Windows.Forms.Padding(0);
            this.biomechControl.Name = "biomechControl";
            this.biomechControl.Size = new System.Drawing.Size(774, 551);
            this.biomechControl.TabIndex = 1;
            // 
            // BiomechForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.biomechControl);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(550, 550);
            this.Name = "BiomechForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Zennorio Biomechanics";
            this.ResumeLayout(false);

        }
    }
}
