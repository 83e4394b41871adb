/*
 * Displays one calculation result. SetResult_CallFromUI clears the control, writes the totals into
 * the label, builds a StripMetadata for each strip and fills the list box with them. It then
 * selects the first strip, which runs the selection handler. That handler renders the strip's
 * formulas as RTF and raises SelectedStripChanged. The strips list and the list box items always
 * hold the same objects in the same order.
 */
using EldaRia.EN1991;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;
using Zennorio.Translation3;

namespace EldaRia
{
    /// <summary>
    /// Shows an EN 1991 result: the strips in a list with their torques and, for the selected strip,
    /// the formulas with their explanations. The paint control follows the selection to shade the
    /// picture outside the strip.
    /// </summary>
    internal class EN1991CalculationsControl : UserControl
    {
        private const string TranslationCategory = "CalculationsTab";

        private readonly Label totalsLabel;
        private readonly ListBox stripsListBox;
        private readonly RichTextBox formulasTextBox;
        private readonly List<StripMetadata> strips = new List<StripMetadata>();

        internal EN1991CalculationsControl()
        {
            totalsLabel = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 3, 0, 6), Name = "totalsLabel" };
            stripsListBox = new ListBox { Dock = DockStyle.Top, Height = 110, IntegralHeight = false, Name = "stripsListBox" };
            stripsListBox.SelectedIndexChanged += StripsListBox_SelectedIndexChanged;
            formulasTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.SystemColors.Window, Name = "formulasTextBox" };

            // The fill control is added first and the top-docked ones after it, because WinForms
            // docks the last added control first. The label therefore sits at the very top, the
            // list box below it, and the text box takes the remaining space.
            this.SuspendLayout();
            this.Controls.Add(formulasTextBox);
            this.Controls.Add(stripsListBox);
            this.Controls.Add(totalsLabel);
            this.Name = "EN1991CalculationsControl";
            this.ResumeLayout(false);
        }

        internal class StripMetadata
        {
            internal StripMetadata(Strip strip, HtmlFormulaBuilder formulas, string displayText)
            {
                Strip = strip;
                Formulas = formulas;
                DisplayText = displayText;
            }

            internal Strip Strip { get; }
            internal HtmlFormulaBuilder Formulas { get; }
            internal string DisplayText { get; }

            public override string ToString() => DisplayText;
        }

        internal event Action<StripMetadata> SelectedStripChanged;

        /// <summary>
        /// Null while nothing is selected, because the cast uses "as".
        /// </summary>
        internal StripMetadata SelectedStrip_CallFromUI => stripsListBox.SelectedItem as StripMetadata;

        internal IEnumerable<StripMetadata> AllStrips_CallFromUI => strips;

        /// <summary>
        /// A null result (nothing to calculate yet) empties the control and shows the message
        /// instead of the totals.
        /// </summary>
        internal void SetResult_CallFromUI(EN1991Result result, Length? treeHeight, TranslationDictionary translations, string messageIfNoResult)
        {
            strips.Clear();
            stripsListBox.Items.Clear();
            formulasTextBox.Clear();

            // Raising the event with null tells listeners that no strip is selected any more.
            if (result == null)
            {
                totalsLabel.Text = messageIfNoResult;
                SelectedStripChanged?.Invoke(null);
                return;
            }

            // A non-null result needs a tree height, because .Value on an empty Length? throws.
            totalsLabel.Text = translations[TranslationCategory, "TreeHeight"] + ": " + NumberFormatter.ToHeightM(treeHeight.Value) + Environment.NewLine
                               + translations[TranslationCategory, "CrownArea"] + ": " + NumberFormatter.ToAreaM2(result.TotalCrownArea, false) + Environment.NewLine
                               + translations[TranslationCategory, "TrunkArea"] + ": " + NumberFormatter.ToAreaM2(result.TotalTrunkArea, false) + Environment.NewLine
                               + translations[TranslationCategory, "TotalTorque"] + ": " + NumberFormatter.ToTorqueNm(result.TotalTorque);

            foreach (var (strip, formulas) in result.Strips)
            {
                // The combined strip gets the translated "all parts" text, and every other strip
                // gets "Part" plus its name, for example "Part 2: " followed by its torque.
                var name = strip.Name == EN1991ImplStandard.CombinedStripName
                    ? translations[TranslationCategory, "AllParts"]
                    : translations[TranslationCategory, "Part"] + " " + strip.Name;
                strips.Add(new StripMetadata(strip, formulas, name + ": " + NumberFormatter.ToTorqueNm(strip.TotalTorque)));
            }

            // AddRange takes object[], hence the cast.
            stripsListBox.Items.AddRange(strips.Cast<object>().ToArray());
            if (strips.Any())
            {
                // Setting the index raises SelectedIndexChanged, which fills the formulas box.
                // With no strips nothing is selected, and the box stays as cleared above.
                stripsListBox.SelectedIndex = 0;
            }
        }

        private void StripsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                var selected = SelectedStrip_CallFromUI;
                // Falls back to the empty document of a fresh RtfBuilder when no strip or no
                // formulas are present.
                formulasTextBox.Rtf = selected?.Formulas?.ToRTF(1f) ?? new RtfBuilder().ToString();
                SelectedStripChanged?.Invoke(selected);
            }
            catch (Exception exc)
            {
                // The error is passed to the form's handler instead of escaping the WinForms event
                // loop.
                BiomechForm.RaiseUnhandledException(exc);
            }
        }
    }
}
