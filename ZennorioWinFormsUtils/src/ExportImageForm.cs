/*
 * Implements a modal dialog where the user picks the export size of an image: the original pixel
 * size and dpi, or a custom size with a dpi, typed in pixels or in cm or inches. The caller sets
 * OriginalImageSizePx, and optionally the other public properties and SetCustomSizeLimits, before
 * the form loads, then reads FinalImageDimensions after OK. The custom size is held in pixels in
 * _customImageSizePx. The numeric controls only show that size converted to the current unit at
 * the current dpi. Each user edit goes back through ConvertToPx, gets the other side from the
 * aspect ratio, is clamped by ToClampedSize, and is written back to the controls. While code
 * writes a control, that control's change handler is detached so the write does not start another
 * update.
 */
using System;
using System.IO;
using System.Windows.Forms;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Zennorio.Utils;

namespace Zennorio.WinForms.Utils
{
    public partial class ExportImageForm : Form
    {
        /// <summary>
        /// Builds the controls with the designer values: custom size checked, 2500 x 2000 px, 300
        /// dpi. At this point the custom radio button is checked and ShowCustomSizeInPixels is
        /// true, so ConvertToUnits returns pixels unchanged. UseDefaultSizeLimits therefore runs
        /// without OriginalImageSizePx being set.
        /// </summary>
        public ExportImageForm()
        {
            InitializeComponent();
            this.StartPosition = FormStartPosition.CenterParent;
            UseDefaultSizeLimits();

            OnValidityChanged(true); // do that because the first time, the form might not be loaded
        }

        /// <summary>
        /// Runs after the caller has set the public properties. It loads the texts, fills the two
        /// unit combo boxes, picks the unit in them, and then pushes every value into the controls.
        /// </summary>
        private void ExportImageForm_Load(object sender, EventArgs e)
        {
            try
            {
                // From here on, the UseCustomImageSize setter leaves its handler attached, so
                // setting that property refreshes the controls.
                this.isFormLoaded = true;

                LoadTranslations();

                // The unit handlers are detached so that filling the combo boxes does not run
                // UpdateWidthHeightDpi before a unit is selected.
                widthComboBox.SelectedIndexChanged -= widthComboBox_SelectedIndexChanged;
                heightComboBox.SelectedIndexChanged -= heightComboBox_SelectedIndexChanged;
                {
                    FillWidthHeightComboBox(widthComboBox);
                    FillWidthHeightComboBox(heightComboBox);
                }
                widthComboBox.SelectedIndexChanged += widthComboBox_SelectedIndexChanged;
                heightComboBox.SelectedIndexChanged += heightComboBox_SelectedIndexChanged;

                // Index 0 (px) is selected when ShowCustomSizeInPixels is true. In original-size
                // mode, UpdateWidthHeightDpi then forces px anyway.
                this.UnitsComboBoxIndicatesPixels = this.ShowCustomSizeInPixels;
                // In custom mode this reads CustomImageSizePx, which throws
                // InvalidOperationException if OriginalImageSizePx is still empty. The exception
                // is passed to RaiseUnhandledException.
                UpdateWidthHeightDpi();
                UpdatePrintSize();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Size.Empty means "not set". The custom size getter and setter throw until a real size is
        /// assigned.
        /// </summary>
        public System.Drawing.Size OriginalImageSizePx { get; set; } = System.Drawing.Size.Empty;
        /// <summary>
        /// Width over height, as a double: 1920 x 1080 gives 1.7778.
        /// </summary>
        private double OriginalImageAspectRatio => (double)this.OriginalImageSizePx.Width / this.OriginalImageSizePx.Height;

        public const int DefaultDPI_OriginalSize = 96;
        /// <summary>
        /// Reported as the dpi in original-size mode. The dpi control is then locked to this value.
        /// </summary>
        public int OriginalImageDpi { get; set; } = DefaultDPI_OriginalSize;

        public const int DefaultDPI_CustomSize = 300;
        public int CustomImageDPI { get; set; } = DefaultDPI_CustomSize;

        public const int DefaultCustomWidth = 2500;
        public const int DefaultCustomHeight = 2000;
        /// <summary>
        /// 2500 / 2000 = 1.25. It is used only to derive default height limits from width limits,
        /// not to set the custom size.
        /// </summary>
        private const float DefaultAspectRatio = ((float)DefaultCustomWidth) / ((float)DefaultCustomHeight);

        private bool isFixedAspectRatio = true;
        /// <summary>
        /// The setter also records that it was called, because SetCustomSizeLimits refuses to run
        /// before that.
        /// </summary>
        public bool IsFixedAspectRatio
        {
            get => this.isFixedAspectRatio;
            set
            {
                this.isFixedAspectRatio = value;
                this.wasIsFixedAspectRatioSet = true;
            }
        }

        private bool wasIsFixedAspectRatioSet = false;

        public const bool DefaultUseCustomSize = true;
        /// <summary>
        /// Reads the radio button itself, so it defaults to the designer's checked custom button.
        /// </summary>
        public bool UseCustomImageSize
        {
            get => this.customSizeRadioButton.Checked;
            set
            {
                // Before Load the handler is detached, so setting this early does not run
                // UpdateWidthHeightDpi before the combo boxes are filled. After Load the handler
                // runs and refreshes the controls.
                if (!isFormLoaded)
                    this.customSizeRadioButton.CheckedChanged -= customSizeRadioButton_CheckedChanged;
                // Checking the original button unchecks the custom one, because both share the
                // same parent panel. The custom button's CheckedChanged therefore fires for either
                // value.
                if (value)
                    this.customSizeRadioButton.Checked = true;
                else
                    this.originalSizeRadioButton.Checked = true;
                if (!isFormLoaded)
                    this.customSizeRadioButton.CheckedChanged += customSizeRadioButton_CheckedChanged;
            }
        }
        /// <summary>
        /// Fires both when the custom button becomes checked and when it becomes unchecked. Either
        /// way the enabled state, ranges and values are rebuilt.
        /// </summary>
        private void customSizeRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateWidthHeightDpi();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Custom export size in pixels, whatever unit is shown. Size.Empty means no size has been
        /// chosen yet.
        /// </summary>
        private Size _customImageSizePx = Size.Empty;
        public Size CustomImageSizePx
        {
            get
            {
                // Lazily creates a default: height 2000 and width from the original ratio. For a
                // 1920 x 1080 original, that gives round(2000 * 1.7778) = 3556, so 3556 x 2000.
                // The value is not clamped here; FinalImageDimensions clamps it.
                if (this.OriginalImageSizePx == Size.Empty)
                    throw new InvalidOperationException($"Must set {nameof(OriginalImageSizePx)} before getting this property!");
                if (this._customImageSizePx == Size.Empty)
                {
                    int w = (int)Math.Round(DefaultCustomHeight * this.OriginalImageAspectRatio);
                    this._customImageSizePx = new Size(w, DefaultCustomHeight);
                }
                return this._customImageSizePx;
            }
            set
            {
                if (this.OriginalImageSizePx == Size.Empty)
                    throw new InvalidOperationException($"Must set {nameof(OriginalImageSizePx)} before setting this property!");

                this._customImageSizePx = value;

                // With a fixed ratio the height is kept and the width is recomputed. For a 1920 x
                // 1080 original, 1000 x 1000 becomes 1778 x 1000. CustomImageAspectRatio reads
                // through the getter, so assigning Size.Empty falls back to the lazy default.
                if (this.IsFixedAspectRatio && this.CustomImageAspectRatio != this.OriginalImageAspectRatio)
                {
                    int height = this._customImageSizePx.Height;
                    int width = (int)Math.Round(height * this.OriginalImageAspectRatio);
                    this._customImageSizePx = new Size(width, height);
                }
            }
        }
        /// <summary>
        /// Goes through the CustomImageSizePx getter, so it can create the default size and can
        /// throw before OriginalImageSizePx is set.
        /// </summary>
        private double CustomImageAspectRatio => (double)this.CustomImageSizePx.Width / this.CustomImageSizePx.Height;


        public const bool DefaultShowCustomSizeInPixels = true;
        /// <summary>
        /// Only matters in custom mode. Original-size mode always shows pixels.
        /// </summary>
        public bool ShowCustomSizeInPixels { get; set; } = DefaultShowCustomSizeInPixels;

        /// <summary>
        /// In original mode it returns the original size and dpi unchanged. In custom mode the size
        /// is clamped to the current ranges and the dpi is CustomImageDPI as stored.
        /// </summary>
        public (int widthPx, int heightPx, int dpi) FinalImageDimensions
        {
            get
            {
                if (!this.UseCustomImageSize)
                {
                    return (this.OriginalImageSizePx.Width, this.OriginalImageSizePx.Height, this.OriginalImageDpi);
                }
                decimal width = this.CustomImageSizePx.Width;
                decimal height = this.CustomImageSizePx.Height;
                var clampedSize = this.ToClampedSize(width, height);
                return (clampedSize.Width, clampedSize.Height, this.CustomImageDPI);
            }
        }

        #region Table layout panel size sync
        /// <summary>
        /// Central refresh, run on load, on a mode change, on a unit change and on a dpi change. It
        /// sets which controls are enabled and visible. It then writes the pixel size, converted to
        /// the shown unit, into the controls with their handlers detached. Last, it updates the OK
        /// button and the print-size text.
        /// </summary>
        private void UpdateWidthHeightDpi()
        {
            bool isCustomSize = UseCustomImageSize;
            {
                this.widthNumericUpDown.Enabled = isCustomSize;
                this.heightNumericUpDown.Enabled = isCustomSize;
                this.widthComboBox.Enabled = isCustomSize;
                this.widthComboBox.Visible = isCustomSize;
                this.heightComboBox.Enabled = isCustomSize;
                this.heightComboBox.Visible = isCustomSize;
                this.widthPxLabel.Visible = !isCustomSize;
                this.heightPxLabel.Visible = !isCustomSize;
                this.dpiNumericUpDown.Enabled = isCustomSize;
                this.dpiNumericUpDown.ButtonsVisible = isCustomSize;
                // The unit combo boxes sit in column 2 and the fixed px labels in column 3. The
                // dpi caption moves to whichever column is visible so it lines up with the unit
                // text above it.
                this.imageDimensionsTableLayoutPanel.SetColumn(this.resolutionDpiLabel, this.imageDimensionsTableLayoutPanel.GetColumn(isCustomSize ? this.widthComboBox : this.widthPxLabel));
            }

            // Original mode makes CurrentSizeUnitsIsPixels true, so the hidden combo boxes are
            // switched to px too.
            UnitsComboBoxIndicatesPixels = CurrentSizeUnitsIsPixels;
            {
                widthNumericUpDown.ValueChanged -= widthNumericUpDown_ValueChanged;
                heightNumericUpDown.ValueChanged -= heightNumericUpDown_ValueChanged;
                dpiNumericUpDown.ValueChanged -= dpiNumericUpDown_ValueChanged;

                try
                {
                    var sizes = this.FinalImageDimensions; // when doing this, the aspect ratio should have been updated already as a result of the user's last action

                    // Stores the clamped size back, so _customImageSizePx stays inside the ranges
                    // after a mode, limit or dpi change.
                    if (isCustomSize)
                        this._customImageSizePx = new Size(sizes.widthPx, sizes.heightPx);

                    // Pixels are whole numbers. Centimetres and inches get two decimals, for
                    // example 21.17 cm.
                    if (CurrentSizeUnitsIsPixels)
                    {
                        widthNumericUpDown.DefaultDecimalPlaces = 0;
                        widthNumericUpDown.MaxDecimalPlaces = 0;
                        heightNumericUpDown.DefaultDecimalPlaces = 0;
                        heightNumericUpDown.MaxDecimalPlaces = 0;
                    }
                    else
                    {
                        widthNumericUpDown.MaxDecimalPlaces = 2;
                        widthNumericUpDown.DefaultDecimalPlaces = 2;
                        heightNumericUpDown.MaxDecimalPlaces = 2;
                        heightNumericUpDown.DefaultDecimalPlaces = 2;
                    }

                    SetNumericUpDownRangeLimits_CallFromUI();  // this has to be call after ShowCustomSizeInPixels has been updated

                    widthNumericUpDown.Value = ConvertToUnits(sizes.widthPx); // this will clamp it.  // This had to be after SetNumericUpDownRangeLimits_CallFromUI
                    heightNumericUpDown.Value = ConvertToUnits(sizes.heightPx); // this will clamp it.  // This had to be after SetNumericUpDownRangeLimits_CallFromUI

                    // Unlike width and height, dpi is clamped here against the control's own
                    // range. In original mode that range is OriginalImageDpi alone.
                    SetClampedValue(dpiNumericUpDown, sizes.dpi); // this will clamp it. 
                }
                finally
                {
                    // Reattached in finally, so the handlers come back even if a conversion
                    // throws.
                    widthNumericUpDown.ValueChanged += widthNumericUpDown_ValueChanged;
                    heightNumericUpDown.ValueChanged += heightNumericUpDown_ValueChanged;
                    dpiNumericUpDown.ValueChanged += dpiNumericUpDown_ValueChanged;
                }
            }

            OnValidityChanged(); // do that because it really depends on some properties of widthNumericUpDown, so it's more accurate
            UpdatePrintSize();
        }

        /// <summary>
        /// Shows the physical print size at the final dpi. For 3556 x 2000 px at 300 dpi with
        /// metric units: 3556 / 300 = 11.853 in, which is 30.11 cm, and 2000 / 300 = 6.667 in,
        /// which is 16.93 cm. The text reads "30.11 x 16.93 [cm] @ 300 dpi".
        /// </summary>
        private void UpdatePrintSize()
        {
            if (!this.HasValidState)
            {
                this.finalDimensionsLabel.Text = string.Empty;
                return;
            }

            var dpi = this.FinalImageDimensions.dpi;
            var size = this.CurrentImageSizeInUnits;

            this.finalDimensionsLabel.Text = string.Format(WinFormsUtils.NumberCulture, "{0:F2} x {1:F2} [{2}] @ {3} dpi", size.widthInUnits, size.heightInUnits, size.unit, dpi);
        }

        /// <summary>
        /// An explicit value overrides HasValidState. That lets the constructor and the dpi handler
        /// set the OK button without asking HasValidState.
        /// </summary>
        private void OnValidityChanged(bool? newValidity = null)
        {
            this.okButton.Enabled = newValidity ?? this.HasValidState;
        }

        /// <summary>
        /// A width edit goes through the shared size update with isWidth true.
        /// </summary>
        private void widthNumericUpDown_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue)
        {
            UpdateCustomImageSize(newValue.ValidNumber, true);
        }

        /// <summary>
        /// A height edit goes through the same update with isWidth false.
        /// </summary>
        private void heightNumericUpDown_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue)
        {
            UpdateCustomImageSize(newValue.ValidNumber, false);
        }

        /// <summary>
        /// Turns one edited side into a new pixel size. For a 1920 x 1080 original with a fixed
        /// ratio, typing width 4000 px gives height 4000 * 1080 / 1920 = 2250. Typing width 20000
        /// gives height 11250. Clamping scales that to 12500 x 7031, so the width control is
        /// rewritten to 12500 and the height control to 7031.
        /// </summary>
        private void UpdateCustomImageSize(decimal? newValidNumber, bool isWidth)
        {
            try
            {
                // When the snapshot has no valid number, nothing is stored. Only the OK button and
                // the print-size text are refreshed.
                if (newValidNumber.HasValue)
                {
                    // Converts at the current dpi. 21.17 cm at 300 dpi becomes 2500.39 px;
                    // rounding happens in ToClampedSize.
                    var newUserValue = ConvertToPx(newValidNumber.Value);

                    decimal newWidth = isWidth ? newUserValue : this.CustomImageSizePx.Width;
                    decimal newHeight = isWidth ? this.CustomImageSizePx.Height : newUserValue;
                    if (this.IsFixedAspectRatio)
                    {
                        if (isWidth)
                        {
                            // Uses the original ratio, not the current custom ratio, so repeated
                            // edits do not drift.
                            newHeight = newWidth * this.OriginalImageSizePx.Height / this.OriginalImageSizePx.Width;
                        }
                        else
                        {
                            newWidth = newHeight * this.OriginalImageSizePx.Width / this.OriginalImageSizePx.Height;
                        }
                    }

                    var size = this.ToClampedSize(newWidth, newHeight);
                    this._customImageSizePx = size; // we need to set this even if we don't sync with the UI, because, this may be a programmatic set

                    widthNumericUpDown.ValueChanged -= widthNumericUpDown_ValueChanged;
                    heightNumericUpDown.ValueChanged -= heightNumericUpDown_ValueChanged;
                    try
                    {
                        var clampedNewUserValue = isWidth ? size.Width : size.Height;
                        // The edited control is only overwritten when clamping or rounding moved
                        // its value. Otherwise the number as typed is left in place.
                        if (clampedNewUserValue != (int)Math.Round(newUserValue))
                        {
                            var controlToSetOppositeValue = isWidth ? this.widthNumericUpDown : this.heightNumericUpDown;
                            controlToSetOppositeValue.Value = ConvertToUnits(clampedNewUserValue);
                        }

                        // Without a fixed ratio the other side keeps its own value and its own
                        // per-axis clamp.
                        if (this.IsFixedAspectRatio)
                        {
                            var opposite = isWidth ? this.heightNumericUpDown : this.widthNumericUpDown;
                            opposite.Value = ConvertToUnits(isWidth ? size.Height : size.Width);
                        }
                    }
                    finally
                    {
                        widthNumericUpDown.ValueChanged += widthNumericUpDown_ValueChanged;
                        heightNumericUpDown.ValueChanged += heightNumericUpDown_ValueChanged;
                    }
                }

                OnValidityChanged();
                UpdatePrintSize();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Invalid input disables OK at once. Valid input is stored and triggers a full refresh,
        /// because the shown cm or inch values depend on dpi: 3556 px is 30.11 cm at 300 dpi but
        /// 15.05 cm at 600 dpi.
        /// </summary>
        private void dpiNumericUpDown_ValueChanged(ZennorioNumericUpDown sender, ZennorioNumericUpDown.ValueSnapshot oldValue, ZennorioNumericUpDown.ValueSnapshot newValue)
        {
            try
            {
                if (!newValue.ValidNumber.HasValue)
                {
                    OnValidityChanged(false);
                    UpdatePrintSize();
                }
                else
                {
                    OnValidityChanged();
                    this.CustomImageDPI = (int)newValue.ValidNumber.Value;

                    UpdateWidthHeightDpi();
                }
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }
        #endregion

        #region Combobox indicates unit <--> pixelsRadio
        /// <summary>
        /// Index 0 is always px and index 1 is cm or in, depending on ShowMetricUnits when the form
        /// loads. ComboBoxIndicatesPixels and UnitsComboBoxIndicatesPixels rely on this order.
        /// </summary>
        private void FillWidthHeightComboBox(ComboBox comboBox)
        {
            comboBox.BeginUpdate();

            comboBox.Items.Clear();
            comboBox.Items.Add(UNIT_PX);
            comboBox.Items.Add(ShowMetricUnits ? UNIT_CM : UNIT_IN);

            comboBox.EndUpdate();
        }

        // handlers to sync the two comboboxes state using UnitsComboBoxIndicatesPixels
        private void widthComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // In custom mode the choice is kept in ShowCustomSizeInPixels. In original mode it
                // is not saved, since pixels are forced there anyway.
                bool willBePixels = ComboBoxIndicatesPixels(widthComboBox);
                if (this.UseCustomImageSize)
                    this.ShowCustomSizeInPixels = willBePixels;
                // Copies the selection to the height combo box so both always show the same unit.
                UnitsComboBoxIndicatesPixels = willBePixels;
                UpdateWidthHeightDpi();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        private void heightComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Mirror of the width handler: records the unit in custom mode and syncs the width
                // combo box.
                bool willBePixels = ComboBoxIndicatesPixels(heightComboBox);
                if (this.UseCustomImageSize)
                    this.ShowCustomSizeInPixels = willBePixels;
                UnitsComboBoxIndicatesPixels = willBePixels;
                UpdateWidthHeightDpi();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Original mode always shows pixels. Custom mode follows the user's unit choice.
        /// </summary>
        private bool CurrentSizeUnitsIsPixels => !this.UseCustomImageSize || this.ShowCustomSizeInPixels;
        /// <summary>
        /// The getter reads only the width combo box, because the setter keeps both in step.
        /// </summary>
        private bool UnitsComboBoxIndicatesPixels
        {
            get => ComboBoxIndicatesPixels(widthComboBox);
            set
            {
                // Each combo box is touched only when its index differs, and its handler is
                // detached while it changes, so the two boxes do not keep triggering each other.
                int index = value ? 0 : 1;
                if (widthComboBox.SelectedIndex != index)
                {
                    widthComboBox.SelectedIndexChanged -= widthComboBox_SelectedIndexChanged;
                    widthComboBox.SelectedIndex = index;
                    widthComboBox.SelectedIndexChanged += widthComboBox_SelectedIndexChanged;
                }
                if (heightComboBox.SelectedIndex != index)
                {
                    heightComboBox.SelectedIndexChanged -= heightComboBox_SelectedIndexChanged;
                    heightComboBox.SelectedIndex = index;
                    heightComboBox.SelectedIndexChanged += heightComboBox_SelectedIndexChanged;
                }
            }
        }
        private static bool ComboBoxIndicatesPixels(ComboBox comboBox)
        {
            // A SelectedIndex of -1, meaning nothing is selected, counts as not pixels.
            return comboBox.SelectedIndex == 0;
        }
        #endregion

        #region Control values

        /// <summary>
        /// Chooses cm (true) or in (false) for the second combo item, the conversions and the
        /// print-size text.
        /// </summary>
        public bool ShowMetricUnits { get; set; } = true;

        /// <summary>
        /// Always gives a physical size, even when pixels are shown, because it feeds the
        /// print-size text.
        /// </summary>
        private (decimal widthInUnits, decimal heightInUnits, string unit) CurrentImageSizeInUnits
        {
            get
            {
                var controlValues = this.FinalImageDimensions;
                var widthIn = PxToIn(controlValues.widthPx, controlValues.dpi);
                var heightIn = PxToIn(controlValues.heightPx, controlValues.dpi);
                var widthCm = InToCm(widthIn);
                var heightCm = InToCm(heightIn);
                if (!this.ShowMetricUnits)
                {
                    return (widthIn, heightIn, UNIT_IN);
                }
                else
                {
                    return (widthCm, heightCm, UNIT_CM);
                }
            }
        }


        /// <summary>
        /// Converts the 'pixel' value to the unit shown in the numericUpDown controls.
        /// </summary>
        /// <param name="px"></param>
        /// <returns></returns>
        private decimal ConvertToUnits(decimal px)
        {
            // Example: 2500 px at 300 dpi is 8.3333 in, which is 21.1667 cm.
            if (CurrentSizeUnitsIsPixels)
                return px;

            // This point is reached only in custom mode. Reading FinalImageDimensions goes through
            // CustomImageSizePx, so it needs OriginalImageSizePx set.
            decimal dpi = this.FinalImageDimensions.dpi; // already clamped
            decimal inches = PxToIn(px, dpi);

            if (!this.ShowMetricUnits)
                return inches;

            return InToCm(inches);
        }

        /// <summary>
        /// Converts value from the numericUpDown controls to the 'px'.
        /// </summary>
        /// <param name="numericUpDownValue"></param>
        /// <returns></returns>
        private decimal ConvertToPx(decimal numericUpDownValue)
        {
            // The exact inverse of ConvertToUnits at the same dpi. The result can have a fraction,
            // which is rounded later in ToClampedSize.
            if (CurrentSizeUnitsIsPixels)
                return numericUpDownValue;

            decimal dpi = this.FinalImageDimensions.dpi; // already clamped
            if (!this.ShowMetricUnits)
            {
                return InToPx(numericUpDownValue, dpi);
            }
            else
            {
                return InToPx(CmToIn(numericUpDownValue), dpi);
            }
        }

        /// <summary>
        /// Decimal division, so a dpi of zero throws DivideByZeroException. The dpi control's
        /// minimum is 50.
        /// </summary>
        private static decimal PxToIn(decimal px, decimal dpi)
        {
            return px / dpi;
        }

        private static decimal InToPx(decimal @in, decimal dpi)
        {
            return @in * dpi;
        }

        private static decimal InToCm(decimal @in)
        {
            return @in * OneInchInCentimeters;
        }

        private static decimal CmToIn(decimal cm)
        {
            return cm / OneInchInCentimeters;
        }

        #endregion

        #region Range limit setters

        /// <summary>
        /// With the 1.25 default ratio the matching height range is floor(800 / 1.25) = 640 to
        /// floor(12500 / 1.25) = 10000.
        /// </summary>
        private static readonly (int min, int max) WidthAbsoluteRangePx = (800, 12500);
        private (int min, int max) widthRangePx;
        private (int min, int max) heightRangePx;

        /// <summary>
        /// Sets width 800..12500 and height 640..10000 px, and applies them to the controls.
        /// </summary>
        private void UseDefaultSizeLimits()
        {
            this.widthRangePx = WidthAbsoluteRangePx;
            this.heightRangePx = (HeightFromWidth(this.widthRangePx.min), HeightFromWidth(this.widthRangePx.max));

            SetNumericUpDownRangeLimits_CallFromUI();
        }

        /// <summary>
        /// Limits are given as heights. Width limits follow from the original ratio, or equal the
        /// height limits when the ratio is free. Example with a fixed 1920 x 1080 original, min 500
        /// and no max: height stays 500..10000 and width becomes 889..17778. Those width limits are
        /// not bounded by WidthAbsoluteRangePx.
        /// </summary>
        public void SetCustomSizeLimits(int heightMinPx, int? heightMaxPx = null)
        {
            if (!this.wasIsFixedAspectRatioSet)
                throw new InvalidOperationException("This method must only be called after IsFixedAspectRatio was set!");
            if (this.IsFixedAspectRatio && this.OriginalImageSizePx == Size.Empty)
                throw new InvalidOperationException($"This method must only be called after {nameof(this.OriginalImageSizePx)} was set (if IsFixedAspectRatio is true)!");

            // first, set height limits
            {
                // A null maximum keeps the height maximum already in place.
                this.heightRangePx = (heightMinPx, heightMaxPx ?? this.heightRangePx.max);
            }
            // then, set width limits
            if (this.IsFixedAspectRatio)
            {
                double aspectRatio = this.OriginalImageAspectRatio;
                this.widthRangePx = ((int)Math.Round(this.heightRangePx.min * aspectRatio), (int)Math.Round(this.heightRangePx.max * aspectRatio));
            }
            else
            {
                this.widthRangePx = this.heightRangePx;
            }

            SetNumericUpDownRangeLimits_CallFromUI();
        }

        /// <summary>
        /// Original mode pins each control's minimum and maximum to the original value, so those
        /// values cannot be changed. Custom mode converts the pixel ranges into the shown unit: 800
        /// px at 300 dpi in cm gives a minimum of 6.77.
        /// </summary>
        private void SetNumericUpDownRangeLimits_CallFromUI()
        {
            if (!this.UseCustomImageSize)
            {
                this.widthNumericUpDown.Maximum = (decimal)this.OriginalImageSizePx.Width;
                this.widthNumericUpDown.Minimum = (decimal)this.OriginalImageSizePx.Width;
                this.heightNumericUpDown.Maximum = (decimal)this.OriginalImageSizePx.Height;
                this.heightNumericUpDown.Minimum = (decimal)this.OriginalImageSizePx.Height;
                this.dpiNumericUpDown.Maximum = (decimal)this.OriginalImageDpi;
                this.dpiNumericUpDown.Minimum = (decimal)this.OriginalImageDpi;
                return;
            }

            this.widthNumericUpDown.Maximum = ConvertToUnits((decimal)this.widthRangePx.max);
            this.widthNumericUpDown.Minimum = ConvertToUnits((decimal)this.widthRangePx.min);
            this.heightNumericUpDown.Maximum = ConvertToUnits((decimal)this.heightRangePx.max);
            this.heightNumericUpDown.Minimum = ConvertToUnits((decimal)this.heightRangePx.min);
            this.dpiNumericUpDown.Maximum = (decimal)DpiRange.max;
            this.dpiNumericUpDown.Minimum = (decimal)DpiRange.min;
        }

        /// <summary>
        /// Bounds for the dpi control in custom mode.
        /// </summary>
        private static readonly (int min, int max) DpiRange = (50, 10000);



        #endregion

        #region Heigth/width conversion (due to aspect ratio)
        /// <summary>
        /// Rounds down: 801 px wide gives floor(640.8) = 640.
        /// </summary>
        private static int HeightFromWidth(int width) => (int)Math.Floor(width / DefaultAspectRatio);
        private static int WidthFromHeight(int height) => (int)Math.Floor(height * DefaultAspectRatio);
        #endregion

        #region Set/clamp methods
        /// <summary>
        /// Clamps to the control's current limits before assigning. In original mode at 96 dpi, a
        /// value of 300 becomes 96.
        /// </summary>
        private static void SetClampedValue(ZennorioNumericUpDown control, decimal value)
        {
            decimal clampedValue = Math.Max(control.Minimum, Math.Min(control.Maximum, value));
            control.Value = clampedValue;
        }

        /// <summary>
        /// Clamps one axis to its own range. It is used only when the aspect ratio is free.
        /// </summary>
        private decimal ToClampedPx(decimal rawPx, bool isWidth)
        {
            var range = isWidth ? this.widthRangePx : this.heightRangePx;
            decimal clamped = Math.Max(range.min, Math.Min(range.max, rawPx));
            return clamped;
        }

        /// <summary>
        /// With a fixed ratio both sides are scaled by one factor, so the raw ratio is kept.
        /// widerProposal is the smallest scale that lifts both sides to their minimums.
        /// narrowerProposal is the largest scale that keeps both under their maximums. When that
        /// window exists the factor is 1 if the size already fits, or else the nearest bound. When
        /// it does not exist, the maxima win and a minimum can be missed.
        /// </summary>
        private Size ToClampedSize(decimal rawWidthPx, decimal rawHeightPx)
        {
            if (!this.IsFixedAspectRatio)
                return new Size((int)Math.Round(ToClampedPx(rawWidthPx, true)), (int)Math.Round(ToClampedPx(rawHeightPx, false)));
            /*
             * BASE CASE: rawAspectRatio is lower than widthRange.min/heightRange.min, we can not solve. This would happen when the user recently updated the original image size to something really small,
             * the form may use some pixel minimum sizes (e.g. heightRange.min), and with those (in the UI, that's what the form would show) the aspect ratio would be lower than widthRange.min/heightRange.min.
             * We will not support small images.
             * 
             * First, calculate the factor to apply so the edge clipping is clipped tangencially. But also check the second factor, obtaining the maximum between them.
             * This point determines when to use which edge as the one to clip the value!!
             */
            var widerProposal = Math.Max(((decimal)this.widthRangePx.min) / rawWidthPx, ((decimal)this.heightRangePx.min) / rawHeightPx);

            /*
             * Take the minimum of the upper factors
             */
            var narrowerProposal = Math.Min(((decimal)this.widthRangePx.max) / rawWidthPx, ((decimal)this.heightRangePx.max) / rawHeightPx);

            /*
             * Check both and return the one that satisfy them both
             */
            var factor = widerProposal <= narrowerProposal 
                ? Math.Max(widerProposal, Math.Min(1, narrowerProposal)) // this equation will clamp it to the range of widerProposal to narrowerProposal; or it will stick to the edge that gives the widest range
                : narrowerProposal;
            // For 20000 x 11250: widerProposal = max(0.04, 0.0569) = 0.0569 and narrowerProposal =
            // min(0.625, 0.889) = 0.625. The factor is 0.625, giving 12500 x 7031.
            return new Size((int)Math.Round(rawWidthPx * factor), (int)Math.Round(rawHeightPx * factor));
        }
        #endregion

        private static readonly decimal OneInchInCentimeters = 2.54m;

        /// <summary>
        /// Writes the bitmap as a JPEG with the given dpi and quality, disposes it, and sets the
        /// caller's variable to null. If a step throws, the using block still disposes the bitmap,
        /// but the variable is not set to null.
        /// </summary>
        public static void SaveAsJpegAndDispose(ref Bitmap bitmap, string filePath, int dpi, int jpegQuality = 90)
        {
            if (bitmap is null)
                throw new ArgumentNullException(nameof(bitmap));

            using (bitmap)
            {
                bitmap.SetResolution(dpi, dpi);
                // The file is created or overwritten with FileMode.Create and opened with
                // FileShare.Read. The stream is taken from the lock object.
                using (FileLocker fileLocker = FileLocker.Lock(filePath, FileMode.Create, false, false, true, false, FileShare.Read))
                {
                    using (var stream = fileLocker.SimulateCreate())
                    {
                        // Quality is passed as a long, as the JPEG encoder's quality parameter,
                        // which is usually 0 to 100.
                        using (var encoderParameters = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality) } })
                        {
                            // First throws InvalidOperationException if no codec with the JPEG
                            // format id is found.
                            var jpg = ImageCodecInfo.GetImageDecoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                            bitmap.Save(stream, jpg, encoderParameters);
                        }
                    }
                }
            }
            // Reached only on success, so the caller can tell that the bitmap is no longer usable.
            bitmap = null;
        }

        #region i18n
        /// <summary>
        /// Looks up each text by section and key. Most keys are the control field names via nameof,
        /// so renaming a field changes which key is looked up. On failure the remaining designer
        /// texts stay in place.
        /// </summary>
        private void LoadTranslations()
        {
            try
            {
                var t = WinFormsUtils.Translations.CurrentAssemblyTranslations;

                this.Text = t["ExportImageForm", "FormTitle", true];

                this.imageSizeLabel.Text = t["ExportImageForm", nameof(this.imageSizeLabel), true];
                this.originalSizeRadioButton.Text = t["ExportImageForm", nameof(this.originalSizeRadioButton), true];
                this.customSizeRadioButton.Text = t["ExportImageForm", nameof(this.customSizeRadioButton), true];
                this.widthLabel.Text = t["ExportImageForm", nameof(this.widthLabel), true];
                this.heightLabel.Text = t["ExportImageForm", nameof(this.heightLabel), true];
                this.resolutionLabel.Text = t["ExportImageForm", nameof(this.resolutionLabel), true];
                this.printSizeLabel.Text = t["ExportImageForm", nameof(this.printSizeLabel), true];

                // The buttons use the shared "Common" section rather than this form's section.
                this.okButton.Text = t["Common", "Save", true];
                this.cancelButton.Text = t["Common", "Cancel", true];
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }
        #endregion

        #region Dispose
        // Overriden to dispose the components.
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, if there is one, before the base form disposes its
            // controls.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region Generated code
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.TableLayoutPanel mainTableLayoutPanel;

        private System.Windows.Forms.Label imageSizeLabel;
        private System.Windows.Forms.RadioButton originalSizeRadioButton;
        private System.Windows.Forms.RadioButton customSizeRadioButton;

        private System.Windows.Forms.TableLayoutPanel imageDimensionsTableLayoutPanel;

        private System.Windows.Forms.Label widthLabel;
        private System.Windows.Forms.Label heightLabel;
        private System.Windows.Forms.Label resolutionLabel;
        private ZennorioNumericUpDown widthNumericUpDown;
        private ZennorioNumericUpDown heightNumericUpDown;
        private ComboBox widthComboBox;
        private ComboBox heightComboBox;
        private ZennorioNumericUpDown dpiNumericUpDown;
        private System.Windows.Forms.Label resolutionDpiLabel;
        private System.Windows.Forms.Label printSizeLabel;

        private System.Windows.Forms.Label finalDimensionsLabel;
        private TableLayoutPanel tableLayoutPanel1;
        private Button okButton;
        private Button cancelButton;
        private Label heightPxLabel;
        private Label widthPxLabel;
        /// <summary>
        /// Set at the start of Load and read by the UseCustomImageSize setter.
        /// </summary>
        private bool isFormLoaded = false;

        /// <summary>
        /// Builds the layout: a seven-row column of captions, the two radio buttons, the dimensions
        /// grid, the print-size text and the buttons. The grid has four columns: caption, number,
        /// unit combo box and px label. The ValueChanged and CheckedChanged handlers attached here
        /// are already live when the constructor calls UseDefaultSizeLimits.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainTableLayoutPanel = new TableLayoutPanel();
            this.printSizeLabel = new Label();
            this.imageSizeLabel = new Label();
            this.originalSizeRadioButton = new RadioButton();
            this.customSizeRadioButton = new RadioButton();
            this.imageDimensionsTableLayoutPanel = new TableLayoutPanel();
            this.heightPxLabel = new Label();
            this.widthPxLabel = new Label();
            this.widthLabel = new Label();
            this.heightLabel = new Label();
            this.resolutionLabel = new Label();
            this.widthNumericUpDown = new ZennorioNumericUpDown();
            this.heightNumericUpDown = new ZennorioNumericUpDown();
            this.widthComboBox = new ComboBox();
            this.heightComboBox = new ComboBox();
            this.dpiNumericUpDown = new ZennorioNumericUpDown();
            this.resolutionDpiLabel = new Label();
            this.finalDimensionsLabel = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.mainTableLayoutPanel.SuspendLayout();
            this.imageDimensionsTableLayoutPanel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainTableLayoutPanel
            // 
            this.mainTableLayoutPanel.ColumnCount = 1;
            this.mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.mainTableLayoutPanel.Controls.Add(this.printSizeLabel, 0, 4);
            this.mainTableLayoutPanel.Controls.Add(this.imageSizeLabel, 0, 0);
            this.mainTableLayoutPanel.Controls.Add(this.originalSizeRadioButton, 0, 1);
            this.mainTableLayoutPanel.Controls.Add(this.customSizeRadioButton, 0, 2);
            this.mainTableLayoutPanel.Controls.Add(this.imageDimensionsTableLayoutPanel, 0, 3);
            this.mainTableLayoutPanel.Controls.Add(this.finalDimensionsLabel, 0, 5);
            this.mainTableLayoutPanel.Controls.Add(this.tableLayoutPanel1, 0, 6);
            this.mainTableLayoutPanel.Dock = DockStyle.Fill;
            this.mainTableLayoutPanel.Location = new Point(10, 10);
            this.mainTableLayoutPanel.Margin = new Padding(0);
            this.mainTableLayoutPanel.Name = "mainTableLayoutPanel";
            this.mainTableLayoutPanel.RowCount = 7;
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.mainTableLayoutPanel.Size = new Size(244, 219);
            this.mainTableLayoutPanel.TabIndex = 0;
            // 
            // printSizeLabel
            // 
            this.printSizeLabel.AutoSize = true;
            this.printSizeLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.printSizeLabel.Location = new Point(3, 152);
            this.printSizeLabel.Margin = new Padding(3, 10, 3, 0);
            this.printSizeLabel.Name = "printSizeLabel";
            this.printSizeLabel.Size = new Size(59, 13);
            this.printSizeLabel.TabIndex = 5;
            this.printSizeLabel.Text = "Print size";
            // 
            // imageSizeLabel
            // 
            this.imageSizeLabel.AutoSize = true;
            this.imageSizeLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.imageSizeLabel.Location = new Point(3, 0);
            this.imageSizeLabel.Name = "imageSizeLabel";
            this.imageSizeLabel.Size = new Size(67, 13);
            this.imageSizeLabel.TabIndex = 0;
            this.imageSizeLabel.Text = "Image size";
            // 
            // originalSizeRadioButton
            // 
            this.originalSizeRadioButton.AutoSize = true;
            this.originalSizeRadioButton.Location = new Point(20, 18);
            this.originalSizeRadioButton.Margin = new Padding(20, 5, 3, 3);
            this.originalSizeRadioButton.Name = "originalSizeRadioButton";
            this.originalSizeRadioButton.Size = new Size(81, 17);
            this.originalSizeRadioButton.TabIndex = 0;
            this.originalSizeRadioButton.Text = "Original size";
            this.originalSizeRadioButton.UseVisualStyleBackColor = true;
            // 
            // customSizeRadioButton
            // 
            this.customSizeRadioButton.AutoSize = true;
            this.customSizeRadioButton.Checked = true;
            this.customSizeRadioButton.Location = new Point(20, 41);
            this.customSizeRadioButton.Margin = new Padding(20, 3, 3, 3);
            this.customSizeRadioButton.Name = "customSizeRadioButton";
            this.customSizeRadioButton.Size = new Size(81, 17);
            this.customSizeRadioButton.TabIndex = 1;
            this.customSizeRadioButton.TabStop = true;
            this.customSizeRadioButton.Text = "Custom size";
            this.customSizeRadioButton.UseVisualStyleBackColor = true;
            this.customSizeRadioButton.CheckedChanged += customSizeRadioButton_CheckedChanged;
            // 
            // imageDimensionsTableLayoutPanel
            // 
            this.imageDimensionsTableLayoutPanel.AutoSize = true;
            this.imageDimensionsTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.imageDimensionsTableLayoutPanel.ColumnCount = 4;
            this.imageDimensionsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.imageDimensionsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.imageDimensionsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.imageDimensionsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.heightPxLabel, 3, 1);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.widthPxLabel, 3, 0);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.widthLabel, 0, 0);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.heightLabel, 0, 1);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.resolutionLabel, 0, 2);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.widthNumericUpDown, 1, 0);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.heightNumericUpDown, 1, 1);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.widthComboBox, 2, 0);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.heightComboBox, 2, 1);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.dpiNumericUpDown, 1, 2);
            this.imageDimensionsTableLayoutPanel.Controls.Add(this.resolutionDpiLabel, 2, 2);
            this.imageDimensionsTableLayoutPanel.Location = new Point(20, 61);
            this.imageDimensionsTableLayoutPanel.Margin = new Padding(20, 0, 0, 0);
            this.imageDimensionsTableLayoutPanel.Name = "imageDimensionsTableLayoutPanel";
            this.imageDimensionsTableLayoutPanel.RowCount = 3;
            this.imageDimensionsTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.imageDimensionsTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.imageDimensionsTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.imageDimensionsTableLayoutPanel.Size = new Size(224, 81);
            this.imageDimensionsTableLayoutPanel.TabIndex = 3;
            // 
            // heightPxLabel
            // 
            this.heightPxLabel.Anchor = AnchorStyles.Left;
            this.heightPxLabel.AutoSize = true;
            this.heightPxLabel.Location = new Point(203, 34);
            this.heightPxLabel.Name = "heightPxLabel";
            this.heightPxLabel.Size = new Size(18, 13);
            this.heightPxLabel.TabIndex = 10;
            this.heightPxLabel.Text = UNIT_PX;
            // 
            // widthPxLabel
            // 
            this.widthPxLabel.Anchor = AnchorStyles.Left;
            this.widthPxLabel.AutoSize = true;
            this.widthPxLabel.Location = new Point(203, 7);
            this.widthPxLabel.Name = "widthPxLabel";
            this.widthPxLabel.Size = new Size(18, 13);
            this.widthPxLabel.TabIndex = 9;
            this.widthPxLabel.Text = UNIT_PX;
            // 
            // widthLabel
            // 
            this.widthLabel.Anchor = AnchorStyles.Left;
            this.widthLabel.AutoSize = true;
            this.widthLabel.Location = new Point(3, 7);
            this.widthLabel.Name = "widthLabel";
            this.widthLabel.Size = new Size(35, 13);
            this.widthLabel.TabIndex = 0;
            this.widthLabel.Text = "Width";
            // 
            // heightLabel
            // 
            this.heightLabel.Anchor = AnchorStyles.Left;
            this.heightLabel.AutoSize = true;
            this.heightLabel.Location = new Point(3, 34);
            this.heightLabel.Name = "heightLabel";
            this.heightLabel.Size = new Size(38, 13);
            this.heightLabel.TabIndex = 1;
            this.heightLabel.Text = "Height";
            // 
            // resolutionLabel
            // 
            this.resolutionLabel.Anchor = AnchorStyles.Left;
            this.resolutionLabel.AutoSize = true;
            this.resolutionLabel.Location = new Point(3, 61);
            this.resolutionLabel.Name = "resolutionLabel";
            this.resolutionLabel.Size = new Size(57, 13);
            this.resolutionLabel.TabIndex = 2;
            this.resolutionLabel.Text = "Resolution";
            // 
            // widthNumericUpDown
            // 
            this.widthNumericUpDown.Anchor = AnchorStyles.Left;
            this.widthNumericUpDown.ButtonsOnRightSide = false;
            this.widthNumericUpDown.Location = new Point(66, 3);
            this.widthNumericUpDown.Margin = new Padding(3, 3, 3, 4);
            this.widthNumericUpDown.Maximum = new decimal(new int[] { 12500,  0, 0, 0 });
            this.widthNumericUpDown.Minimum = new decimal(new int[] { 1,  0, 0, 0 });
            this.widthNumericUpDown.Name = "widthNumericUpDown";
            this.widthNumericUpDown.Size = new Size(85, 20);
            this.widthNumericUpDown.TabIndex = 0;
            this.widthNumericUpDown.TextAlign = HorizontalAlignment.Right;
            this.widthNumericUpDown.Value = new decimal(new int[] { DefaultCustomWidth, 0, 0, 0 });
            this.widthNumericUpDown.ValueChanged += widthNumericUpDown_ValueChanged;
            // 
            // heightNumericUpDown
            // 
            this.heightNumericUpDown.Anchor = AnchorStyles.Left;
            this.heightNumericUpDown.ButtonsOnRightSide = false;
            this.heightNumericUpDown.Location = new Point(66, 30);
            this.heightNumericUpDown.Margin = new Padding(3, 3, 3, 4);
            this.heightNumericUpDown.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            this.heightNumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.heightNumericUpDown.MinimumSize = new Size(57, 0);
            this.heightNumericUpDown.Name = "heightNumericUpDown";
            this.heightNumericUpDown.Size = new Size(85, 20);
            this.heightNumericUpDown.TabIndex = 2;
            this.heightNumericUpDown.TextAlign = HorizontalAlignment.Right;
            this.heightNumericUpDown.Value = new decimal(new int[] { DefaultCustomHeight, 0, 0, 0 });
            this.heightNumericUpDown.ValueChanged += heightNumericUpDown_ValueChanged;
            // 
            // widthComboBox
            // 
            this.widthComboBox.Anchor = AnchorStyles.Left;
            this.widthComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.widthComboBox.FormattingEnabled = true;
            this.widthComboBox.Location = new Point(157, 3);
            this.widthComboBox.Name = "widthComboBox";
            this.widthComboBox.Size = new Size(40, 21);
            this.widthComboBox.TabIndex = 1;
            this.widthComboBox.SelectedIndexChanged += widthComboBox_SelectedIndexChanged;
            // 
            // heightComboBox
            // 
            this.heightComboBox.Anchor = AnchorStyles.Left;
            this.heightComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.heightComboBox.FormattingEnabled = true;
            this.heightComboBox.Location = new Point(157, 30);
            this.heightComboBox.Name = "heightComboBox";
            this.heightComboBox.Size = new Size(40, 21);
            this.heightComboBox.TabIndex = 3;
            this.heightComboBox.SelectedIndexChanged += heightComboBox_SelectedIndexChanged;
            // 
            // dpiNumericUpDown
            // 
            this.dpiNumericUpDown.Anchor = AnchorStyles.Left;
            this.dpiNumericUpDown.ButtonClickClampsToIncrement = true;
            this.dpiNumericUpDown.ButtonsOnRightSide = false;
            this.dpiNumericUpDown.Increment = new decimal(new int[] { 150, 0, 0, 0 });
            this.dpiNumericUpDown.Location = new Point(66, 57);
            this.dpiNumericUpDown.Margin = new Padding(3, 3, 3, 4);
            this.dpiNumericUpDown.MaxDecimalPlaces = 0;
            this.dpiNumericUpDown.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            this.dpiNumericUpDown.Minimum = new decimal(new int[] { 50, 0, 0, 0 });
            this.dpiNumericUpDown.MinimumSize = new Size(57, 0);
            this.dpiNumericUpDown.Name = "dpiNumericUpDown";
            this.dpiNumericUpDown.Size = new Size(85, 20);
            this.dpiNumericUpDown.TabIndex = 4;
            this.dpiNumericUpDown.TextAlign = HorizontalAlignment.Right;
            this.dpiNumericUpDown.Value = new decimal(new int[] { DefaultDPI_CustomSize, 0, 0, 0 });
            this.dpiNumericUpDown.ValueChanged += dpiNumericUpDown_ValueChanged;
            // 
            // resolutionDpiLabel
            // 
            this.resolutionDpiLabel.Anchor = AnchorStyles.Left;
            this.resolutionDpiLabel.AutoSize = true;
            this.resolutionDpiLabel.Location = new Point(157, 61);
            this.resolutionDpiLabel.Name = "resolutionDpiLabel";
            this.resolutionDpiLabel.Size = new Size(25, 13);
            this.resolutionDpiLabel.TabIndex = 8;
            this.resolutionDpiLabel.Text = "DPI";
            // 
            // finalDimensionsLabel
            // 
            this.finalDimensionsLabel.AutoSize = true;
            this.finalDimensionsLabel.Location = new Point(20, 170);
            this.finalDimensionsLabel.Margin = new Padding(20, 5, 3, 0);
            this.finalDimensionsLabel.Name = "finalDimensionsLabel";
            this.finalDimensionsLabel.Size = new Size(133, 13);
            this.finalDimensionsLabel.TabIndex = 4;
            this.finalDimensionsLabel.Text = "100 x 200 [cm] @ 300 DPI";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.okButton, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.cancelButton, 1, 0);
            this.tableLayoutPanel1.Location = new Point(114, 193);
            this.tableLayoutPanel1.Margin = new Padding(0, 10, 0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(130, 27);
            this.tableLayoutPanel1.TabIndex = 6;
            // 
            // okButton
            // 
            this.okButton.AutoSize = true;
            this.okButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.okButton.Location = new Point(0, 0);
            this.okButton.Margin = new Padding(0, 0, 10, 0);
            this.okButton.Name = "okButton";
            this.okButton.Padding = new Padding(6, 2, 6, 2);
            this.okButton.Size = new Size(58, 27);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "Save";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.AutoSize = true;
            this.cancelButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(68, 0);
            this.cancelButton.Margin = new Padding(0);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Padding = new Padding(6, 2, 6, 2);
            this.cancelButton.Size = new Size(62, 27);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // ExportImageForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(264, 239);
            this.Controls.Add(this.mainTableLayoutPanel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(280, 278);
            this.Name = "ExportImageForm";
            this.Padding = new Padding(10);
            this.Text = "Export image...";
            this.Load += ExportImageForm_Load;
            this.mainTableLayoutPanel.ResumeLayout(false);
            this.mainTableLayoutPanel.PerformLayout();
            this.imageDimensionsTableLayoutPanel.ResumeLayout(false);
            this.imageDimensionsTableLayoutPanel.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Also used as visible text. UNIT_PX is combo index 0 and the text of the px labels.
        /// UNIT_CM and UNIT_IN appear in the combo boxes and in the print-size text.
        /// </summary>
        private const string UNIT_PX = "px";
        private const string UNIT_IN = "in";
        private const string UNIT_CM = "cm";
        #endregion
    }
}
