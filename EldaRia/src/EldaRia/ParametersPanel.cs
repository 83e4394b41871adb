using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Zennorio.Translation3;

namespace EldaRia
{
    /// <summary>
    /// Shared layout of the parameter panels: one row per value with a translated label, an input
    /// and a unit. Values are read from the text boxes when a calculation asks for them, and a row
    /// whose box holds no valid number counts as missing.
    /// </summary>
    internal abstract class ParametersPanel : UserControl
    {
        protected const string TranslationCategory = "Parameters";

        private readonly TableLayoutPanel table;
        private readonly List<(Control control, string key)> translated = new List<(Control, string)>();
        private TranslationDictionary _translations;

        protected ParametersPanel()
        {
            table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.Controls.Add(table);
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        /// <summary>
        /// Raised whenever the user changes a value.
        /// </summary>
        internal event Action ParametersChanged;

        protected void OnParametersChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateEnabledStates();
                ParametersChanged?.Invoke();
            }
            catch (Exception exc)
            {
                BiomechForm.RaiseUnhandledException(exc);
            }
        }

        internal TranslationDictionary Translations
        {
            get => _translations;
            set
            {
                _translations = value ?? throw new ArgumentNullException(nameof(value));
                foreach (var (control, key) in translated)
                {
                    control.Text = value[TranslationCategory, key];
                }
                UpdateTexts();
            }
        }

        protected virtual void UpdateTexts()
        {
        }

        protected virtual void UpdateEnabledStates()
        {
        }

        protected TextBox AddNumberRow(string labelKey, string unit)
        {
            var textBox = new TextBox { Dock = DockStyle.Fill, Name = labelKey };
            textBox.TextChanged += OnParametersChanged;
            AddRow(labelKey, textBox, unit);
            return textBox;
        }

        protected void AddRow(string labelKey, Control input, string unit)
        {
            var label = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = labelKey };
            translated.Add((label, labelKey));

            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(label, 0, row);
            table.Controls.Add(input, 1, row);
            table.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = unit ?? string.Empty }, 2, row);
        }

        protected CheckBox AddCheckBoxRow(string textKey)
        {
            var checkBox = new CheckBox { AutoSize = true, Text = textKey, Name = textKey };
            checkBox.CheckedChanged += OnParametersChanged;
            translated.Add((checkBox, textKey));

            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(checkBox, 1, row);
            table.SetColumnSpan(checkBox, 2);
            return checkBox;
        }

        protected string GetLabelText(string labelKey) => _translations?[TranslationCategory, labelKey] ?? labelKey;

        /// <summary>
        /// The number in the box, or null (and the row's label added to missing) when it is empty
        /// or not a positive number.
        /// </summary>
        protected double? ReadPositive(TextBox textBox, List<string> missing) => ReadNumber(textBox, missing, 0, false, double.MaxValue);

        /// <summary>
        /// The number in the box when it lies in the range (min itself only with allowMin), else
        /// null and the row's label added to missing.
        /// </summary>
        protected double? ReadNumber(TextBox textBox, List<string> missing, double min, bool allowMin, double max)
        {
            if (NumberInputForm.TryParseNumber(textBox.Text, out var value)
                && ((double)value > min || (allowMin && (double)value == min))
                && (double)value <= max)
            {
                return (double)value;
            }
            missing?.Add(GetLabelText(textBox.Name));
            return null;
        }

        protected static void Show(TextBox textBox, double? value, int decimals)
        {
            textBox.Text = value == null ? string.Empty : EN1991.NumberFormatter.Format(value.Value, decimals);
        }

        /// <summary>
        /// The value a box holds as JSON: the number, or null when it holds none.
        /// </summary>
        protected static JToken ToJson(TextBox textBox)
        {
            return NumberInputForm.TryParsePositive(textBox.Text, out var value) ? new JValue((double)value) : JValue.CreateNull();
        }

        internal abstract void LoadFrom(JObject userParameters);

        internal abstract void SaveTo(JObject userParameters);

        internal abstract List<string> GetMissingNames();
    }
}
