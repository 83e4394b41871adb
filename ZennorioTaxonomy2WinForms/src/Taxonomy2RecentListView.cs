/*
 * Shows a drop-down of recently chosen taxonomy nodes next to a find button and a clear button,
 * and keeps the combo box, the shared RecentTreeSpecies list and SelectedNode in step. Every
 * change, whether from code or from a user's pick (which SelectedIndexChanged turns into a
 * SelectedNode assignment), goes through the SelectedNode setter. The setter records the old and
 * new nodes in the recent list, rebuilds the items if needed, selects the item with
 * SelectedIndexChanged detached so it does not re-enter, and raises SelectedNodeChanged.
 * RecentTreeSpecies must be assigned before SelectedNode. The list is rebuilt again on LostFocus,
 * and translations reload through the weak language-changed registration.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;
using Zennorio.Taxonomy2;
using Zennorio.WinForms.Utils;

namespace Zennorio.Taxonomy2.WinForms {
    public class Taxonomy2RecentListView : UserControl, WinFormsUtils.IWeakLanguageChangedHandler {
        /// <summary>
        /// Shared list of recent nodes; a non-null value is required before SelectedNode can be
        /// assigned.
        /// </summary>
        private RecentTreeSpeciesList _recentTreeSpecies;
        /// <summary>
        /// Backing field for SelectedNode; a null value means nothing is selected and the combo box
        /// is drawn in the error colour.
        /// </summary>
        private TaxonomyNode _selectedNode;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
        private System.Windows.Forms.ComboBox RecentSpecies_ComboBox;
        private System.Windows.Forms.Button FindTreeSpecies_Button;
        private System.Windows.Forms.Button ClearSelection_Button;

        public Taxonomy2RecentListView() {
            InitializeComponent();
#pragma warning disable CA1303 // Az értékek nem vizsgálhatók le státikus módon, így nem is globalizálhatók
            RecentSpecies_ComboBox.LostFocus += RecentSpecies_ComboBox_LostFocus;
#pragma warning restore CA1303 // Az értékek nem vizsgálhatók le státikus módon, így nem is globalizálhatók

            // Starts with the clear button hidden; the setter also sets its Enabled state from the
            // current selection.
            ShowClearSelectionButton_CallFromUI = false;
            // Registration is skipped at design time, so the designer never touches the
            // translation machinery.
            if( !IsInDesigner ) {
                ListenToLanguageChangedEvent();
            }
        }

        private static bool IsInDesigner
            => (LicenseManager.UsageMode == LicenseUsageMode.Designtime);

        private System.Globalization.CultureInfo CurrentGuiLanguage
            => WinFormsUtils.Translations.CurrentAssemblyLanguage;

        [Browsable( false )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public RecentTreeSpeciesList RecentTreeSpecies {
            get => _recentTreeSpecies;
            set {
                if( value == null ) {
                    throw new ArgumentNullException( nameof( value ) );
                }
                // Assigning the same list again does nothing; a new list rebuilds the items at
                // once through the LostFocus handler, which also reselects SelectedNode.
                if( _recentTreeSpecies == value ) {
                    return;
                }
                _recentTreeSpecies = value;
                RecentSpecies_ComboBox_LostFocus( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// The old node is pushed first and then the new one, so both stay in the list, and
        /// EnforceMaxCount trims it afterwards.
        /// </summary>
        private void UpdateRecentTreeSpecies(TaxonomyNode oldSpecies, TaxonomyNode newSpecies) {
            if( oldSpecies != null ) {
                RecentTreeSpecies.Push( oldSpecies );
            }
            RecentTreeSpecies.Push( newSpecies );
            RecentTreeSpecies.EnforceMaxCount();
        }

        [Browsable( false )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public TaxonomyNode SelectedNode {
            get => _selectedNode;
            set {
                // Called before RecentTreeSpecies is assigned, the setter throws because it has no
                // list to record into.
                if( RecentTreeSpecies == null ) {
                    throw new InvalidOperationException();
                }
                TaxonomyNode old = SelectedNode;
                TaxonomyNode @new = value;
                // Nodes are compared by reference here, while IndexOfItem matches by Id.
                if( old == @new ) {
                    return;
                }
                _selectedNode = @new;

                if( @new != null ) {
                    UpdateRecentTreeSpecies( old, @new );
                    // The new node may not be among the shown items, for example when it lies past
                    // the first ten. In that case the list is rebuilt, which puts the selection
                    // first, and the search is repeated.
                    int index = IndexOfItem( @new );
                    if( index == -1 ) {
                        SetComboBoxItems();
                        index = IndexOfItem( @new );
                    }
                    // Events are suppressed so that this change of index from code does not call
                    // back into this setter.
                    SetComboBoxSelection( index, true );
                    SetComboBoxBackground( false );
                }
                else {
                    SetComboBoxSelection( -1, true );
                    // A null selection clears the combo box and turns it salmon; ClearSelectedNode
                    // can override that colour afterwards.
                    SetComboBoxBackground( error: true );
                }
                UpdateClearSelectionButtonEnabled();
                RaiseSelectedNodeChanged();
            }
        }

        public event EventHandler SelectedNodeChanged;

        private void RaiseSelectedNodeChanged() {
            SelectedNodeChanged?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Detaching and reattaching the handler in try/finally keeps SelectedIndexChanged
        /// subscribed again even if setting the index throws.
        /// </summary>
        private void SetComboBoxSelection(Int32 index, Boolean suppressIndexChanged) {
            if( suppressIndexChanged ) {
                SuppressIndexChanged( true );
            }
            try {
                RecentSpecies_ComboBox.SelectedIndex = index;
            }
            finally {
                if( suppressIndexChanged ) {
                    SuppressIndexChanged( false );
                }
            }
        }

        /// <summary>
        /// Each item is a tuple of the display name in the current GUI language and the node, and
        /// DisplayMember shows the name. There are at most 10 entries, and when a node is selected
        /// it comes first, with up to 9 others.
        /// </summary>
        private void SetComboBoxItems() {
            Tuple<String, TaxonomyNode> ToComboBoxItem(TaxonomyNode node)
                => Tuple.Create( node.GetDisplayName(CurrentGuiLanguage), node );

            RecentSpecies_ComboBox.SuspendLayout();
            RecentSpecies_ComboBox.BeginUpdate();
            try {
                RecentSpecies_ComboBox.Items.Clear();
                // An empty or missing list leaves the combo box empty; finally still ends the
                // update.
                if( (RecentTreeSpecies  ?.Count ?? 0)==0 ) {
                    return;
                }
                TaxonomyNode selectedSpecies = SelectedNode;
                Tuple<String, TaxonomyNode>[] items;
                if( selectedSpecies==null ) {
                    items = RecentTreeSpecies.Take( 10 )
                        .Select( ToComboBoxItem )
                        .ToArray();
                }
                else {
                    // Example: with 12 recent nodes and the selected one at position 5, the items
                    // are the selection followed by the first 9 other nodes, skipping any with the
                    // same Id.
                    items = new[] { ToComboBoxItem(selectedSpecies) }
                        .Concat( RecentTreeSpecies.Where( node => node.Id!=selectedSpecies.Id ).Take( 9 )
                            .Select( ToComboBoxItem ) )
                        .ToArray();
                }
                RecentSpecies_ComboBox.Items.AddRange( items );

                // nameof yields just "Item1"; the generic arguments have no effect.
                RecentSpecies_ComboBox.DisplayMember = nameof( Tuple<Boolean, Int32>.Item1 );
            }
            finally {
                RecentSpecies_ComboBox.EndUpdate();
                RecentSpecies_ComboBox.ResumeLayout();
            }
        }

        /// <summary>
        /// Linear scan that matches on Id, so an equal node with a different reference is still
        /// found; returns -1 when nothing matches, which clears the selection when passed to
        /// SetComboBoxSelection.
        /// </summary>
        private int IndexOfItem(TaxonomyNode node) {
            for( int index = 0; index < RecentSpecies_ComboBox.Items.Count; index++ ) {
                Tuple < string, TaxonomyNode > item = (Tuple<String, TaxonomyNode>)RecentSpecies_ComboBox.Items[index];
                if( item.Item2?.Id==node?.Id ) {
                    return index;
                }
            }
            return -1;
        }

        private void RecentSpecies_ComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            Tuple<String, TaxonomyNode> selectedItem = (Tuple<String, TaxonomyNode>)RecentSpecies_ComboBox.SelectedItem;
            // A user's pick goes through the full setter, so the picked node is also pushed to the
            // recent list and SelectedNodeChanged fires.
            SelectedNode = selectedItem.Item2;
        }

        private void SuppressIndexChanged(Boolean suppress) {

#pragma warning disable CA1303 // Az értékek nem vizsgálhatók le státikus módon, így nem is globalizálhatók
            if( suppress ) {
                RecentSpecies_ComboBox.SelectedIndexChanged -= RecentSpecies_ComboBox_SelectedIndexChanged;
            }
            else {
                RecentSpecies_ComboBox.SelectedIndexChanged += RecentSpecies_ComboBox_SelectedIndexChanged;
            }
#pragma warning restore CA1303 // Az értékek nem vizsgálhatók le státikus módon, így nem is globalizálhatók

        }

        private void SetComboBoxBackground(Boolean error) {
            RecentSpecies_ComboBox.BackColor = error ? System.Drawing.Color.Salmon : System.Drawing.Color.Empty;
        }

        private void RecentSpecies_ComboBox_DropDown(object sender, EventArgs e) {
            // When there is nothing to list, opening the drop-down raises FindTreeSpeciesClicked
            // instead. BeginInvoke defers closing the drop-down until the DropDown event has
            // finished.
            if( (RecentTreeSpecies?.Count??0)==0 && SelectedNode==null ) {
                FindTreeSpeciesClicked?.Invoke( this, EventArgs.Empty );
                this.BeginInvoke( new Func < Boolean >( () => RecentSpecies_ComboBox.DroppedDown = false ) );
            }
        }

        /// <summary>
        /// Rebuilds the items so that the selected node moves to the top, then reselects it without
        /// raising a change.
        /// </summary>
        private void RecentSpecies_ComboBox_LostFocus(object sender, EventArgs e) {
            SetComboBoxItems();
            int index = IndexOfItem(SelectedNode);
            SetComboBoxSelection( index, true );
        }

        public event EventHandler FindTreeSpeciesClicked;

        private void FindTreeSpecies_Button_Click(object sender, EventArgs e) {
            FindTreeSpeciesClicked?.Invoke( this, EventArgs.Empty );
        }

        private void RecentSpecies_ComboBox_SizeChanged(object sender, EventArgs e) {
            RecentSpecies_ComboBox.Refresh();
        }

        /// <summary>
        /// Assigning null goes through the setter, which sets the error colour, so the line after
        /// it overrides the colour with indicateError. If the selection is already null the setter
        /// returns early, and only the colour changes.
        /// </summary>
        [SuppressMessage( "Performance", "HAA0502:Explicit new reference type allocation", Justification = "Tuple ctor" )]
        public void ClearSelectedNode(Boolean indicateError) {
            SelectedNode = null;
            SetComboBoxBackground( indicateError );
        }

#pragma warning disable CA1062 // Validate arguments of public methods

        [Browsable( true )]
        [DefaultValue( false )]
        public Boolean ShowClearSelectionButton_CallFromUI {
            // The property maps straight onto the button's Visible state, so it has no backing
            // field.
            get => ClearSelection_Button.Visible;
            set {
                if( ShowClearSelectionButton_CallFromUI==value ) {
                    return;
                }
                ClearSelection_Button.Visible = value;
                UpdateClearSelectionButtonEnabled();
            }
        }

        private void UpdateClearSelectionButtonEnabled() {
            ClearSelection_Button.Enabled = SelectedNode != null;
        }

        private void ClearSelection_Button_Click(object sender, EventArgs e) {
            var trans = CurrentTranslations;
            // The null-conditional leaves message and caption null if no translations are loaded.
            string message = trans?[nameof( Taxonomy2RecentListView ), "ConfirmClearSelectionMsgBox_Text", true];
            string caption = trans?["Common", "Warning", true];

            // MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter does not
            // clear the selection.
            var result = MessageBox.Show( ParentForm, message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2 );
            if( result != DialogResult.Yes ) {
                return;
            }

            // No error colour is used, because clearing was confirmed by the user.
            ClearSelectedNode( false );
            Form parentForm = ParentForm;
            if( parentForm != null ) {
                parentForm.ActiveControl = null; // Ha Taxonomy2RecentListView-on belül vagyunk, akkor a ComboBox-on állunk -> Ekkor nem változtat a SelectedNode
            }
        }
        
        /// <summary>
        /// Calls OnLanguageChanged once right after registering, so CurrentTranslations is filled
        /// before the first language change.
        /// </summary>
        private void ListenToLanguageChangedEvent() {
            WinFormsUtils.Register(this);
            ((WinFormsUtils.IWeakLanguageChangedHandler)this).OnLanguageChanged();
        }

        void WinFormsUtils.IWeakLanguageChangedHandler.OnLanguageChanged() {
            CurrentTranslations = Taxonomy2FindNodeForm.GetCurrentTranslations(null);
        }

        private Translation3.TranslationDictionary CurrentTranslations { get; set; }

        /// <summary>
        /// Rebuilds the items for a changed list or language and reselects with events suppressed,
        /// so SelectedNode, the recent list and SelectedNodeChanged are left untouched; if the node
        /// is no longer listed, nothing is reselected.
        /// </summary>
        public void ReloadItemsWhilePreservingSelection() {
            TaxonomyNode selectedSpecies = SelectedNode;
            SetComboBoxItems();
            if( selectedSpecies!=null ) {
                int index = IndexOfItem(selectedSpecies);
                if( index!=-1 ) {
                    SetComboBoxSelection( index, true );
                }
            }
        }

        protected override void Dispose(Boolean disposing) {
            if( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Lays out a single-row table: the combo box fills the 100% column and the two buttons sit
        /// in the size-to-content columns to its right.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( Taxonomy2RecentListView ) );
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.FindTreeSpecies_Button = new System.Windows.Forms.Button();
            this.RecentSpecies_ComboBox = new System.Windows.Forms.ComboBox();
            this.ClearSelection_Button = new System.Windows.Forms.Button();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.ColumnCount = 3;
            this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
            this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle() );
            this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle() );
            this.tableLayoutPanel.Controls.Add( this.ClearSelection_Button, 2, 0 );
            this.tableLayoutPanel.Controls.Add( this.FindTreeSpecies_Button, 1, 0 );
            this.tableLayoutPanel.Controls.Add( this.RecentSpecies_ComboBox, 0, 0 );
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point( 0, 0 );
            this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding( 0 );
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 1;
            this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
            this.tableLayoutPanel.Size = new System.Drawing.Size( 264, 32 );
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // FindTreeSpecies_Button
            // 
            this.FindTreeSpecies_Button.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.FindTreeSpecies_Button.Image = ((System.Drawing.Image)(resources.GetObject( "FindTreeSpecies_Button.Image" )));
            this.FindTreeSpecies_Button.Location = new System.Drawing.Point( 209, 3 );
            this.FindTreeSpecies_Button.Margin = new System.Windows.Forms.Padding( 3, 0, 0, 0 );
            this.FindTreeSpecies_Button.Name = "FindTreeSpecies_Button";
            this.FindTreeSpecies_Button.Padding = new System.Windows.Forms.Padding( 0, 1, 0, 0 );
            this.FindTreeSpecies_Button.Size = new System.Drawing.Size( 26, 25 );
            this.FindTreeSpecies_Button.TabIndex = 2;
            this.FindTreeSpecies_Button.UseVisualStyleBackColor = true;
            this.FindTreeSpecies_Button.Click += new System.EventHandler( this.FindTreeSpecies_Button_Click );
            // 
            // RecentSpecies_ComboBox
            // 
            this.RecentSpecies_ComboBox.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.RecentSpecies_ComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.RecentSpecies_ComboBox.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.RecentSpecies_ComboBox.FormattingEnabled = true;
            this.RecentSpecies_ComboBox.Location = new System.Drawing.Point( 0, 5 );
            this.RecentSpecies_ComboBox.Margin = new System.Windows.Forms.Padding( 0, 0, 3, 0 );
            this.RecentSpecies_ComboBox.Name = "RecentSpecies_ComboBox";
            this.RecentSpecies_ComboBox.Size = new System.Drawing.Size( 203, 21 );
            this.RecentSpecies_ComboBox.TabIndex = 0;
            this.RecentSpecies_ComboBox.DropDown += new System.EventHandler( this.RecentSpecies_ComboBox_DropDown );
            this.RecentSpecies_ComboBox.SelectedIndexChanged += new System.EventHandler( this.RecentSpecies_ComboBox_SelectedIndexChanged );
            this.RecentSpecies_ComboBox.SizeChanged += new System.EventHandler( this.RecentSpecies_ComboBox_SizeChanged );
            // 
            // ClearSelection_Button
            // 
            this.ClearSelection_Button.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.ClearSelection_Button.Image = ((System.Drawing.Image)(resources.GetObject( "ClearSelection_Button.Image" )));
            this.ClearSelection_Button.Location = new System.Drawing.Point( 238, 3 );
            this.ClearSelection_Button.Margin = new System.Windows.Forms.Padding( 3, 0, 0, 0 );
            this.ClearSelection_Button.Name = "ClearSelection_Button";
            this.ClearSelection_Button.Padding = new System.Windows.Forms.Padding( 0, 1, 0, 0 );
            this.ClearSelection_Button.Size = new System.Drawing.Size( 26, 25 );
            this.ClearSelection_Button.TabIndex = 3;
            this.ClearSelection_Button.UseVisualStyleBackColor = true;
            this.ClearSelection_Button.Click += new System.EventHandler( this.ClearSelection_Button_Click );
            // 
            // Taxonomy2RecentListView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add( this.tableLayoutPanel );
            this.Name = "Taxonomy2RecentListView";
            this.Size = new System.Drawing.Size( 264, 32 );
            this.tableLayoutPanel.ResumeLayout( false );
            this.ResumeLayout( false );
        }
    }
}
