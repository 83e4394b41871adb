using System.ComponentModel;
using System.Windows.Forms;

namespace Zennorio.Taxonomy2.WinForms
{
    partial class Taxonomy2FindNodeForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Taxonomy2FindNodeForm));
            this.tableLayoutPanelOkCancel = new System.Windows.Forms.TableLayoutPanel();
            this.OK_Button = new System.Windows.Forms.Button();
            this.Cancel_Button = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageList = new System.Windows.Forms.TabPage();
            this.splitContainer_Table = new System.Windows.Forms.SplitContainer();
            this.SpeciesBox_Table = new System.Windows.Forms.GroupBox();
            this.searchTableLayoutPanel_Table = new System.Windows.Forms.TableLayoutPanel();
            this.taxonomyNodeTable = new Zennorio.Taxonomy2.WinForms.TaxonomyNodeTable();
            this.Search_Label_Table = new System.Windows.Forms.Label();
            this.tbSearch_Table = new System.Windows.Forms.TextBox();
            this.taxonomy2NodeView_Table = new Zennorio.Taxonomy2.WinForms.Taxonomy2NodeView();
            this.tabPageTree = new System.Windows.Forms.TabPage();
            this.splitContainer_Tree = new System.Windows.Forms.SplitContainer();
            this.SpeciesBox_Tree = new System.Windows.Forms.GroupBox();
            this.searchTableLayoutPanel_Tree = new System.Windows.Forms.TableLayoutPanel();
            this.Search_Label_Tree = new System.Windows.Forms.Label();
            this.taxonomyTreeView = new Zennorio.Taxonomy2.WinForms.Taxonomy2TreeView();
            this.tbSearch_Tree = new System.Windows.Forms.TextBox();
            this.SearchNext_Button_Tree = new System.Windows.Forms.Button();
            this.taxonomy2NodeView_Tree = new Zennorio.Taxonomy2.WinForms.Taxonomy2NodeView();
            this.tableLayoutPanelOkCancel.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabPageList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Table)).BeginInit();
            this.splitContainer_Table.Panel1.SuspendLayout();
            this.splitContainer_Table.Panel2.SuspendLayout();
            this.splitContainer_Table.SuspendLayout();
            this.SpeciesBox_Table.SuspendLayout();
            this.searchTableLayoutPanel_Table.SuspendLayout();
            this.tabPageTree.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Tree)).BeginInit();
            this.splitContainer_Tree.Panel1.SuspendLayout();
            this.splitContainer_Tree.Panel2.SuspendLayout();
            this.splitContainer_Tree.SuspendLayout();
            this.SpeciesBox_Tree.SuspendLayout();
            this.searchTableLayoutPanel_Tree.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanelOkCancel
            // 
            this.tableLayoutPanelOkCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanelOkCancel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanelOkCancel.ColumnCount = 3;
            this.tableLayoutPanelOkCancel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelOkCancel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelOkCancel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelOkCancel.Controls.Add(this.OK_Button, 1, 0);
            this.tableLayoutPanelOkCancel.Controls.Add(this.Cancel_Button, 2, 0);
            this.tableLayoutPanelOkCancel.Location = new System.Drawing.Point(12, 518);
            this.tableLayoutPanelOkCancel.Margin = new System.Windows.Forms.Padding(3, 5, 6, 6);
            this.tableLayoutPanelOkCancel.Name = "tableLayoutPanelOkCancel";
            this.tableLayoutPanelOkCancel.RowCount = 1;
            this.tableLayoutPanelOkCancel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelOkCancel.Size = new System.Drawing.Size(460, 29);
            this.tableLayoutPanelOkCancel.TabIndex = 8;
            // 
            // OK_Button
            // 
            this.OK_Button.AutoSize = true;
            this.OK_Button.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.OK_Button.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OK_Button.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OK_Button.Location = new System.Drawing.Point(338, 0);
            this.OK_Button.Margin = new System.Windows.Forms.Padding(0);
            this.OK_Button.Name = "OK_Button";
            this.OK_Button.Padding = new System.Windows.Forms.Padding(10, 3, 10, 3);
            this.OK_Button.Size = new System.Drawing.Size(52, 29);
            this.OK_Button.TabIndex = 26;
            this.OK_Button.Text = "&OK";
            this.OK_Button.UseVisualStyleBackColor = true;
            // 
            // Cancel_Button
            // 
            this.Cancel_Button.AutoSize = true;
            this.Cancel_Button.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Cancel_Button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel_Button.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Cancel_Button.Location = new System.Drawing.Point(398, 0);
            this.Cancel_Button.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.Cancel_Button.Name = "Cancel_Button";
            this.Cancel_Button.Padding = new System.Windows.Forms.Padding(6, 3, 6, 3);
            this.Cancel_Button.Size = new System.Drawing.Size(62, 29);
            this.Cancel_Button.TabIndex = 27;
            this.Cancel_Button.Text = "&Cancel";
            this.Cancel_Button.UseVisualStyleBackColor = true;
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Controls.Add(this.tabPageList);
            this.tabControl.Controls.Add(this.tabPageTree);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(460, 498);
            this.tabControl.TabIndex = 9;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // tabPageList
            // 
            this.tabPageList.Controls.Add(this.splitContainer_Table);
            this.tabPageList.Location = new System.Drawing.Point(4, 22);
            this.tabPageList.Name = "tabPageList";
            this.tabPageList.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.tabPageList.Size = new System.Drawing.Size(452, 472);
            this.tabPageList.TabIndex = 1;
            this.tabPageList.Text = "List View";
            this.tabPageList.UseVisualStyleBackColor = true;
            // 
            // splitContainer_Table
            // 
            this.splitContainer_Table.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Table.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer_Table.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer_Table.Location = new System.Drawing.Point(0, 5);
            this.splitContainer_Table.Name = "splitContainer_Table";
            this.splitContainer_Table.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer_Table.Panel1
            // 
            this.splitContainer_Table.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Table.Panel1.Controls.Add(this.SpeciesBox_Table);
            // 
            // splitContainer_Table.Panel2
            // 
            this.splitContainer_Table.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Table.Panel2.Controls.Add(this.taxonomy2NodeView_Table);
            this.splitContainer_Table.Size = new System.Drawing.Size(452, 467);
            this.splitContainer_Table.SplitterDistance = 423;
            this.splitContainer_Table.SplitterWidth = 8;
            this.splitContainer_Table.TabIndex = 1;
            this.splitContainer_Table.TabStop = false;
            this.splitContainer_Table.MouseEnter += new System.EventHandler(this.Splitter_MouseEnter);
            this.splitContainer_Table.MouseLeave += new System.EventHandler(this.Splitter_MouseLeave);
            this.splitContainer_Table.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Splitter_MouseUp);
            // 
            // SpeciesBox_Table
            // 
            this.SpeciesBox_Table.Controls.Add(this.searchTableLayoutPanel_Table);
            this.SpeciesBox_Table.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SpeciesBox_Table.Location = new System.Drawing.Point(0, 0);
            this.SpeciesBox_Table.Name = "SpeciesBox_Table";
            this.SpeciesBox_Table.Size = new System.Drawing.Size(452, 423);
            this.SpeciesBox_Table.TabIndex = 1;
            this.SpeciesBox_Table.TabStop = false;
            this.SpeciesBox_Table.Text = "Tree species:";
            // 
            // searchTableLayoutPanel_Table
            // 
            this.searchTableLayoutPanel_Table.AutoSize = true;
            this.searchTableLayoutPanel_Table.ColumnCount = 2;
            this.searchTableLayoutPanel_Table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.searchTableLayoutPanel_Table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.searchTableLayoutPanel_Table.Controls.Add(this.taxonomyNodeTable, 0, 1);
            this.searchTableLayoutPanel_Table.Controls.Add(this.Search_Label_Table, 0, 0);
            this.searchTableLayoutPanel_Table.Controls.Add(this.tbSearch_Table, 1, 0);
            this.searchTableLayoutPanel_Table.Dock = System.Windows.Forms.DockStyle.Fill;
            this.searchTableLayoutPanel_Table.Location = new System.Drawing.Point(3, 16);
            this.searchTableLayoutPanel_Table.Margin = new System.Windows.Forms.Padding(0);
            this.searchTableLayoutPanel_Table.Name = "searchTableLayoutPanel_Table";
            this.searchTableLayoutPanel_Table.RowCount = 2;
            this.searchTableLayoutPanel_Table.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.searchTableLayoutPanel_Table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.searchTableLayoutPanel_Table.Size = new System.Drawing.Size(446, 404);
            this.searchTableLayoutPanel_Table.TabIndex = 9;
            // 
            // taxonomyNodeTable
            // 
            this.searchTableLayoutPanel_Table.SetColumnSpan(this.taxonomyNodeTable, 3);
            this.taxonomyNodeTable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxonomyNodeTable.FullRowSelect = true;
            this.taxonomyNodeTable.HideSelection = false;
            this.taxonomyNodeTable.Location = new System.Drawing.Point(3, 35);
            this.taxonomyNodeTable.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.taxonomyNodeTable.MultiSelect = false;
            this.taxonomyNodeTable.Name = "taxonomyNodeTable";
            this.taxonomyNodeTable.OwnerDraw = true;
            this.taxonomyNodeTable.Size = new System.Drawing.Size(440, 369);
            this.taxonomyNodeTable.TabIndex = 1;
            this.taxonomyNodeTable.UseCompatibleStateImageBehavior = false;
            this.taxonomyNodeTable.View = System.Windows.Forms.View.Details;
            this.taxonomyNodeTable.SelectedIndexChanged += new System.EventHandler(this.taxonomyNodeTable_SelectedIndexChanged);
            this.taxonomyNodeTable.DoubleClick += new System.EventHandler(this.taxonomyNodeTable_DoubleClick);
            // 
            // Search_Label_Table
            // 
            this.Search_Label_Table.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.Search_Label_Table.AutoSize = true;
            this.Search_Label_Table.Location = new System.Drawing.Point(0, 5);
            this.Search_Label_Table.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            this.Search_Label_Table.Name = "Search_Label_Table";
            this.Search_Label_Table.Size = new System.Drawing.Size(69, 13);
            this.Search_Label_Table.TabIndex = 7;
            this.Search_Label_Table.Text = "Search Tree:";
            // 
            // tbSearch_Table
            // 
            this.tbSearch_Table.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSearch_Table.Location = new System.Drawing.Point(75, 3);
            this.tbSearch_Table.Name = "tbSearch_Table";
            this.tbSearch_Table.Size = new System.Drawing.Size(368, 20);
            this.tbSearch_Table.TabIndex = 0;
            this.tbSearch_Table.TextChanged += new System.EventHandler(this.tbSearch_TextChanged);
            this.tbSearch_Table.KeyUp += new System.Windows.Forms.KeyEventHandler(this.tbSearch_KeyUp);
            // 
            // taxonomy2NodeView_Table
            // 
            this.taxonomy2NodeView_Table.AutoSize = true;
            this.taxonomy2NodeView_Table.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.taxonomy2NodeView_Table.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxonomy2NodeView_Table.Enabled = false;
            this.taxonomy2NodeView_Table.Location = new System.Drawing.Point(0, 0);
            this.taxonomy2NodeView_Table.MinimumSize = new System.Drawing.Size(280, 180);
            this.taxonomy2NodeView_Table.Name = "taxonomy2NodeView_Table";
            this.taxonomy2NodeView_Table.Size = new System.Drawing.Size(452, 180);
            this.taxonomy2NodeView_Table.TabIndex = 0;
            // 
            // tabPageTree
            // 
            this.tabPageTree.Controls.Add(this.splitContainer_Tree);
            this.tabPageTree.Location = new System.Drawing.Point(4, 22);
            this.tabPageTree.Name = "tabPageTree";
            this.tabPageTree.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.tabPageTree.Size = new System.Drawing.Size(452, 472);
            this.tabPageTree.TabIndex = 0;
            this.tabPageTree.Text = "Tree View";
            this.tabPageTree.UseVisualStyleBackColor = true;
            // 
            // splitContainer_Tree
            // 
            this.splitContainer_Tree.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer_Tree.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer_Tree.Location = new System.Drawing.Point(0, 5);
            this.splitContainer_Tree.Name = "splitContainer_Tree";
            this.splitContainer_Tree.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer_Tree.Panel1
            // 
            this.splitContainer_Tree.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Tree.Panel1.Controls.Add(this.SpeciesBox_Tree);
            // 
            // splitContainer_Tree.Panel2
            // 
            this.splitContainer_Tree.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer_Tree.Panel2.Controls.Add(this.taxonomy2NodeView_Tree);
            this.splitContainer_Tree.Size = new System.Drawing.Size(452, 467);
            this.splitContainer_Tree.SplitterDistance = 423;
            this.splitContainer_Tree.SplitterWidth = 8;
            this.splitContainer_Tree.TabIndex = 0;
            this.splitContainer_Tree.TabStop = false;
            this.splitContainer_Tree.MouseEnter += new System.EventHandler(this.Splitter_MouseEnter);
            this.splitContainer_Tree.MouseLeave += new System.EventHandler(this.Splitter_MouseLeave);
            this.splitContainer_Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Splitter_MouseUp);
            // 
            // SpeciesBox_Tree
            // 
            this.SpeciesBox_Tree.Controls.Add(this.searchTableLayoutPanel_Tree);
            this.SpeciesBox_Tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SpeciesBox_Tree.Location = new System.Drawing.Point(0, 0);
            this.SpeciesBox_Tree.Name = "SpeciesBox_Tree";
            this.SpeciesBox_Tree.Size = new System.Drawing.Size(452, 423);
            this.SpeciesBox_Tree.TabIndex = 1;
            this.SpeciesBox_Tree.TabStop = false;
            this.SpeciesBox_Tree.Text = "Tree species:";
            // 
            // searchTableLayoutPanel_Tree
            // 
            this.searchTableLayoutPanel_Tree.AutoSize = true;
            this.searchTableLayoutPanel_Tree.ColumnCount = 3;
            this.searchTableLayoutPanel_Tree.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.searchTableLayoutPanel_Tree.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.searchTableLayoutPanel_Tree.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.searchTableLayoutPanel_Tree.Controls.Add(this.Search_Label_Tree, 0, 0);
            this.searchTableLayoutPanel_Tree.Controls.Add(this.taxonomyTreeView, 0, 1);
            this.searchTableLayoutPanel_Tree.Controls.Add(this.tbSearch_Tree, 1, 0);
            this.searchTableLayoutPanel_Tree.Controls.Add(this.SearchNext_Button_Tree, 2, 0);
            this.searchTableLayoutPanel_Tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.searchTableLayoutPanel_Tree.Location = new System.Drawing.Point(3, 16);
            this.searchTableLayoutPanel_Tree.Margin = new System.Windows.Forms.Padding(0);
            this.searchTableLayoutPanel_Tree.Name = "searchTableLayoutPanel_Tree";
            this.searchTableLayoutPanel_Tree.RowCount = 2;
            this.searchTableLayoutPanel_Tree.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.searchTableLayoutPanel_Tree.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.searchTableLayoutPanel_Tree.Size = new System.Drawing.Size(446, 404);
            this.searchTableLayoutPanel_Tree.TabIndex = 9;
            // 
            // Search_Label_Tree
            // 
            this.Search_Label_Tree.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.Search_Label_Tree.AutoSize = true;
            this.Search_Label_Tree.Location = new System.Drawing.Point(0, 6);
            this.Search_Label_Tree.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            this.Search_Label_Tree.Name = "Search_Label_Tree";
            this.Search_Label_Tree.Size = new System.Drawing.Size(69, 13);
            this.Search_Label_Tree.TabIndex = 7;
            this.Search_Label_Tree.Text = "Search Tree:";
            // 
            // taxonomyTreeView
            // 
            this.searchTableLayoutPanel_Tree.SetColumnSpan(this.taxonomyTreeView, 3);
            this.taxonomyTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxonomyTreeView.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawText;
            this.taxonomyTreeView.HideSelection = false;
            this.taxonomyTreeView.Location = new System.Drawing.Point(3, 38);
            this.taxonomyTreeView.Margin = new System.Windows.Forms.Padding(3, 9, 3, 4);
            this.taxonomyTreeView.Name = "taxonomyTreeView";
            this.taxonomyTreeView.Size = new System.Drawing.Size(440, 362);
            this.taxonomyTreeView.TabIndex = 2;
            this.taxonomyTreeView.SelectedTaxonomyNodeChanged += new System.Action<TaxonomyNode>(this.taxonomyTreeView_SelectedTaxonomyNodeChanged);
            // 
            // tbSearch_Tree
            // 
            this.tbSearch_Tree.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSearch_Tree.Location = new System.Drawing.Point(75, 4);
            this.tbSearch_Tree.Name = "tbSearch_Tree";
            this.tbSearch_Tree.Size = new System.Drawing.Size(288, 20);
            this.tbSearch_Tree.TabIndex = 0;
            this.tbSearch_Tree.TextChanged += new System.EventHandler(this.tbSearch_TextChanged);
            this.tbSearch_Tree.KeyUp += new System.Windows.Forms.KeyEventHandler(this.tbSearch_KeyUp);
            // 
            // SearchNext_Button_Tree
            // 
            this.SearchNext_Button_Tree.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.SearchNext_Button_Tree.AutoSize = true;
            this.SearchNext_Button_Tree.Image = ((System.Drawing.Image)(resources.GetObject("SearchNext_Button_Tree.Image")));
            this.SearchNext_Button_Tree.Location = new System.Drawing.Point(369, 3);
            this.SearchNext_Button_Tree.Margin = new System.Windows.Forms.Padding(3, 3, 2, 3);
            this.SearchNext_Button_Tree.MinimumSize = new System.Drawing.Size(75, 0);
            this.SearchNext_Button_Tree.Name = "SearchNext_Button_Tree";
            this.SearchNext_Button_Tree.Size = new System.Drawing.Size(75, 23);
            this.SearchNext_Button_Tree.TabIndex = 1;
            this.SearchNext_Button_Tree.Text = "Next";
            this.SearchNext_Button_Tree.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.SearchNext_Button_Tree.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.SearchNext_Button_Tree.UseVisualStyleBackColor = true;
            this.SearchNext_Button_Tree.Click += new System.EventHandler(this.SearchNext_Button_Click);
            // 
            // taxonomy2NodeView_Tree
            // 
            this.taxonomy2NodeView_Tree.AutoSize = true;
            this.taxonomy2NodeView_Tree.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.taxonomy2NodeView_Tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxonomy2NodeView_Tree.Enabled = false;
            this.taxonomy2NodeView_Tree.Location = new System.Drawing.Point(0, 0);
            this.taxonomy2NodeView_Tree.MinimumSize = new System.Drawing.Size(280, 180);
            this.taxonomy2NodeView_Tree.Name = "taxonomy2NodeView_Tree";
            this.taxonomy2NodeView_Tree.Size = new System.Drawing.Size(452, 180);
            this.taxonomy2NodeView_Tree.TabIndex = 0;
            // 
            // Taxonomy2FindNodeForm
            // 
            this.AcceptButton = this.OK_Button;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.Cancel_Button;
            this.ClientSize = new System.Drawing.Size(484, 561);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.tableLayoutPanelOkCancel);
            this.KeyPreview = true;
            this.Name = Catalog;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = Catalog;
            this.Load += new System.EventHandler(this.Taxonomy2FindNodeForm_Load);
            this.ResizeEnd += new System.EventHandler(Taxonomy2FindNodeForm_ResizeEnd);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FindTaxonomyNodeForm_KeyDown);
            this.tableLayoutPanelOkCancel.ResumeLayout(false);
            this.tableLayoutPanelOkCancel.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.tabPageList.ResumeLayout(false);
            this.splitContainer_Table.Panel1.ResumeLayout(false);
            this.splitContainer_Table.Panel2.ResumeLayout(false);
            this.splitContainer_Table.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Table)).EndInit();
            this.splitContainer_Table.ResumeLayout(false);
            this.SpeciesBox_Table.ResumeLayout(false);
            this.SpeciesBox_Table.PerformLayout();
            this.searchTableLayoutPanel_Table.ResumeLayout(false);
            this.searchTableLayoutPanel_Table.PerformLayout();
            this.tabPageTree.ResumeLayout(false);
            this.splitContainer_Tree.Panel1.ResumeLayout(false);
            this.splitContainer_Tree.Panel2.ResumeLayout(false);
            this.splitContainer_Tree.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Tree)).EndInit();
            this.splitContainer_Tree.ResumeLayout(false);
            this.SpeciesBox_Tree.ResumeLayout(false);
            this.SpeciesBox_Tree.PerformLayout();
            this.searchTableLayoutPanel_Tree.ResumeLayout(false);
            this.searchTableLayoutPanel_Tree.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer_Tree;
        private Taxonomy2TreeView taxonomyTreeView;
        private Taxonomy2NodeView taxonomy2NodeView_Tree;
        private System.Windows.Forms.GroupBox SpeciesBox_Tree;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelOkCancel;
        private System.Windows.Forms.Button OK_Button;
        private System.Windows.Forms.Button Cancel_Button;
        private System.Windows.Forms.TextBox tbSearch_Tree;
        private System.Windows.Forms.Label Search_Label_Tree;
        private System.Windows.Forms.Button SearchNext_Button_Tree;
        private System.Windows.Forms.TableLayoutPanel searchTableLayoutPanel_Tree;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPageTree;
        private System.Windows.Forms.TabPage tabPageList;
        private System.Windows.Forms.SplitContainer splitContainer_Table;
        private System.Windows.Forms.GroupBox SpeciesBox_Table;
        private System.Windows.Forms.TableLayoutPanel searchTableLayoutPanel_Table;
        private System.Windows.Forms.Label Search_Label_Table;
        private System.Windows.Forms.TextBox tbSearch_Table;
        private Taxonomy2NodeView taxonomy2NodeView_Table;
        private TaxonomyNodeTable taxonomyNodeTable;
    }
}
