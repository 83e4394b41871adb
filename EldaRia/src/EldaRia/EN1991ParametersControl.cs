/*
 * Edits and validates the EN 1991 user parameters. LoadFrom fills the inputs from a JObject and
 * falls back to defaults, SaveTo writes them back, and TryGetUserParameters reads every box and
 * builds the parameter object only if all values are valid. External values from the caller and
 * values measured on the drawing are written into the boxes through ShowQuietly, which suppresses
 * the change event. UpdateEnabledStates turns the two external flags and the two check boxes into
 * read-only states. It must run after any of them changes, and it is also what copies the drawn
 * values into the boxes.
 */
using EldaRia.EN1991;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;

namespace EldaRia
{
    /// <summary>
    /// The user parameters of the EN 1991-1-4 model. Drag factor and density may come from the
    /// caller (the tree species of the project); they are then shown read-only and saved as
    /// external. Tilt and DBH are taken from the drawing unless the user enters them.
    /// </summary>
    internal class EN1991ParametersControl : ParametersPanel
    {
        /// <summary>
        /// The JSON keys carry their units: m/s, kg/m³, degrees and metres. The DBH box shows
        /// centimetres, while the DBH key stores metres.
        /// </summary>
        private const string BaseWindVelocityKey = "baseWindVelocity_mps";
        private const string TerrainCategoryKey = "terrainCategory";
        internal const string DragFactorKey = "dragFactor";
        internal const string IsExternalDragFactorKey = "isExternalDragFactor";
        private const string TreeDensityKey = "treeDensity_kgm3";
        private const string IsExternalTreeDensityKey = "isExternalTreeDensity";
        private const string IsDrawnTreeTiltAngleKey = "isDrawnTreeTiltAngle";
        private const string TreeTiltAngleKey = "treeTiltAngle_deg";
        private const string IsManualDBHKey = "isManualDBH";
        private const string DBHKey = "dbh_m";

        private readonly TextBox baseWindVelocityTextBox;
        private readonly ComboBox terrainCategoryComboBox;
        private readonly TextBox dragFactorTextBox;
        private readonly TextBox treeDensityTextBox;
        private readonly CheckBox isDrawnTreeTiltAngleCheckBox;
        private readonly TextBox treeTiltAngleTextBox;
        private readonly CheckBox isManualDBHCheckBox;
        private readonly TextBox dbhTextBox;

        private bool isExternalDragFactor;
        private bool isExternalTreeDensity;
        /// <summary>
        /// Kept in display units, degrees and centimetres, so they can be shown directly.
        /// </summary>
        private double? drawnTreeTiltAngleDeg;
        private double? drawnDBHcm;

        internal EN1991ParametersControl()
        {
            baseWindVelocityTextBox = AddNumberRow("BaseWindVelocity", "m/s");
            terrainCategoryComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = "TerrainCategory" };
            // The items are added in the order of TerrainCategory.All, which LoadFrom relies on
            // when it turns a category into a combo box index.
            terrainCategoryComboBox.Items.AddRange(TerrainCategory.All.Select(c => (object)new TerrainItem(c)).ToArray());
            terrainCategoryComboBox.SelectedIndexChanged += OnParametersChanged;
            AddRow("TerrainCategory", terrainCategoryComboBox, null);
            dragFactorTextBox = AddNumberRow("DragFactor", null);
            treeDensityTextBox = AddNumberRow("TreeDensity", "kg/m³");
            isDrawnTreeTiltAngleCheckBox = AddCheckBoxRow("TiltFromDrawing");
            treeTiltAngleTextBox = AddNumberRow("TreeTiltAngle", "°");
            isManualDBHCheckBox = AddCheckBoxRow("ManualDBH");
            dbhTextBox = AddNumberRow("DBH", "cm");
            this.Name = "EN1991ParametersControl";

            // Starts the controls from LoadFrom's fallbacks, for example terrain category II, tilt
            // taken from the drawing and DBH not entered by hand.
            LoadFrom(null);
        }

        private class TerrainItem
        {
            internal TerrainItem(TerrainCategory category) { Category = category; }
            internal TerrainCategory Category { get; }
            internal string Text { get; set; }
            /// <summary>
            /// Shows only the Roman numeral until UpdateTexts has supplied a translated text.
            /// </summary>
            public override string ToString() => Text ?? Category.Id;
        }

        protected override void UpdateTexts()
        {
            foreach (TerrainItem item in terrainCategoryComboBox.Items)
            {
                // For example "II - " followed by the translation stored under "Terrain_II".
                item.Text = item.Category.Id + " - " + Translations[TranslationCategory, "Terrain_" + item.Category.Id];
            }
            // The list shows ToString, which changed; re-adding keeps the selection.
            var selected = terrainCategoryComboBox.SelectedIndex;
            var items = terrainCategoryComboBox.Items.Cast<object>().ToArray();
            terrainCategoryComboBox.Items.Clear();
            terrainCategoryComboBox.Items.AddRange(items);
            terrainCategoryComboBox.SelectedIndex = selected;
        }

        protected override void UpdateEnabledStates()
        {
            dragFactorTextBox.ReadOnly = isExternalDragFactor;
            treeDensityTextBox.ReadOnly = isExternalTreeDensity;

            // The tilt box is locked while the tilt comes from the drawing, whereas the DBH box is
            // locked unless DBH is entered by hand. In each locked case the drawn value overwrites
            // the box, and TryGetUserParameters later reads that text.
            treeTiltAngleTextBox.ReadOnly = isDrawnTreeTiltAngleCheckBox.Checked;
            if (isDrawnTreeTiltAngleCheckBox.Checked) ShowQuietly(treeTiltAngleTextBox, drawnTreeTiltAngleDeg, 1);

            dbhTextBox.ReadOnly = !isManualDBHCheckBox.Checked;
            if (!isManualDBHCheckBox.Checked) ShowQuietly(dbhTextBox, drawnDBHcm, 1);
        }

        private void ShowQuietly(TextBox textBox, double? value, int decimals)
        {
            // Detaching the handler keeps values set by code from counting as user edits.
            textBox.TextChanged -= OnParametersChanged;
            Show(textBox, value, decimals);
            textBox.TextChanged += OnParametersChanged;
        }

        /// <summary>
        /// A value from the caller replaces the user's and locks the box; null unlocks it and keeps
        /// the last value.
        /// </summary>
        internal void SetExternalDragFactor(double? dragFactor)
        {
            // The flag is set before UpdateEnabledStates, which locks or unlocks the box from it.
            isExternalDragFactor = dragFactor != null;
            if (dragFactor != null) ShowQuietly(dragFactorTextBox, dragFactor, 2);
            UpdateEnabledStates();
        }

        internal void SetExternalTreeDensity(Density? treeDensity)
        {
            isExternalTreeDensity = treeDensity != null;
            if (treeDensity != null) ShowQuietly(treeDensityTextBox, treeDensity.Value.KilogramsPerCubicMeter, 0);
            UpdateEnabledStates();
        }

        /// <summary>
        /// Tilt and DBH measured on the drawing, shown while the user doesn't enter them.
        /// </summary>
        internal void SetDrawnValues(double? treeTiltAngleRad, Length? dbh)
        {
            // Null stays null through the lifted operators. Example: 0.1 rad becomes 0.1 × 180 / π
            // ≈ 5.73°.
            drawnTreeTiltAngleDeg = treeTiltAngleRad * 180 / Math.PI;
            drawnDBHcm = dbh?.Centimeters;
            UpdateEnabledStates();
        }

        /// <summary>
        /// Static so it needs no instance. SaveTo also uses it, so the density key, its unit and
        /// the external flag are written in one place. A null density is stored as JSON null.
        /// </summary>
        internal static void SaveDensity(JObject userParameters, Density? treeDensity, bool isExternalTreeDensity)
        {
            userParameters[TreeDensityKey] = treeDensity?.KilogramsPerCubicMeter;
            userParameters[IsExternalTreeDensityKey] = isExternalTreeDensity;
        }

        internal override void LoadFrom(JObject userParameters)
        {
            Show(baseWindVelocityTextBox, JsonHelper.ToNullableDouble(userParameters, BaseWindVelocityKey), 2);
            // A missing or unknown id falls back to category II.
            var terrain = TerrainCategory.FromId(JsonHelper.ToNullableString(userParameters, TerrainCategoryKey)) ?? TerrainCategory.Agriculture;
            terrainCategoryComboBox.SelectedIndex = TerrainCategory.All.IndexOf(terrain);
            Show(dragFactorTextBox, JsonHelper.ToNullableDouble(userParameters, DragFactorKey), 2);
            // The loaded flags only take effect in the UpdateEnabledStates call at the end.
            isExternalDragFactor = JsonHelper.ToBoolean(userParameters, IsExternalDragFactorKey, false);
            Show(treeDensityTextBox, JsonHelper.ToNullableDouble(userParameters, TreeDensityKey), 0);
            isExternalTreeDensity = JsonHelper.ToBoolean(userParameters, IsExternalTreeDensityKey, false);
            isDrawnTreeTiltAngleCheckBox.Checked = JsonHelper.ToBoolean(userParameters, IsDrawnTreeTiltAngleKey, true);
            Show(treeTiltAngleTextBox, JsonHelper.ToNullableDouble(userParameters, TreeTiltAngleKey), 1);
            isManualDBHCheckBox.Checked = JsonHelper.ToBoolean(userParameters, IsManualDBHKey, false);
            var dbh = JsonHelper.ToNullableDouble(userParameters, DBHKey);
            // Metres are converted to centimetres for display, so 0.35 becomes 35, and null stays
            // null.
            Show(dbhTextBox, dbh * 100, 1);
            UpdateEnabledStates();
        }

        internal override void SaveTo(JObject userParameters)
        {
            userParameters[BaseWindVelocityKey] = ToJson(baseWindVelocityTextBox);
            // With nothing selected the id is saved as null.
            userParameters[TerrainCategoryKey] = ((TerrainItem)terrainCategoryComboBox.SelectedItem)?.Category.Id;
            userParameters[DragFactorKey] = ToJson(dragFactorTextBox);
            userParameters[IsExternalDragFactorKey] = isExternalDragFactor;
            // No missing list is passed, so an empty or invalid density is simply saved as null.
            SaveDensity(userParameters, ReadPositive(treeDensityTextBox, null) is double d ? Density.FromKilogramsPerCubicMeter(d) : (Density?)null, isExternalTreeDensity);
            userParameters[IsDrawnTreeTiltAngleKey] = isDrawnTreeTiltAngleCheckBox.Checked;
            // A tilt is stored only when the user enters it and it lies within 0 to 90. While the
            // drawing is used the key is null, so a drawn value is never saved as a manual one.
            userParameters[TreeTiltAngleKey] = !isDrawnTreeTiltAngleCheckBox.Checked && ReadNumber(treeTiltAngleTextBox, null, 0, true, 90) is double tilt ? new JValue(tilt) : JValue.CreateNull();
            userParameters[IsManualDBHKey] = isManualDBHCheckBox.Checked;
            // Centimetres are stored as metres: 35 becomes 0.35.
            userParameters[DBHKey] = isManualDBHCheckBox.Checked && ReadPositive(dbhTextBox, null) is double dbhCm ? new JValue(dbhCm / 100) : JValue.CreateNull();
        }

        internal override List<string> GetMissingNames()
        {
            // Runs the full validation and discards the parameters, keeping only the labels.
            TryGetUserParameters(out _, out var missing);
            return missing;
        }

        /// <summary>
        /// False with the labels of the missing values when one is empty or invalid. The tilt may
        /// be 0° to 90°, the other values must be above zero.
        /// </summary>
        internal bool TryGetUserParameters(out EN1991UserParameters userParameters, out List<string> missing)
        {
            userParameters = null;
            missing = new List<string>();

            // Every box is read before the check, so missing lists all bad values and not just the
            // first one.
            var baseWindVelocity = ReadPositive(baseWindVelocityTextBox, missing);
            var terrain = ((TerrainItem)terrainCategoryComboBox.SelectedItem)?.Category;
            if (terrain == null) missing.Add(GetLabelText(terrainCategoryComboBox.Name));
            var dragFactor = ReadPositive(dragFactorTextBox, missing);
            var treeDensity = ReadPositive(treeDensityTextBox, missing);
            var tiltDeg = ReadNumber(treeTiltAngleTextBox, missing, 0, true, 90);
            var dbhCm = ReadPositive(dbhTextBox, missing);

            if (missing.Any())
            {
                return false;
            }

            // Tilt and DBH come from the boxes even when they hold drawn values. The check box
            // states are passed alongside them so the model can tell the two cases apart. Example:
            // a DBH of 35 cm becomes a Length of 0.35 m.
            userParameters = new EN1991UserParameters(
                Speed.FromMetersPerSecond(baseWindVelocity.Value),
                terrain,
                dragFactor.Value,
                Density.FromKilogramsPerCubicMeter(treeDensity.Value),
                isDrawnTreeTiltAngleCheckBox.Checked,
                Angle.FromDegrees(tiltDeg.Value),
                isManualDBHCheckBox.Checked,
                Length.FromCentimeters(dbhCm.Value));
            return true;
        }
    }
}
