/*
 * Keeps two rows, maximal wind in m/s and drag factor, and moves their values between the text
 * boxes, saved JSON and a UniformUserParameters object. The drag factor box is read-only while a
 * value is supplied from outside, either through SetExternalDragFactor or through the saved flag.
 * The drag factor and its flag use the EN1991 panel's JSON keys, so both panels read and write the
 * same entries.
 */
using EldaRia.Uniform;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;

namespace EldaRia
{
    /// <summary>
    /// The user parameters of the uniform model: maximal wind speed and drag factor (the latter
    /// shared with the EN 1991 panel and possibly given by the caller).
    /// </summary>
    internal class UniformParametersControl : ParametersPanel
    {
        private const string MaximalWindKey = "maximalWind_mps";

        private readonly TextBox maximalWindTextBox;
        private readonly TextBox dragFactorTextBox;
        private bool isExternalDragFactor;

        internal UniformParametersControl()
        {
            // The row keys also become the boxes' Name, which ReadNumber uses to look up the label
            // it adds to missing.
            maximalWindTextBox = AddNumberRow("MaximalWind", "m/s");
            dragFactorTextBox = AddNumberRow("DragFactor", null);
            this.Name = "UniformParametersControl";
        }

        internal static Speed? LoadMaximalWind(JObject userParameters)
        {
            var value = JsonHelper.ToNullableDouble(userParameters, MaximalWindKey);
            // Any stored number, zero included, becomes a Speed; only an absent key or a JSON null
            // gives null.
            return value == null ? (Speed?)null : Speed.FromMetersPerSecond(value.Value);
        }

        protected override void UpdateEnabledStates()
        {
            dragFactorTextBox.ReadOnly = isExternalDragFactor;
        }

        internal void SetExternalDragFactor(double? dragFactor)
        {
            // Passing null clears the flag and leaves the box's current text, so the last external
            // value stays as an editable value.
            isExternalDragFactor = dragFactor != null;
            if (dragFactor != null) Show(dragFactorTextBox, dragFactor, 2);
            UpdateEnabledStates();
        }

        internal void SetMaximalWind_IfUnset(Speed maximalWind)
        {
            // With null for missing this is only a test: an empty, unparsable or non-positive
            // entry is replaced, and a valid one is kept.
            if (ReadPositive(maximalWindTextBox, null) == null)
            {
                Show(maximalWindTextBox, maximalWind.MetersPerSecond, 2);
            }
        }

        internal override void LoadFrom(JObject userParameters)
        {
            Show(maximalWindTextBox, LoadMaximalWind(userParameters)?.MetersPerSecond, 2);
            Show(dragFactorTextBox, JsonHelper.ToNullableDouble(userParameters, EN1991ParametersControl.DragFactorKey), 2);
            // An absent flag counts as false.
            isExternalDragFactor = JsonHelper.ToBoolean(userParameters, EN1991ParametersControl.IsExternalDragFactorKey, false);
            UpdateEnabledStates();
        }

        internal override void SaveTo(JObject userParameters)
        {
            // ToJson writes null for an empty or non-positive box, so such a value comes back as
            // an empty box on LoadFrom.
            userParameters[MaximalWindKey] = ToJson(maximalWindTextBox);
            userParameters[EN1991ParametersControl.DragFactorKey] = ToJson(dragFactorTextBox);
            userParameters[EN1991ParametersControl.IsExternalDragFactorKey] = isExternalDragFactor;
        }

        internal override List<string> GetMissingNames()
        {
            // Runs the full validation and discards the parameters, keeping only the labels of the
            // invalid rows.
            TryGetUserParameters(out _, out var missing);
            return missing;
        }

        internal bool TryGetUserParameters(out UniformUserParameters userParameters, out List<string> missing)
        {
            userParameters = null;
            missing = new List<string>();

            // Both boxes are read before the check, so missing lists every invalid row, not only
            // the first.
            var maximalWind = ReadPositive(maximalWindTextBox, missing);
            var dragFactor = ReadPositive(dragFactorTextBox, missing);
            if (missing.Any())
            {
                return false;
            }

            // Both values are non-null here, because each null read added a name to missing.
            userParameters = new UniformUserParameters(Speed.FromMetersPerSecond(maximalWind.Value), dragFactor.Value);
            return true;
        }
    }
}
