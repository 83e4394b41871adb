/*
 * A spin-box control built from a filled text box and a side panel holding two self-painted arrow
 * buttons. Every change of the text, whether typed or set by code, ends in UpdateSnapshot. That
 * method checks the text against the range and the decimal limit, copies a valid number into the
 * stored value, tints the box, and raises ValueChanged only when the text or the valid number
 * differs from the last snapshot. Code writes text only through SetText, whose settingText flag
 * keeps TextChanged from running that update a second time. The buttons and the Up/Down keys call
 * Step, which writes through Value, so every step is rounded, clamped and reformatted.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// A number box: a text box with up/down buttons. Typed text that is a number within Minimum..Maximum
    /// with at most MaxDecimalPlaces decimals is a valid number; anything else leaves the box without a
    /// valid number (ValueSnapshot.ValidNumber is null) until corrected. Value keeps the last valid number;
    /// setting it clamps to the range. ValueChanged is raised whenever the text or valid number changes.
    /// </summary>
    public class ZennorioNumericUpDown : UserControl
    {
        /// <summary>
        /// The state of the box at one moment: its text and the valid number it holds, or null.
        /// </summary>
        public sealed class ValueSnapshot
        {
            internal ValueSnapshot(string text, decimal? validNumber)
            {
                this.Text = text;
                this.ValidNumber = validNumber;
            }

            internal string Text { get; }
            public decimal? ValidNumber { get; }
        }

        public delegate void ValueChangedHandler(ZennorioNumericUpDown sender, ValueSnapshot oldValue, ValueSnapshot newValue);

        public event ValueChangedHandler ValueChanged;

        private readonly TextBox textBox;
        private readonly Button upButton;
        private readonly Button downButton;
        private readonly Panel buttonsPanel;

        private decimal minimum = 0m;
        private decimal maximum = 100m;
        private decimal value = 0m;
        private int defaultDecimalPlaces = 0;
        private int maxDecimalPlaces = 2;
        private bool buttonsOnRightSide = true;
        /// <summary>
        /// The state last reported through ValueChanged; each new text is compared against it to
        /// decide whether anything is raised.
        /// </summary>
        private ValueSnapshot snapshot;
        /// <summary>
        /// True only while SetText assigns textBox.Text, so TextBox_TextChanged skips the update
        /// that SetText then runs itself once.
        /// </summary>
        private bool settingText;

        public ZennorioNumericUpDown()
        {
            this.textBox = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            this.upButton = new Button { Margin = Padding.Empty, TabStop = false };
            this.downButton = new Button { Margin = Padding.Empty, TabStop = false };
            this.upButton.Paint += (s, e) => DrawArrow(e.Graphics, this.upButton, true);
            this.downButton.Paint += (s, e) => DrawArrow(e.Graphics, this.downButton, false);
            this.buttonsPanel = new Panel { Dock = DockStyle.Right, Width = 16, Margin = Padding.Empty, Padding = Padding.Empty };
            this.buttonsPanel.Controls.Add(this.upButton);
            this.buttonsPanel.Controls.Add(this.downButton);
            // Splits the panel's height between the buttons, with the odd pixel going to the down
            // button: a height of 21 gives 10 and 11.
            this.buttonsPanel.Layout += (s, e) =>
            {
                var size = this.buttonsPanel.ClientSize;
                this.upButton.SetBounds(0, 0, size.Width, size.Height / 2);
                this.downButton.SetBounds(0, size.Height / 2, size.Width, size.Height - size.Height / 2);
            };

            this.Controls.Add(this.textBox);
            this.Controls.Add(this.buttonsPanel);
            this.Height = this.textBox.PreferredHeight;

            this.textBox.TextChanged += this.TextBox_TextChanged;
            this.textBox.Leave += this.TextBox_Leave;
            this.textBox.KeyDown += this.TextBox_KeyDown;
            this.upButton.Click += (s, e) => this.Step(+1);
            this.downButton.Click += (s, e) => this.Step(-1);

            // Starts from empty text and no number, so the SetText below stores a real snapshot;
            // no handler can be attached yet, so nothing is raised.
            this.snapshot = new ValueSnapshot(string.Empty, null);
            this.SetText(this.Format(this.value));
        }

        private static void DrawArrow(Graphics graphics, Control button, bool up)
        {
            var r = button.ClientRectangle;
            // Half the arrow's width, kept at 2 or more: a 16×10 button gives min(6, 6) / 2 + 1 =
            // 4, so the triangle is 8 px wide.
            int half = Math.Max(2, Math.Min(r.Width / 2 - 2, r.Height - 4) / 2 + 1);
            int cx = r.Left + r.Width / 2;
            int cy = r.Top + r.Height / 2;
            var points = up
                ? new[] { new Point(cx - half, cy + half / 2), new Point(cx + half, cy + half / 2), new Point(cx, cy - half / 2 - 1) }
                : new[] { new Point(cx - half, cy - half / 2), new Point(cx + half, cy - half / 2), new Point(cx, cy + half / 2 + 1) };
            using (var brush = new SolidBrush(button.Enabled ? SystemColors.ControlText : SystemColors.GrayText))
                graphics.FillPolygon(brush, points);
        }

        public decimal Minimum
        {
            get => this.minimum;
            set
            {
                this.minimum = value;
                if (this.maximum < value)
                    this.maximum = value;
                // Reassigning the stored value re-clamps it to the new range and rewrites the
                // text, which replaces any invalid typed text and may raise ValueChanged.
                this.Value = this.value;
            }
        }

        public decimal Maximum
        {
            get => this.maximum;
            set
            {
                this.maximum = value;
                if (this.minimum > value)
                    this.minimum = value;
                this.Value = this.value;
            }
        }

        public decimal Increment { get; set; } = 1m;

        internal ValueSnapshot CurrentSnapshot => this.snapshot;

        /// <summary>
        /// The last valid number. Setting rounds to MaxDecimalPlaces, clamps to the range and shows it.
        /// </summary>
        public decimal Value
        {
            get => this.value;
            set
            {
                // Rounds before clamping, so the result stays inside the range even when rounding
                // crosses a bound: with a range of 0..100 and 2 places, 100.456 rounds to 100.46
                // and is clamped to 100.
                decimal newValue = Math.Max(this.minimum, Math.Min(this.maximum, Math.Round(value, this.maxDecimalPlaces, MidpointRounding.AwayFromZero)));
                this.value = newValue;
                // The text uses DefaultDecimalPlaces, and UpdateSnapshot then stores the parsed
                // text. With 0 default places, setting 2.35 shows "2", and Value reads back 2.
                this.SetText(this.Format(newValue));
            }
        }

        /// <summary>
        /// Decimals shown when a value is set or confirmed.
        /// </summary>
        public int DefaultDecimalPlaces
        {
            get => this.defaultDecimalPlaces;
            set => this.defaultDecimalPlaces = Math.Max(0, value);
        }

        /// <summary>
        /// Most decimals a valid number may have.
        /// </summary>
        public int MaxDecimalPlaces
        {
            get => this.maxDecimalPlaces;
            // Negative counts become 0. A change is not applied to the current text until that
            // text next changes.
            set => this.maxDecimalPlaces = Math.Max(0, value);
        }

        public bool ButtonsVisible
        {
            get => this.buttonsPanel.Visible;
            set => this.buttonsPanel.Visible = value;
        }

        public bool ButtonsOnRightSide
        {
            get => this.buttonsOnRightSide;
            set
            {
                this.buttonsOnRightSide = value;
                this.buttonsPanel.Dock = value ? DockStyle.Right : DockStyle.Left;
            }
        }

        /// <summary>
        /// The buttons move to the next multiple of Increment (300 → 450 with 150) instead of adding it.
        /// </summary>
        public bool ButtonClickClampsToIncrement { get; set; }

        public HorizontalAlignment TextAlign
        {
            get => this.textBox.TextAlign;
            set => this.textBox.TextAlign = value;
        }

        private string Format(decimal number)
        {
            // Uses the smaller of the two counts: 3 default places with a maximum of 2 formats
            // 1.005 as "1.01".
            int places = Math.Min(this.defaultDecimalPlaces, this.maxDecimalPlaces);
            return Math.Round(number, places, MidpointRounding.AwayFromZero).ToString("F" + places, WinFormsUtils.NumberCulture);
        }

        private decimal? Parse(string text)
        {
            // Null, empty or unparsable text gives null. NumberStyles.Number accepts a sign, group
            // separators and a decimal point, but no exponent.
            if (!decimal.TryParse(text?.Trim(), NumberStyles.Number, WinFormsUtils.NumberCulture, out decimal number))
                return null;
            if (number < this.minimum || number > this.maximum)
                return null;
            // Decimal equality ignores scale: with a maximum of 2 places, "1.500" is valid because
            // it equals 1.50, while "1.234" is not.
            if (Math.Round(number, this.maxDecimalPlaces) != number)
                return null;
            return number;
        }

        private void SetText(string text)
        {
            this.settingText = true;
            try
            {
                this.textBox.Text = text;
            }
            finally
            {
                // The flag is cleared even if the assignment throws, and it must be off before
                // UpdateSnapshot runs.
                this.settingText = false;
            }
            this.UpdateSnapshot();
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            if (this.settingText)
                return;
            try
            {
                this.UpdateSnapshot();
            }
            catch (Exception ex)
            {
                // Exceptions, including those from ValueChanged handlers, go to
                // WinFormsUtils.RaiseUnhandledException instead of leaving the event handler.
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        private void UpdateSnapshot()
        {
            var text = this.textBox.Text;
            var validNumber = this.Parse(text);
            // Invalid text leaves the stored value unchanged, so Value keeps the last valid
            // number.
            if (validNumber.HasValue)
                this.value = validNumber.Value;
            this.textBox.BackColor = validNumber.HasValue ? SystemColors.Window : Color.MistyRose;

            var oldSnapshot = this.snapshot;
            // Nullable decimals compare by value, and null equals null; an update that changes
            // nothing raises nothing.
            if (oldSnapshot.Text == text && oldSnapshot.ValidNumber == validNumber)
                return;
            // The snapshot is replaced before the event is raised, so handlers reading
            // CurrentSnapshot see the new state.
            this.snapshot = new ValueSnapshot(text, validNumber);
            this.ValueChanged?.Invoke(this, oldSnapshot, this.snapshot);
        }

        private void TextBox_Leave(object sender, EventArgs e)
        {
            try
            {
                // Only a valid entry is reformatted: with 0 default places, "5.5" becomes "6"
                // (rounded away from zero) and the value becomes 6. Invalid text stays as typed.
                if (this.snapshot.ValidNumber.HasValue)
                    this.SetText(this.Format(this.snapshot.ValidNumber.Value));
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                this.Step(e.KeyCode == Keys.Up ? +1 : -1);
                // Marks the key as handled after the step, so the text box does not process it as
                // well.
                e.Handled = true;
            }
        }

        private void Step(int direction)
        {
            try
            {
                // A disabled control or a zero or negative Increment makes every step do nothing.
                if (!this.Enabled || this.Increment <= 0)
                    return;
                // Starts from the typed number when it is valid, otherwise from the last valid
                // value.
                decimal current = this.snapshot.ValidNumber ?? this.value;
                decimal next;
                if (this.ButtonClickClampsToIncrement)
                {
                    decimal steps = current / this.Increment;
                    // Moves to the next multiple in the given direction. With Increment 150: 300
                    // gives steps 2, up → 3 → 450; 320 gives 2.13, up → 3 → 450, down → 2 → 300;
                    // 300 down → 1 → 150.
                    decimal snapped = direction > 0 ? Math.Floor(steps) + 1 : Math.Ceiling(steps) - 1;
                    next = snapped * this.Increment;
                }
                else
                {
                    next = current + direction * this.Increment;
                }
                // Writing through Value rounds, clamps and reformats the result, so a step past
                // Maximum stays at Maximum.
                this.Value = next;
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }
    }
}
