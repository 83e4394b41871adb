/*
 * A WinForms side toolbar lets the user pick one of four shapes (crown, trunk, level, reference
 * length) on a linked paint control, edit it, then keep or roll back the edit. Controls are built
 * only when Translations is assigned; before that HasControls is false, and the visibility and
 * help-message methods return early. A shape button click snapshots that shape, starts editing on
 * the paint control and swaps in the OK/Cancel/Add/Delete/Clear set. OK drops the snapshot, Cancel
 * restores it, and both stop editing. Status labels under each shape button show whether its
 * points meet the rule, and HasMissingShape_CallFromUI reads those labels.
 */
using Zennorio.Translation3;
using Zennorio.WinForms.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using UnitsNet;

namespace EldaRia
{
	internal class ZennorioPaintToolbar : UserControl
	{
		/// <summary>
		/// Single-column table; each Create* helper appends one row, so the on-screen order is the
		/// order of creation in UpdateContent.
		/// </summary>
		private readonly TableLayoutPanel tableLayoutPanel;
		private Button crownButton;
		private Button trunkButton;
		private Button levelButton;
		private Button refLengthButton;
		private Button okButton;
		private Button cancelButton;
		private RadioButton addRadio;
		private RadioButton deleteRadio;
		private Button clearButton;
		private Label crownStatusLabel;
		private Label trunkStatusLabel;
		private Label levelStatusLabel;
		private Label refLengthStatusLabel;
		private Label modeLabel;
		/// <summary>
		/// Snapshot of the shape being edited and its saved state; both are null when nothing is
		/// being edited.
		/// </summary>
		private DrawnShape currentShape;
		private Dictionary<string, object> currentState;
		private ZennorioPaintControl _paintControl;
		private const string TranslationCategory = "Toolbar_Right";
		private TranslationDictionary _translations;

		/// <summary>
		/// Layout stays suspended until UpdateContent calls ResumeLayout, which happens only when
		/// Translations is assigned.
		/// </summary>
		public ZennorioPaintToolbar()
		{
			SuspendLayout();

			tableLayoutPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill
			};

			Controls.Add(tableLayoutPanel);
		}

		/// <summary>
		/// Exceptions are passed to BiomechForm.RaiseUnhandledException instead of leaving the
		/// event handler; every handler below follows the same pattern.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			try
			{
				base.OnLoad(e);
				SetHelpMessageWhenNotDrawing();
				SetButtonVisibility(false);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// Rebuilds every control from scratch on each Translations assignment; clearing RowStyles
		/// restarts row indices at 0 for the Create* helpers.
		/// </summary>
		private void UpdateContent()
		{
			tableLayoutPanel.Controls.Clear();
			tableLayoutPanel.ColumnStyles.Clear();
			// The 100 width is only a start value; OnSizeChanged, called at the end, widens it to
			// the client width.
			tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
			tableLayoutPanel.RowStyles.Clear();

			crownButton = CreateButton(Translations[TranslationCategory, "Button_Crown"], crownButton_Click, Images.CircleRed_16);
			// Each shape button after the first gets a top margin of 25 to separate the groups,
			// and its status label sits 3 below it.
			UpdateMargin(crownButton, top: 0, bottom: 0);

			var statusLabelsFont = new Font("Microsoft Sans Serif", 10.5F, FontStyle.Bold);

			// Status labels are right-aligned; their "OK" text is replaced by
			// UpdateShapeButtonStatusLabels through the SetButtonVisibility call further down.
			crownStatusLabel = CreateLabel("OK", false);
			crownStatusLabel.Font = statusLabelsFont;
			UpdateMargin(crownStatusLabel, top: 3, bottom: 0);

			trunkButton = CreateButton(Translations[TranslationCategory, "Button_Trunk"], trunkButton_Click, Images.CircleBlue_16);
			UpdateMargin(trunkButton, top: 25, bottom: 0);

			trunkStatusLabel = CreateLabel("OK", false);
			trunkStatusLabel.Font = statusLabelsFont;
			UpdateMargin(trunkStatusLabel, top: 3, bottom: 0);

			levelButton = CreateButton(Translations[TranslationCategory, "Button_Horizontal"], levelButton_Click, Images.CircleYellow_16);
			UpdateMargin(levelButton, top: 25, bottom: 0);

			levelStatusLabel = CreateLabel("OK", false);
			levelStatusLabel.Font = statusLabelsFont;
			UpdateMargin(levelStatusLabel, top: 3, bottom: 0);

			refLengthButton = CreateButton(Translations[TranslationCategory, "Button_Reference"], refLengthButton_Click, Images.CircleBlack_16);
			UpdateMargin(refLengthButton, top: 25, bottom: 0);

			refLengthStatusLabel = CreateLabel("OK", false);
			refLengthStatusLabel.Font = statusLabelsFont;
			UpdateMargin(refLengthStatusLabel, top: 3, bottom: 0);

			// OK and Cancel use the single-key indexer, not the toolbar category.
			okButton = CreateButton(Translations["OK"], okButton_Click, Images.Check_16);
			UpdateMargin(okButton, top: 0);

			cancelButton = CreateButton(Translations["Cancel"], cancelButton_Click, Images.XMark_16);

			addRadio = CreateRadioButton(Translations[TranslationCategory, "Button_Add"], addRadio_CheckedChanged, Images.Plus_16);
			UpdateMargin(addRadio, top: 15);

			deleteRadio = CreateRadioButton(Translations[TranslationCategory, "Button_Delete"], deleteRadio_CheckedChanged, Images.Minus_16);

			clearButton = CreateButton(Translations[TranslationCategory, "Button_Clear"], clearButton_Click, Images.Trash_16);

			modeLabel = CreateLabel("Mode", true);
			UpdateMargin(modeLabel, top: 15);

			// The only percent-sized row, placed last, so it takes the height left after the
			// auto-sized rows.
			int spacerRowIndex = tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 10));
			tableLayoutPanel.Controls.Add(new Label(), 0, spacerRowIndex);

			// Set original font for all controls affected by the translation load
			// because otherwise the translated text will contain English letters.
			crownButton.Font = Font;
			trunkButton.Font = Font;
			levelButton.Font = Font;
			refLengthButton.Font = Font;
			okButton.Font = Font;
			cancelButton.Font = Font;
			addRadio.Font = Font;
			deleteRadio.Font = Font;
			clearButton.Font = Font;
			// The mode label keeps its own font family but is set to bold 10 point.
			modeLabel.Font = new Font(modeLabel.Font.FontFamily, 10, FontStyle.Bold);

			// Starts in the non-editing view, which also refreshes the status labels.
			SetButtonVisibility(false);
			OnSizeChanged(EventArgs.Empty);
			ResumeLayout();
		}

		private bool HasControls => tableLayoutPanel.Controls.Count > 0;

		protected override void OnSizeChanged(EventArgs e)
		{
			try
			{
				base.OnSizeChanged(e);

				// ColumnStyles is empty until UpdateContent runs, so the size can change before
				// any column exists.
				if (tableLayoutPanel.ColumnStyles.Count > 0)
					tableLayoutPanel.ColumnStyles[0].Width = ClientSize.Width;
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		protected override void OnParentChanged(EventArgs e)
		{
			try
			{
				base.OnParentChanged(e);

				// Returns to the non-editing view whenever the toolbar is placed in a new parent.
				if (Parent != null)
					SetButtonVisibility(false);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// Left padding of 5 keeps the left-aligned icon off the button edge.
		/// </summary>
		private static readonly Padding DefaultButtonPadding = new Padding(5, 2, 0, 2);

		/// <summary>
		/// With Overlay and a MiddleLeft image, the text stays centred over the button and the icon
		/// sits at its left edge.
		/// </summary>
		private Button CreateButton(string text, EventHandler clickHandler, Image image = null)
		{
			var button = new Button
			{
				Anchor = AnchorStyles.Left | AnchorStyles.Right,
				AutoSize = true,
				Font = Font,
				Image = image,
				ImageAlign = ContentAlignment.MiddleLeft,
				Padding = DefaultButtonPadding,
				Text = text,
				TextImageRelation = TextImageRelation.Overlay
			};
			button.Click += clickHandler;

			int rowIndex = tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tableLayoutPanel.Controls.Add(button, 0, rowIndex);

			return button;
		}

		/// <summary>
		/// Button appearance makes the radios look like toggle buttons; both share the table as
		/// container, so checking one unchecks the other.
		/// </summary>
		private RadioButton CreateRadioButton(string text, EventHandler checkedChangedHandler, Image image = null)
		{
			var radioButton = new RadioButton
			{
				Anchor = AnchorStyles.Left | AnchorStyles.Right,
				Appearance = Appearance.Button,
				AutoSize = true,
				Font = Font,
				Image = image,
				ImageAlign = ContentAlignment.MiddleLeft,
				Padding = DefaultButtonPadding,
				Text = text,
				TextAlign = ContentAlignment.MiddleCenter,
				TextImageRelation = TextImageRelation.Overlay
			};
			radioButton.CheckedChanged += checkedChangedHandler;

			int rowIndex = tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tableLayoutPanel.Controls.Add(radioButton, 0, rowIndex);

			return radioButton;
		}

		/// <summary>
		/// Filling the cell lets TopRight alignment push the text to the right edge of the column.
		/// </summary>
		private Label CreateLabel(string text, bool leftAlign = true)
		{
			var label = new Label
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				Text = text,
				TextAlign = leftAlign ? ContentAlignment.TopLeft : ContentAlignment.TopRight
			};

			int rowIndex = tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			tableLayoutPanel.Controls.Add(label, 0, rowIndex);

			return label;
		}

		/// <summary>
		/// Only the sides passed in are replaced; for example UpdateMargin(okButton, top: 0) keeps
		/// the existing left, right and bottom margins.
		/// </summary>
		private static void UpdateMargin(Control control,
			int? left = null, int? top = null, int? right = null, int? bottom = null)
		{
			var margin = control.Margin;

			control.Margin = new Padding(
				left ?? margin.Left,
				top ?? margin.Top,
				right ?? margin.Right,
				bottom ?? margin.Bottom);
		}

		private void SetHelpMessageWhenNotDrawing()
		{
			// Outside editing, the label shows either the invalid-height error or nothing.
			SetHelpMessage_CallFromUI(HasInvalidTreeHeight ? HelpMessageKind.InvalidTreeHeight : HelpMessageKind.None);
		}

		private void SetHelpMessage_CallFromUI(HelpMessageKind helpMessageKind)
		{
			if (!HasControls)
				return;

			if (helpMessageKind == HelpMessageKind.None)
			{
				modeLabel.Visible = false;
				return;
			}

			// If InvalidTreeHeight is requested but the height is no longer invalid or there is no
			// paint control, the switch below maps it to null and the label is hidden.
			if (helpMessageKind == HelpMessageKind.InvalidTreeHeight && PaintControl != null
				&& PaintControl.HasInvalidTreeHeight(out Length treeHeight))
			{
				var treeHeightText = EldaRia.EN1991.NumberFormatter.ToHeightM(treeHeight);
				var prefixText = Translations[TranslationCategory, "InvalidTreeHeightError"];
				modeLabel.Text = prefixText + ": " + treeHeightText;
				// Dark red marks the error text; mode hints use black.
				modeLabel.ForeColor = Color.FromArgb(189, 0, 0);
			}
			else
			{
				modeLabel.Text = helpMessageKind switch
				{
					HelpMessageKind.Crown => Translations[TranslationCategory, "Mode_Crown"],
					HelpMessageKind.Trunk => Translations[TranslationCategory, "Mode_Trunk"],
					HelpMessageKind.Level => Translations[TranslationCategory, "Mode_Horizontal"],
					HelpMessageKind.ReferenceLength => Translations[TranslationCategory, "Mode_Reference"],
					_ => null
				};
				modeLabel.ForeColor = Color.Black;
			}

			// The label stays hidden whenever the chosen text is null or empty.
			modeLabel.Visible = !string.IsNullOrEmpty(modeLabel.Text);
		}

		/// <summary>
		/// Hidden from the designer and not serialized, so it is only set from code.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ZennorioPaintControl PaintControl
		{
			get => _paintControl;
			set
			{
				// Unsubscribes from the old control first so that events are not handled twice;
				// reassigning the same control leaves exactly one subscription.
				if (_paintControl != null)
				{
					_paintControl.DrawnImageChanged -= paintControl_DrawnImageChanged;
					_paintControl.EditingStopped -= paintControl_EditingStopped;
				}
				_paintControl = value;
				if (_paintControl != null)
				{
					_paintControl.DrawnImageChanged += paintControl_DrawnImageChanged;
					_paintControl.EditingStopped += paintControl_EditingStopped;
				}
			}
		}

		/// <summary>
		/// A new drawn image ends any edit view and rechecks the tree height message.
		/// </summary>
		private void paintControl_DrawnImageChanged()
		{
			SetButtonVisibility(false);
			SetHelpMessageWhenNotDrawing();
		}

		/// <summary>
		/// Only the button set is reset here; the help message is left as it is.
		/// </summary>
		private void paintControl_EditingStopped(DrawnShape obj)
		{
			SetButtonVisibility(false);
		}

		/// <summary>
		/// False when no paint control is attached.
		/// </summary>
		private bool HasInvalidTreeHeight
			=> PaintControl?.HasInvalidTreeHeight(out var treeHeight) ?? false;

		/// <summary>
		/// A null shape clears the snapshot, so a later Cancel has nothing to restore.
		/// </summary>
		private void SaveState(DrawnShape shape)
		{
			if (shape == null)
			{
				currentShape = null;
				currentState = null;
				return;
			}

			currentShape = shape;
			currentShape.SaveState(out currentState);
		}

		/// <summary>
		/// If there is no drawn image or crown, the snapshot is cleared and StartEditMode does
		/// nothing; the other three shape handlers work the same way.
		/// </summary>
		private void crownButton_Click(object sender, EventArgs e)
		{
			try
			{
				var shape = PaintControl?.DrawnImage?.Crown;
				SaveState(shape);
				StartEditMode(shape, HelpMessageKind.Crown);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		private void trunkButton_Click(object sender, EventArgs e)
		{
			try
			{
				var shape = PaintControl?.DrawnImage?.Trunk;
				SaveState(shape);
				StartEditMode(shape, HelpMessageKind.Trunk);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		private void levelButton_Click(object sender, EventArgs e)
		{
			try
			{
				var shape = PaintControl?.DrawnImage?.Level;
				SaveState(shape);
				StartEditMode(shape, HelpMessageKind.Level);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		private void refLengthButton_Click(object sender, EventArgs e)
		{
			try
			{
				var shape = PaintControl?.DrawnImage?.ReferenceLength;
				SaveState(shape);
				StartEditMode(shape, HelpMessageKind.ReferenceLength);
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// Clearing the snapshot before stopping means the edits are kept; OK passes false to
		/// StopEditing_CallFromUI, Cancel passes true.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			try
			{
				currentShape = null;
				currentState = null;
				UpdateShapeButtonStatusLabels();

				PaintControl?.StopEditing_CallFromUI(false);
				SetHelpMessageWhenNotDrawing();
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			try
			{
				// Restore the targeted shape which is in progress, keep state of others
				currentShape?.RestoreState(currentState);
				currentShape = null;
				currentState = null;
				UpdateShapeButtonStatusLabels();

				PaintControl?.StopEditing_CallFromUI(true);
				SetHelpMessageWhenNotDrawing();
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// CheckedChanged also fires on unchecking, so only the radio that becomes checked changes
		/// the edit mode.
		/// </summary>
		private void addRadio_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (addRadio.Checked && PaintControl != null)
					PaintControl.EditMode = EditMode.Add;
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		private void deleteRadio_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (deleteRadio.Checked && PaintControl != null)
					PaintControl.EditMode = EditMode.Delete;
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// Clearing is left to the paint control, which acts on the shape it is currently editing.
		/// </summary>
		private void clearButton_Click(object sender, EventArgs e)
		{
			try
			{
				PaintControl?.RemoveCurrentShape_CallFromUI();
			}
			catch (Exception exc)
			{
				BiomechForm.RaiseUnhandledException(exc);
			}
		}

		/// <summary>
		/// A null shape leaves the toolbar untouched; otherwise PaintControl is non-null, because
		/// the shape was read from it.
		/// </summary>
		private void StartEditMode(DrawnShape shape, HelpMessageKind helpMessageKind)
		{
			if (shape == null)
				return;

			PaintControl.StartEditing_CallFromUI(shape);
			SetButtonVisibility(true);
			// Checking addRadio raises addRadio_CheckedChanged when the value changes, which sets
			// EditMode.Add on the paint control.
			addRadio.Checked = true;
			deleteRadio.Checked = false;
			SetHelpMessage_CallFromUI(helpMessageKind);
		}

		/// <summary>
		/// The two button sets are mutually exclusive and both are hidden without an image; for
		/// example isEditMode true with an image shows OK to Clear and hides the shape buttons.
		/// </summary>
		private void SetButtonVisibility(bool isEditMode)
		{
			if (!HasControls)
				return;

			var hasImage = PaintControl?.DrawnImage?.Image != null;

			crownButton.Visible = !isEditMode && hasImage;
			trunkButton.Visible = !isEditMode && hasImage;
			levelButton.Visible = !isEditMode && hasImage;
			refLengthButton.Visible = !isEditMode && hasImage;

			// Each status label follows the visibility of its shape button.
			crownStatusLabel.Visible = crownButton.Visible;
			trunkStatusLabel.Visible = trunkButton.Visible;
			levelStatusLabel.Visible = levelButton.Visible;
			refLengthStatusLabel.Visible = refLengthButton.Visible;

			okButton.Visible = isEditMode && hasImage;
			cancelButton.Visible = isEditMode && hasImage;
			addRadio.Visible = isEditMode && hasImage;
			deleteRadio.Visible = isEditMode && hasImage;
			clearButton.Visible = isEditMode && hasImage;

			UpdateShapeButtonStatusLabels();
		}

		internal TranslationDictionary Translations
		{
			get => _translations;
			set
			{
				// Null is rejected, and every valid assignment rebuilds all controls with the new
				// texts.
				_translations = value ?? throw new ArgumentNullException(nameof(value));
				UpdateContent();
			}
		}

		/// <summary>
		/// Crown and trunk need at least 3 points, level and reference length exactly 2; a missing
		/// shape makes the lifted comparison false, so it counts as invalid.
		/// </summary>
		private void UpdateShapeButtonStatusLabels()
		{
			SetShapeStatusLabel(crownStatusLabel, PaintControl?.DrawnImage?.Crown?.Points?.Count >= 3);
			SetShapeStatusLabel(trunkStatusLabel, PaintControl?.DrawnImage?.Trunk?.Points?.Count >= 3);
			SetShapeStatusLabel(levelStatusLabel, PaintControl?.DrawnImage?.Level?.Points?.Count == 2);
			// The right side runs only when the left is true, so DrawnImage and ReferenceLength
			// are non-null there.
			SetShapeStatusLabel(refLengthStatusLabel,
				PaintControl?.DrawnImage?.ReferenceLength?.Points?.Count == 2
				&& PaintControl.DrawnImage.ReferenceLength.IsLengthSet);
		}

		private void SetShapeStatusLabel(Label label, bool isShapeValid)
		{
			// Invalid shapes show the translated missing-name prefix in red; valid shapes show
			// "OK" in green.
			label.Text = isShapeValid ? "OK" : Translations["CalculationsTab", "missingNameErrorPrefix"];
			label.ForeColor = isShapeValid ? Color.ForestGreen : Color.Red;
		}

		/// <summary>
		/// Reads the label texts, so the result reflects the last UpdateShapeButtonStatusLabels
		/// call; any text other than exactly "OK" counts as missing.
		/// </summary>
		internal bool HasMissingShape_CallFromUI
			=> new[] { crownStatusLabel, trunkStatusLabel, levelStatusLabel, refLengthStatusLabel }
					.Any(label => !string.Equals(label.Text, "OK", StringComparison.Ordinal));

		/// <summary>
		/// None hides the mode label; the four shape values map to the Mode_ translation keys, and
		/// InvalidTreeHeight shows the height error.
		/// </summary>
		private enum HelpMessageKind
		{
			None,
			Crown,
			Trunk,
			Level,
			ReferenceLength,
			InvalidTreeHeight
		}
	}
}
