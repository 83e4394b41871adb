/*
 * Builds the editor that pairs a photo with drawn shapes and a side panel of parameters and
 * results for one of two wind models, chosen by SetModel. Image state comes in through
 * LoadImageStateFromJson_CallFromUI as drawing plus user parameters and goes out through
 * SaveImageStateToJsonObj_CallFromUI. loadedUserParameters carries keys across saves and image
 * changes, so values from the other model's panel are kept. Finished edits and tab switches
 * refresh the tilt and DBH measured on the drawing and the missing-value label. Opening the
 * calculations tab computes the active model's result, and leaving it clears that result. SetModel
 * must run before the window settings are loaded or saved, because the width key depends on the
 * model.
 */
using EldaRia.EN1991;
using EldaRia.Uniform;
using Newtonsoft.Json.Linq;
using PolygonLib;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;
using Zennorio.Translation3;

namespace EldaRia
{
    /// <summary>
    /// The content of BiomechForm: the photo with the drawn shapes (paint control and its toolbar)
    /// and, on the right, a "parameters" tab with the panel of the chosen model and a
    /// "calculations" tab with its result and formulas. The image state is the drawing plus the
    /// user parameters as JSON ("drawnImage", "userParameters").
    /// </summary>
    internal class BiomechControl : UserControl
    {
        /// <summary>
        /// Category under which this control's own texts are looked up in the translation
        /// dictionary.
        /// </summary>
        private const string TranslationCategory = "BiomechControl";
        private const string DrawnImageKey = "drawnImage";
        private const string UserParametersKey = "userParameters";
        /// <summary>
        /// JPEG quality handed to the encoder in ExportDrawnImage.
        /// </summary>
        private const int ExportJpegQuality = 90;

        private readonly ZennorioPaintControl paintControl;
        private readonly ZennorioPaintToolbar toolbar;
        private readonly Panel rightPanel;
        private readonly Splitter splitter;
        private readonly TabControl tabControl;
        private readonly TabPage parametersPage;
        private readonly TabPage calculationsPage;
        private readonly EN1991ParametersControl en1991ParametersControl;
        private readonly UniformParametersControl uniformParametersControl;
        private readonly Label missingNumberErrorLabel;
        private readonly EN1991CalculationsControl en1991CalculationsControl;
        private readonly RichTextBox uniformFormulasTextBox;
        private readonly Button changeImageButton;
        private readonly Button okButton;

        /// <summary>
        /// Null until Translations is set. ShowCalculations_CallFromUI and
        /// PaintControl_RefLengthFormInit read texts from it without a null check, so it must be
        /// set before they run.
        /// </summary>
        private TranslationDictionary _translations;
        /// <summary>
        /// True selects EN 1991 and false the uniform model; only SetModel writes it.
        /// </summary>
        private bool isEN1991;
        /// <summary>
        /// User parameters from the last load or image change. Saving starts from a deep copy of
        /// it, so keys written earlier by the now hidden panel survive.
        /// </summary>
        private JObject loadedUserParameters;
        /// <summary>
        /// Window settings as loaded, kept so that saving passes through the keys this control
        /// doesn't write itself.
        /// </summary>
        private JObject loadedWindowSettings;

        public BiomechControl()
        {
            paintControl = new ZennorioPaintControl { Dock = DockStyle.Fill, Name = "paintControl" };
            toolbar = new ZennorioPaintToolbar { Dock = DockStyle.Right, Width = 125, Name = "toolbar" };
            toolbar.PaintControl = paintControl;
            splitter = new Splitter { Dock = DockStyle.Right, Width = 4 };
            rightPanel = new Panel { Dock = DockStyle.Right, Width = 340, Name = "rightPanel" };

            en1991ParametersControl = new EN1991ParametersControl { Dock = DockStyle.Top };
            uniformParametersControl = new UniformParametersControl { Dock = DockStyle.Top };
            // Both panels report to one handler, which reads only the active panel, so a change in
            // the hidden panel simply recomputes the label for the visible one.
            en1991ParametersControl.ParametersChanged += UpdateMissingNumberErrorLabel_CallFromUI;
            uniformParametersControl.ParametersChanged += UpdateMissingNumberErrorLabel_CallFromUI;
            missingNumberErrorLabel = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.FromArgb(189, 0, 0), Padding = new Padding(3, 8, 3, 3), Name = "missingNumberErrorLabel" };

            parametersPage = new TabPage { Name = "parametersPage", Padding = new Padding(3) };
            // Controls added later are docked first, so the panel added last sits at the top and
            // the error label ends up below the one visible parameters panel.
            parametersPage.Controls.Add(missingNumberErrorLabel);
            parametersPage.Controls.Add(en1991ParametersControl);
            parametersPage.Controls.Add(uniformParametersControl);

            en1991CalculationsControl = new EN1991CalculationsControl { Dock = DockStyle.Fill };
            uniformFormulasTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window, Name = "uniformFormulasTextBox" };
            calculationsPage = new TabPage { Name = "calculationsPage", Padding = new Padding(3) };
            calculationsPage.Controls.Add(en1991CalculationsControl);
            // Both controls fill the page; SetModel keeps exactly one of them visible.
            calculationsPage.Controls.Add(uniformFormulasTextBox);

            tabControl = new TabControl { Dock = DockStyle.Fill, Name = "tabControl" };
            tabControl.TabPages.Add(parametersPage);
            tabControl.TabPages.Add(calculationsPage);
            // Switching tabs refreshes the measured values and shows or drops the calculations.
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            changeImageButton = new Button { AutoSize = true, Dock = DockStyle.Left, Name = "changeImageButton" };
            changeImageButton.Click += ChangeImageButton_Click;
            okButton = new Button { AutoSize = true, Dock = DockStyle.Right, Name = "okButton", Image = Images.Check_16, TextImageRelation = TextImageRelation.ImageBeforeText };
            okButton.Click += OkButton_Click;
            var buttonsPanel = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 4, 0, 0) };
            buttonsPanel.Controls.Add(changeImageButton);
            buttonsPanel.Controls.Add(okButton);

            rightPanel.Controls.Add(tabControl);
            // The buttons panel is added after the tab control, so it docks first at the bottom
            // and the tab control fills the space above it.
            rightPanel.Controls.Add(buttonsPanel);

            paintControl.CalculationsControl_CallFromUI = en1991CalculationsControl;
            // After each finished edit, the tilt, the DBH and the error label are recomputed.
            paintControl.EditingStopped += PaintControl_EditingStopped;
            // Lets this control supply translated texts for the reference-length input dialog
            // before the paint control shows it.
            paintControl.RefLengthFormInit += PaintControl_RefLengthFormInit;

            // Docking runs from the last added control to the first. From the right edge inward
            // this gives the right panel, then the splitter, then the toolbar, and the paint
            // control fills what remains.
            this.SuspendLayout();
            this.Controls.Add(paintControl);
            this.Controls.Add(toolbar);
            this.Controls.Add(splitter);
            this.Controls.Add(rightPanel);
            this.Name = "BiomechControl";
            this.Size = new Size(774, 551);
            this.ResumeLayout(false);

            // Starts in EN 1991 mode, so exactly one parameters panel and one result view are
            // visible before anything is loaded.
            SetModel(isEN1991: true);
        }

        public event EventHandler OkButtonClick;

        internal TranslationDictionary Translations
        {
            get => _translations;
            set
            {
                // A null value is rejected before any child is touched; the setter then pushes the
                // dictionary into the children and refreshes the error label, which needs it.
                _translations = value ?? throw new ArgumentNullException(nameof(value));
                toolbar.Translations = value;
                en1991ParametersControl.Translations = value;
                uniformParametersControl.Translations = value;
                parametersPage.Text = value[TranslationCategory, "Tab_Parameters"];
                calculationsPage.Text = value[TranslationCategory, "Tab_Calculations"];
                changeImageButton.Text = value[TranslationCategory, "ChangeImage"];
                okButton.Text = value["OK"];
                UpdateMissingNumberErrorLabel_CallFromUI();
            }
        }

        /// <summary>
        /// Converts an image file chosen inside the dialog ("change image").
        /// </summary>
        internal Func<string, ImageSource> ChangeImageConvert { get; set; }

        internal ImageSource ImageSource { get; private set; }

        private DrawnImage DrawnImage => paintControl.DrawnImage;

        /// <summary>
        /// Both panels are ParametersPanel, so loading, saving and missing-name checks all go
        /// through this single reference to the current model's panel.
        /// </summary>
        private ParametersPanel ActiveParametersPanel => isEN1991 ? (ParametersPanel)en1991ParametersControl : uniformParametersControl;

        // --- static helpers of BiomechForm ---

        internal static OpenFileDialog CreateOpenImageDialog(TranslationDictionary translations)
        {
            // The filter has a translated entry with common raster extensions, followed by an
            // entry matching every file.
            return new OpenFileDialog
            {
                Title = translations[TranslationCategory, "OpenImageTitle"],
                Filter = translations[TranslationCategory, "ImageFiles"] + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|*.*|*.*",
                CheckFileExists = true,
                Multiselect = false,
            };
        }

        internal static void ShowImageTooBigMessageBox(Form parentForm)
        {
            // These static helpers have no instance texts, so they read the form-wide translations
            // from BiomechForm.
            var translations = BiomechForm.Translations.CurrentAssemblyTranslations;
            MessageBox.Show(parentForm, translations[TranslationCategory, "ImageTooBigError"], translations["Error", true], MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        internal static void ShowImageSaveErrorMessageBox(Form parentForm)
        {
            var translations = BiomechForm.Translations.CurrentAssemblyTranslations;
            MessageBox.Show(parentForm, translations[TranslationCategory, "ImageSaveError"], translations["Error", true], MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        internal static JObject LoadUserParametersJObject(JObject imageState)
        {
            // A null state, a missing entry or an entry that isn't an object all give null.
            return imageState?[UserParametersKey] as JObject;
        }

        // --- loading and saving ---

        private void SetModel(bool isEN1991)
        {
            // Each model shows its own parameters panel and result view; the other pair is only
            // hidden, so its values are kept.
            this.isEN1991 = isEN1991;
            en1991ParametersControl.Visible = isEN1991;
            uniformParametersControl.Visible = !isEN1991;
            en1991CalculationsControl.Visible = isEN1991;
            uniformFormulasTextBox.Visible = !isEN1991;
        }

        /// <summary>
        /// Opens the image with no drawings and the parameters left as they are.
        /// </summary>
        internal void LoadImage_CallFromUI(bool isEN1991, ImageSource imageSource)
        {
            // No state is read here; the panel reloads from loadedUserParameters, so values kept
            // from an earlier load or image change reappear.
            SetModel(isEN1991);
            SetImage(imageSource, null);
            ActiveParametersPanel.LoadFrom(loadedUserParameters);
        }

        internal void LoadImageStateFromJson_CallFromUI(bool isEN1991, ImageSource imageSource, JObject imageState)
        {
            SetModel(isEN1991);
            // Stored before the image is set, so later saves and image changes start from these
            // parameters.
            loadedUserParameters = LoadUserParametersJObject(imageState);
            SetImage(imageSource, imageState?[DrawnImageKey] as JObject);
            ActiveParametersPanel.LoadFrom(loadedUserParameters);
            // Runs after SetImage, because tilt and DBH are measured on the new drawing.
            UpdateDrawnValues();
        }

        private void SetImage(ImageSource imageSource, JObject drawnImageState)
        {
            // A null source throws before any state changes. The new DrawnImage is fully built and
            // loaded before it replaces the old one.
            var drawnImage = new DrawnImage(ToWinImage(imageSource ?? throw new ArgumentNullException(nameof(imageSource))));
            if (drawnImageState != null)
            {
                drawnImage.LoadFrom(drawnImageState);
            }

            // The old bitmap is taken before the swap and disposed after it, so the paint control
            // never holds a disposed image.
            var oldImage = DrawnImage?.Image;
            this.ImageSource = imageSource;
            paintControl.DrawnImage = drawnImage;
            oldImage?.Dispose();
        }

        private static Image ToWinImage(ImageSource imageSource)
        {
            // A copy, so that the bitmap depends neither on the stream nor on the file.
            if (imageSource.Bytes != null && imageSource.Bytes.Length > 0)
            {
                using (var stream = new MemoryStream(imageSource.Bytes))
                using (var image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }

            using (var image = Image.FromFile(imageSource.FilePath))
            {
                return new Bitmap(image);
            }
        }

        internal JObject SaveImageStateToJsonObj_CallFromUI()
        {
            // Keys of the other model's panel are kept from the loaded state.
            var userParameters = (JObject)loadedUserParameters?.DeepClone() ?? new JObject();
            // The active panel writes its keys over the copy. For example, loaded keys {x, y} with
            // the active panel writing only y keep x unchanged.
            ActiveParametersPanel.SaveTo(userParameters);

            // With no DrawnImage, the drawnImage entry is written as a null value.
            return new JObject(
                new JProperty(DrawnImageKey, DrawnImage?.ToJson()),
                new JProperty(UserParametersKey, userParameters));
        }

        internal double? ExternalDragFactor_CallFromUI
        {
            set
            {
                // The drag factor goes to both panels, so it is already in place after a model
                // switch; the tree density below goes only to the EN 1991 panel.
                en1991ParametersControl.SetExternalDragFactor(value);
                uniformParametersControl.SetExternalDragFactor(value);
            }
        }

        internal Density? ExternalTreeDensity_CallFromUI
        {
            set => en1991ParametersControl.SetExternalTreeDensity(value);
        }

        internal void SetUniformMaximalWind_IfUnset(Speed maximalWind)
        {
            uniformParametersControl.SetMaximalWind_IfUnset(maximalWind);
        }

        internal void UpdateMissingNumberErrorLabel_CallFromUI()
        {
            var missing = ActiveParametersPanel.GetMissingNames();
            // For missing names a and b the text is the translated prefix followed by ": a, b".
            // Without translations the text stays empty, but visibility still follows whether
            // anything is missing.
            missingNumberErrorLabel.Text = missing.Any() && Translations != null
                ? Translations["CalculationsTab", "missingNameErrorPrefix"] + ": " + string.Join(", ", missing)
                : string.Empty;
            missingNumberErrorLabel.Visible = missing.Any();
        }

        /// <summary>
        /// Only the width of the right panel is kept, per model; the keys of the other model are
        /// passed through.
        /// </summary>
        internal JObject SaveWindowSettingsToJsonObj_CallFromUI()
        {
            // Starts from a copy of the loaded settings and removes the "window" key. Only the
            // current model's width is then written, so with the uniform model active at 350, a
            // loaded en1991PanelWidth of 400 is kept and uniformPanelWidth becomes 350.
            var result = (JObject)loadedWindowSettings?.DeepClone() ?? new JObject();
            result.Remove("window");
            result[PanelWidthKey] = rightPanel.Width;
            return result;
        }

        internal void LoadWindowSettingsFromJson(bool isEN1991, JObject obj)
        {
            // SetModel comes first so that PanelWidthKey names this model's key.
            SetModel(isEN1991);
            loadedWindowSettings = obj;
            var width = (int?)obj?[PanelWidthKey];
            // A lifted comparison with null is false, so a missing key or a width of zero or less
            // leaves the current width.
            if (width > 0)
            {
                rightPanel.Width = width.Value;
            }
        }

        private string PanelWidthKey => isEN1991 ? "en1991PanelWidth" : "uniformPanelWidth";

        // --- calculations ---

        internal bool HasInvalidTreeHeight(out Length invalidTreeHeight) => paintControl.HasInvalidTreeHeight(out invalidTreeHeight);

        private FormulaParameters NewFormulaParameters() => new FormulaParameters(ExplanationKind.Full, showTitle: true);

        /// <summary>
        /// Null while a shape or a value is missing, or while the tree is taller than the standard
        /// allows.
        /// </summary>
        internal EN1991Result CalculateEN1991Result()
        {
            // Refreshes the panel's drawn values as a side effect, even when the result below is
            // null.
            UpdateDrawnValues();
            if (DrawnImage == null || !paintControl.CanCalculateEN1991
                || !en1991ParametersControl.TryGetUserParameters(out var userParameters, out _))
            {
                return null;
            }

            var treeHeight = paintControl.GetTreeHeightInMeters();
            // Written as a negation so that NaN is also rejected along with zero and negative
            // heights.
            if (!(treeHeight > 0))
            {
                return null;
            }

            var p = new EN1991CalculationParameters(userParameters, DrawnImage, paintControl.Conv, treeHeight, NewFormulaParameters());
            // A new calculator is created per call from the current translations.
            return new EN1991ImplStandard(Translations).Calculate(p);
        }

        /// <summary>
        /// Null while a shape or a value is missing.
        /// </summary>
        internal UniformResult CalculateUniformResult()
        {
            // The uniform model needs only the tree-height shapes and a valid crown centre height,
            // not the EN 1991 checks or the tree-height limit.
            if (DrawnImage == null || !paintControl.CanCalculateTreeHeight
                || paintControl.HasInvalidCrownCenterHeight(out var crownCenterHeight)
                || !uniformParametersControl.TryGetUserParameters(out var userParameters, out _))
            {
                return null;
            }

            var p = new UniformCalculationParameters(userParameters, DrawnImage, paintControl.Conv, crownCenterHeight, NewFormulaParameters());
            return new UniformImpl(Translations).Calculate(p);
        }

        /// <summary>
        /// Tilt and DBH measured on the drawing, for the EN 1991 panel. The DBH is the trunk width
        /// at breast height (1.3 m above the tree bottom), along the horizontal.
        /// </summary>
        private void UpdateDrawnValues()
        {
            double? tilt = null;
            Length? dbh = null;
            // World coordinates are used only after CanCalculateEN1991 holds; otherwise both
            // values stay null and the panel is cleared.
            if (DrawnImage != null && paintControl.CanCalculateEN1991)
            {
                tilt = paintControl.GetTreeTiltAngleRad();

                var trunk_World = DrawnImage.Trunk.GetShapePolygon_World(paintControl.Conv);
                // World y is metres above the lowest trunk point, so this horizontal line lies at
                // breast height.
                var y = EN1991ImplStandard.WeightEstimationBreastHeightM;
                // The line runs from -far to +far, reaching 1 m past the trunk point farthest from
                // x = 0, so it crosses the whole trunk outline.
                var far = 1 + trunk_World.Points.Max(pt => Math.Abs(pt.X));
                var xs = trunk_World.GetLineSegmentsIntersectedBy(new Vector(-far, y), new Vector(far, y)).Select(i => i.Item1.X).ToArray();
                // At least two distinct crossings are needed, and the width spans the outermost
                // ones. For example, crossings at x = -0.21 and 0.19 give a DBH of 0.40 m.
                if (xs.Length >= 2 && xs.Max() > xs.Min())
                {
                    dbh = Length.FromMeters(xs.Max() - xs.Min());
                }
            }
            en1991ParametersControl.SetDrawnValues(tilt, dbh);
        }

        /// <summary>
        /// Leaving the calculations tab drops the result, so no strip stays shaded over a drawing
        /// that may change.
        /// </summary>
        private void ShowCalculations_CallFromUI(bool show)
        {
            // Leaving the tab turns off the strip highlight and clears the EN 1991 result.
            if (!show)
            {
                paintControl.HighlightCurrentStrip_CallFromUI = false;
                en1991CalculationsControl.SetResult_CallFromUI(null, null, Translations, null);
                return;
            }

            var noResultText = Translations[TranslationCategory, "CannotCalculate"];
            if (isEN1991)
            {
                // The highlight is turned on before calculating, so the paint control shades the
                // current strip on the repaint below.
                paintControl.HighlightCurrentStrip_CallFromUI = true;
                var result = CalculateEN1991Result();
                // The tree height is shown only together with a result.
                var treeHeight = result == null ? (Length?)null : Length.FromMeters(paintControl.GetTreeHeightInMeters());
                en1991CalculationsControl.SetResult_CallFromUI(result, treeHeight, Translations, noResultText);
            }
            else
            {
                var result = CalculateUniformResult();
                // Without a result, the translated notice is shown. Otherwise the crown area, the
                // crown centre height, a blank line and the formulas are built as HTML and turned
                // into RTF.
                uniformFormulasTextBox.Rtf = result == null
                    ? new RtfBuilder().AppendHtml(noResultText).ToString()
                    : new HtmlFormulaBuilder(Translations, "CalculationsTab")
                        .Raw(Translations["CalculationsTab", "CrownArea"] + ": " + NumberFormatter.ToAreaM2(result.TotalCrownArea, true)).NewLine()
                        .Raw(Translations["CalculationsTab", "CrownCenterHeight"] + ": " + NumberFormatter.ToHeightM(result.CrownCenterHeight)).NewLine().NewLine()
                        .Raw(result.Formulas.ToString()).ToRTF(1f);
            }
            // Repaints so that the strip highlight appears or disappears together with the result.
            paintControl.Invalidate();
        }

        // --- export ---

        /// <summary>
        /// Draws the shapes onto the image at its own size and writes it as JPEG.
        /// </summary>
        internal void ExportDrawnImage(Stream jpegStream)
        {
            // DrawnImage must already be set, because its image size is read next.
            if (jpegStream == null) throw new ArgumentNullException(nameof(jpegStream));

            var image = DrawnImage.Image;
            // An off-screen paint control sized to the image, so its client area matches the image
            // pixel for pixel and the shapes are drawn at full resolution.
            using (var exportControl = new ZennorioPaintControl { ClientSize = image.Size })
            using (var bitmap = new Bitmap(image.Width, image.Height))
            using (var g = Graphics.FromImage(bitmap))
            {
                // The export control gets the same DrawnImage object as the visible editor.
                exportControl.DrawnImage = DrawnImage;
                exportControl.DrawTo(g, bestQuality: true);

                // The encoder parameters are disposed once the bitmap has been saved.
                var encoderParameters = ImageSource.GetJpegEncoder(ExportJpegQuality, out var codecInfo);
                using (encoderParameters)
                {
                    bitmap.Save(jpegStream, codecInfo, encoderParameters);
                }
            }
        }

        // --- event handlers ---

        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                // An edit in progress is kept, as with the toolbar's OK.
                paintControl.StopEditing_CallFromUI(cancel: false);
                // Listeners are notified only after the edit has been committed.
                OkButtonClick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exc)
            {
                // Exceptions are forwarded to BiomechForm instead of escaping the event handler.
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The order matters: the drawn values and the label are refreshed before the
                // calculation reads them.
                UpdateDrawnValues();
                UpdateMissingNumberErrorLabel_CallFromUI();
                ShowCalculations_CallFromUI(tabControl.SelectedTab == calculationsPage);
            }
            catch (Exception exc)
            {
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        private void PaintControl_EditingStopped(DrawnShape shape)
        {
            try
            {
                // A finished edit can change the trunk, the level or the reference line, so the
                // measured values and the missing-value label are recomputed.
                UpdateDrawnValues();
                UpdateMissingNumberErrorLabel_CallFromUI();
            }
            catch (Exception exc)
            {
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        private void PaintControl_RefLengthFormInit(NumberInputForm form)
        {
            // Fills the dialog with this control's translated texts; Translations must be set by
            // now.
            form.Text = Translations[TranslationCategory, "ReferenceLengthTitle"];
            form.Prompt = Translations[TranslationCategory, "ReferenceLengthPrompt"];
            form.OkText = Translations["OK"];
            form.CancelText = Translations["Cancel"];
        }

        /// <summary>
        /// A new photo starts without drawings; the parameters stay.
        /// </summary>
        private void ChangeImageButton_Click(object sender, EventArgs e)
        {
            try
            {
                var parentForm = FindForm();
                var image = BiomechForm.BrowseImage_CallFromUI(parentForm, parentForm, ChangeImageConvert);
                // Null means the user cancelled, and nothing changes.
                if (image == null)
                {
                    return;
                }

                // The active panel's values are saved into loadedUserParameters before the swap,
                // because SetImage with no state discards all drawings.
                var userParameters = (JObject)loadedUserParameters?.DeepClone() ?? new JObject();
                ActiveParametersPanel.SaveTo(userParameters);
                loadedUserParameters = userParameters;
                SetImage(image, null);
                // When the calculations tab was open, this raises SelectedIndexChanged and drops
                // the result computed for the old photo.
                tabControl.SelectedTab = parametersPage;
            }
            catch (Exception exc)
            {
                BiomechForm.RaiseUnhandledException(exc);
            }
        }
    }
}
