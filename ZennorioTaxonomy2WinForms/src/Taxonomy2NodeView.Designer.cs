namespace Zennorio.Taxonomy2.WinForms
{
  partial class Taxonomy2NodeView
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

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.LatinName_Label = new System.Windows.Forms.Label();
      this.TranslatedName_Label = new System.Windows.Forms.Label();
      this.Properties_Box = new System.Windows.Forms.GroupBox();
      this.groupBoxTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
      this.nameTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
      this.tbNameTranslation = new System.Windows.Forms.TextBox();
      this.tbName = new System.Windows.Forms.TextBox();
      this.Properties_TableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
      this.ElasticLimit_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.ElasticLimitValue_Label = new System.Windows.Forms.Label();
      this.ElasticLimit_Label = new System.Windows.Forms.Label();
      this.A_Label = new System.Windows.Forms.Label();
      this.Density_Label = new System.Windows.Forms.Label();
      this.DragFactor_Label = new System.Windows.Forms.Label();
      this.MOR_Label = new System.Windows.Forms.Label();
      this.RadialRefVelocity_Label = new System.Windows.Forms.Label();
      this.AValue_Label = new System.Windows.Forms.Label();
      this.DensityValue_Label = new System.Windows.Forms.Label();
      this.DragFactorValue_Label = new System.Windows.Forms.Label();
      this.MORValue_Label = new System.Windows.Forms.Label();
      this.RadialRefVelocityValue_Label = new System.Windows.Forms.Label();
      this.A_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.Density_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.DragFactor_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.MOR_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.RadialRefVelocity_ContextHelp = new Zennorio.Taxonomy2.WinForms.ContextHelpControl();
      this.Properties_Box.SuspendLayout();
      this.groupBoxTableLayoutPanel.SuspendLayout();
      this.nameTableLayoutPanel.SuspendLayout();
      this.Properties_TableLayoutPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // LatinName_Label
      // 
      this.LatinName_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.LatinName_Label.AutoSize = true;
      this.LatinName_Label.Location = new System.Drawing.Point(0, 6);
      this.LatinName_Label.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
      this.LatinName_Label.Name = "LatinName_Label";
      this.LatinName_Label.Size = new System.Drawing.Size(33, 13);
      this.LatinName_Label.TabIndex = 0;
      this.LatinName_Label.Text = "Latin:";
      // 
      // TranslatedName_Label
      // 
      this.TranslatedName_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.TranslatedName_Label.AutoSize = true;
      this.TranslatedName_Label.Location = new System.Drawing.Point(0, 32);
      this.TranslatedName_Label.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
      this.TranslatedName_Label.Name = "TranslatedName_Label";
      this.TranslatedName_Label.Size = new System.Drawing.Size(60, 13);
      this.TranslatedName_Label.TabIndex = 1;
      this.TranslatedName_Label.Text = "Translated:";
      // 
      // Properties_Box
      // 
      this.Properties_Box.AutoSize = true;
      this.Properties_Box.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.Properties_Box.Controls.Add(this.groupBoxTableLayoutPanel);
      this.Properties_Box.Dock = System.Windows.Forms.DockStyle.Fill;
      this.Properties_Box.Location = new System.Drawing.Point(0, 0);
      this.Properties_Box.Name = "Properties_Box";
      this.Properties_Box.Size = new System.Drawing.Size(399, 221);
      this.Properties_Box.TabIndex = 10;
      this.Properties_Box.TabStop = false;
      this.Properties_Box.Text = "Properties";
      // 
      // groupBoxTableLayoutPanel
      // 
      this.groupBoxTableLayoutPanel.AutoSize = true;
      this.groupBoxTableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.groupBoxTableLayoutPanel.ColumnCount = 1;
      this.groupBoxTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.groupBoxTableLayoutPanel.Controls.Add(this.nameTableLayoutPanel, 0, 0);
      this.groupBoxTableLayoutPanel.Controls.Add(this.Properties_TableLayoutPanel, 0, 1);
      this.groupBoxTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.groupBoxTableLayoutPanel.Location = new System.Drawing.Point(3, 16);
      this.groupBoxTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
      this.groupBoxTableLayoutPanel.Name = "groupBoxTableLayoutPanel";
      this.groupBoxTableLayoutPanel.RowCount = 2;
      this.groupBoxTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.groupBoxTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.groupBoxTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
      this.groupBoxTableLayoutPanel.Size = new System.Drawing.Size(393, 202);
      this.groupBoxTableLayoutPanel.TabIndex = 14;
      // 
      // nameTableLayoutPanel
      // 
      this.nameTableLayoutPanel.AutoSize = true;
      this.nameTableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.nameTableLayoutPanel.ColumnCount = 2;
      this.nameTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
      this.nameTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.nameTableLayoutPanel.Controls.Add(this.tbNameTranslation, 1, 1);
      this.nameTableLayoutPanel.Controls.Add(this.tbName, 1, 0);
      this.nameTableLayoutPanel.Controls.Add(this.TranslatedName_Label, 0, 1);
      this.nameTableLayoutPanel.Controls.Add(this.LatinName_Label, 0, 0);
      this.nameTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.nameTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
      this.nameTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
      this.nameTableLayoutPanel.Name = "nameTableLayoutPanel";
      this.nameTableLayoutPanel.RowCount = 2;
      this.nameTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.nameTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.nameTableLayoutPanel.Size = new System.Drawing.Size(393, 52);
      this.nameTableLayoutPanel.TabIndex = 4;
      // 
      // tbNameTranslation
      // 
      this.tbNameTranslation.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.tbNameTranslation.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
      this.tbNameTranslation.Location = new System.Drawing.Point(66, 29);
      this.tbNameTranslation.Name = "tbNameTranslation";
      this.tbNameTranslation.ReadOnly = true;
      this.tbNameTranslation.Size = new System.Drawing.Size(324, 20);
      this.tbNameTranslation.TabIndex = 3;
      // 
      // tbName
      // 
      this.tbName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.tbName.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
      this.tbName.Location = new System.Drawing.Point(66, 3);
      this.tbName.Name = "tbName";
      this.tbName.ReadOnly = true;
      this.tbName.Size = new System.Drawing.Size(324, 20);
      this.tbName.TabIndex = 2;
      // 
      // Properties_TableLayoutPanel
      // 
      this.Properties_TableLayoutPanel.AutoSize = true;
      this.Properties_TableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.Properties_TableLayoutPanel.BackColor = System.Drawing.Color.White;
      this.Properties_TableLayoutPanel.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
      this.Properties_TableLayoutPanel.ColumnCount = 3;
      this.Properties_TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
      this.Properties_TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
      this.Properties_TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.Properties_TableLayoutPanel.Controls.Add(this.ElasticLimit_ContextHelp, 2, 3);
      this.Properties_TableLayoutPanel.Controls.Add(this.ElasticLimitValue_Label, 1, 3);
      this.Properties_TableLayoutPanel.Controls.Add(this.ElasticLimit_Label, 0, 3);
      this.Properties_TableLayoutPanel.Controls.Add(this.A_Label, 0, 0);
      this.Properties_TableLayoutPanel.Controls.Add(this.Density_Label, 0, 1);
      this.Properties_TableLayoutPanel.Controls.Add(this.DragFactor_Label, 0, 2);
      this.Properties_TableLayoutPanel.Controls.Add(this.MOR_Label, 0, 4);
      this.Properties_TableLayoutPanel.Controls.Add(this.RadialRefVelocity_Label, 0, 5);
      this.Properties_TableLayoutPanel.Controls.Add(this.AValue_Label, 1, 0);
      this.Properties_TableLayoutPanel.Controls.Add(this.DensityValue_Label, 1, 1);
      this.Properties_TableLayoutPanel.Controls.Add(this.DragFactorValue_Label, 1, 2);
      this.Properties_TableLayoutPanel.Controls.Add(this.MORValue_Label, 1, 4);
      this.Properties_TableLayoutPanel.Controls.Add(this.RadialRefVelocityValue_Label, 1, 5);
      this.Properties_TableLayoutPanel.Controls.Add(this.A_ContextHelp, 2, 0);
      this.Properties_TableLayoutPanel.Controls.Add(this.Density_ContextHelp, 2, 1);
      this.Properties_TableLayoutPanel.Controls.Add(this.DragFactor_ContextHelp, 2, 2);
      this.Properties_TableLayoutPanel.Controls.Add(this.MOR_ContextHelp, 2, 4);
      this.Properties_TableLayoutPanel.Controls.Add(this.RadialRefVelocity_ContextHelp, 2, 5);
      this.Properties_TableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.Properties_TableLayoutPanel.Location = new System.Drawing.Point(3, 58);
      this.Properties_TableLayoutPanel.Margin = new System.Windows.Forms.Padding(3, 0, 3, 4);
      this.Properties_TableLayoutPanel.Name = "Properties_TableLayoutPanel";
      this.Properties_TableLayoutPanel.RowCount = 7;
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.Properties_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.Properties_TableLayoutPanel.Size = new System.Drawing.Size(387, 140);
      this.Properties_TableLayoutPanel.TabIndex = 0;
      // 
      // ElasticLimit_ContextHelp
      // 
      this.ElasticLimit_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.ElasticLimit_ContextHelp.AutoSize = true;
      this.ElasticLimit_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.ElasticLimit_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.ElasticLimit_ContextHelp.Location = new System.Drawing.Point(231, 73);
      this.ElasticLimit_ContextHelp.Name = "ElasticLimit_ContextHelp";
      this.ElasticLimit_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.ElasticLimit_ContextHelp.TabIndex = 17;
      this.ElasticLimit_ContextHelp.TabStop = false;
      this.ElasticLimit_ContextHelp.ToolTipText = null;
      this.ElasticLimit_ContextHelp.ToolTipTitle = null;
      // 
      // ElasticLimitValue_Label
      // 
      this.ElasticLimitValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.ElasticLimitValue_Label.AutoSize = true;
      this.ElasticLimitValue_Label.Location = new System.Drawing.Point(196, 74);
      this.ElasticLimitValue_Label.Name = "ElasticLimitValue_Label";
      this.ElasticLimitValue_Label.Size = new System.Drawing.Size(28, 13);
      this.ElasticLimitValue_Label.TabIndex = 16;
      this.ElasticLimitValue_Label.Text = "0.12";
      this.ElasticLimitValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // ElasticLimit_Label
      // 
      this.ElasticLimit_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.ElasticLimit_Label.AutoSize = true;
      this.ElasticLimit_Label.Location = new System.Drawing.Point(4, 74);
      this.ElasticLimit_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.ElasticLimit_Label.Name = "ElasticLimit_Label";
      this.ElasticLimit_Label.Size = new System.Drawing.Size(59, 13);
      this.ElasticLimit_Label.TabIndex = 15;
      this.ElasticLimit_Label.Text = "ElasticLimit";
      this.ElasticLimit_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // A_Label
      // 
      this.A_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.A_Label.AutoSize = true;
      this.A_Label.Location = new System.Drawing.Point(4, 5);
      this.A_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.A_Label.Name = "A_Label";
      this.A_Label.Size = new System.Drawing.Size(14, 13);
      this.A_Label.TabIndex = 0;
      this.A_Label.Text = "A";
      this.A_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // Density_Label
      // 
      this.Density_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.Density_Label.AutoSize = true;
      this.Density_Label.Location = new System.Drawing.Point(4, 28);
      this.Density_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.Density_Label.Name = "Density_Label";
      this.Density_Label.Size = new System.Drawing.Size(42, 13);
      this.Density_Label.TabIndex = 1;
      this.Density_Label.Text = "Density";
      this.Density_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // DragFactor_Label
      // 
      this.DragFactor_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.DragFactor_Label.AutoSize = true;
      this.DragFactor_Label.Location = new System.Drawing.Point(4, 51);
      this.DragFactor_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.DragFactor_Label.Name = "DragFactor_Label";
      this.DragFactor_Label.Size = new System.Drawing.Size(60, 13);
      this.DragFactor_Label.TabIndex = 2;
      this.DragFactor_Label.Text = "DragFactor";
      this.DragFactor_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // MOR_Label
      // 
      this.MOR_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.MOR_Label.AutoSize = true;
      this.MOR_Label.Location = new System.Drawing.Point(4, 97);
      this.MOR_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.MOR_Label.Name = "MOR_Label";
      this.MOR_Label.Size = new System.Drawing.Size(32, 13);
      this.MOR_Label.TabIndex = 3;
      this.MOR_Label.Text = "MOR";
      this.MOR_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // RadialRefVelocity_Label
      // 
      this.RadialRefVelocity_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.RadialRefVelocity_Label.AutoSize = true;
      this.RadialRefVelocity_Label.Location = new System.Drawing.Point(4, 120);
      this.RadialRefVelocity_Label.Margin = new System.Windows.Forms.Padding(3, 0, 33, 0);
      this.RadialRefVelocity_Label.Name = "RadialRefVelocity_Label";
      this.RadialRefVelocity_Label.Size = new System.Drawing.Size(124, 13);
      this.RadialRefVelocity_Label.TabIndex = 4;
      this.RadialRefVelocity_Label.Text = "Radial reference velocity";
      this.RadialRefVelocity_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // AValue_Label
      // 
      this.AValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.AValue_Label.AutoSize = true;
      this.AValue_Label.Location = new System.Drawing.Point(196, 5);
      this.AValue_Label.Name = "AValue_Label";
      this.AValue_Label.Size = new System.Drawing.Size(28, 13);
      this.AValue_Label.TabIndex = 5;
      this.AValue_Label.Text = "0.12";
      this.AValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // DensityValue_Label
      // 
      this.DensityValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.DensityValue_Label.AutoSize = true;
      this.DensityValue_Label.Location = new System.Drawing.Point(165, 28);
      this.DensityValue_Label.Name = "DensityValue_Label";
      this.DensityValue_Label.Size = new System.Drawing.Size(59, 13);
      this.DensityValue_Label.TabIndex = 6;
      this.DensityValue_Label.Text = "123 kg/m3";
      this.DensityValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // DragFactorValue_Label
      // 
      this.DragFactorValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.DragFactorValue_Label.AutoSize = true;
      this.DragFactorValue_Label.Location = new System.Drawing.Point(196, 51);
      this.DragFactorValue_Label.Name = "DragFactorValue_Label";
      this.DragFactorValue_Label.Size = new System.Drawing.Size(28, 13);
      this.DragFactorValue_Label.TabIndex = 7;
      this.DragFactorValue_Label.Text = "0.12";
      this.DragFactorValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // MORValue_Label
      // 
      this.MORValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.MORValue_Label.AutoSize = true;
      this.MORValue_Label.Location = new System.Drawing.Point(180, 97);
      this.MORValue_Label.Name = "MORValue_Label";
      this.MORValue_Label.Size = new System.Drawing.Size(44, 13);
      this.MORValue_Label.TabIndex = 8;
      this.MORValue_Label.Text = "12 MPa";
      this.MORValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // RadialRefVelocityValue_Label
      // 
      this.RadialRefVelocityValue_Label.Anchor = System.Windows.Forms.AnchorStyles.Right;
      this.RadialRefVelocityValue_Label.AutoSize = true;
      this.RadialRefVelocityValue_Label.Location = new System.Drawing.Point(172, 120);
      this.RadialRefVelocityValue_Label.Name = "RadialRefVelocityValue_Label";
      this.RadialRefVelocityValue_Label.Size = new System.Drawing.Size(52, 13);
      this.RadialRefVelocityValue_Label.TabIndex = 9;
      this.RadialRefVelocityValue_Label.Text = "1234 m/s";
      this.RadialRefVelocityValue_Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // A_ContextHelp
      // 
      this.A_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.A_ContextHelp.AutoSize = true;
      this.A_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.A_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.A_ContextHelp.Location = new System.Drawing.Point(231, 4);
      this.A_ContextHelp.Name = "A_ContextHelp";
      this.A_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.A_ContextHelp.TabIndex = 10;
      this.A_ContextHelp.TabStop = false;
      this.A_ContextHelp.ToolTipText = null;
      this.A_ContextHelp.ToolTipTitle = null;
      // 
      // Density_ContextHelp
      // 
      this.Density_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.Density_ContextHelp.AutoSize = true;
      this.Density_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.Density_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.Density_ContextHelp.Location = new System.Drawing.Point(231, 27);
      this.Density_ContextHelp.Name = "Density_ContextHelp";
      this.Density_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.Density_ContextHelp.TabIndex = 11;
      this.Density_ContextHelp.TabStop = false;
      this.Density_ContextHelp.ToolTipText = null;
      this.Density_ContextHelp.ToolTipTitle = null;
      // 
      // DragFactor_ContextHelp
      // 
      this.DragFactor_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.DragFactor_ContextHelp.AutoSize = true;
      this.DragFactor_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.DragFactor_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.DragFactor_ContextHelp.Location = new System.Drawing.Point(231, 50);
      this.DragFactor_ContextHelp.Name = "DragFactor_ContextHelp";
      this.DragFactor_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.DragFactor_ContextHelp.TabIndex = 12;
      this.DragFactor_ContextHelp.TabStop = false;
      this.DragFactor_ContextHelp.ToolTipText = null;
      this.DragFactor_ContextHelp.ToolTipTitle = null;
      // 
      // MOR_ContextHelp
      // 
      this.MOR_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.MOR_ContextHelp.AutoSize = true;
      this.MOR_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.MOR_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.MOR_ContextHelp.Location = new System.Drawing.Point(231, 96);
      this.MOR_ContextHelp.Name = "MOR_ContextHelp";
      this.MOR_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.MOR_ContextHelp.TabIndex = 13;
      this.MOR_ContextHelp.TabStop = false;
      this.MOR_ContextHelp.ToolTipText = null;
      this.MOR_ContextHelp.ToolTipTitle = null;
      // 
      // RadialRefVelocity_ContextHelp
      // 
      this.RadialRefVelocity_ContextHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.RadialRefVelocity_ContextHelp.AutoSize = true;
      this.RadialRefVelocity_ContextHelp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.RadialRefVelocity_ContextHelp.BackColor = System.Drawing.Color.Red;
      this.RadialRefVelocity_ContextHelp.Location = new System.Drawing.Point(231, 119);
      this.RadialRefVelocity_ContextHelp.Name = "RadialRefVelocity_ContextHelp";
      this.RadialRefVelocity_ContextHelp.Size = new System.Drawing.Size(16, 16);
      this.RadialRefVelocity_ContextHelp.TabIndex = 14;
      this.RadialRefVelocity_ContextHelp.TabStop = false;
      this.RadialRefVelocity_ContextHelp.ToolTipText = null;
      this.RadialRefVelocity_ContextHelp.ToolTipTitle = null;
      // 
      // Taxonomy2NodeView
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSize = true;
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.Controls.Add(this.Properties_Box);
      this.Name = "Taxonomy2NodeView";
      this.Size = new System.Drawing.Size(399, 221);
      this.Load += new System.EventHandler(this.TaxonomyNodeView_Load);
      this.Properties_Box.ResumeLayout(false);
      this.Properties_Box.PerformLayout();
      this.groupBoxTableLayoutPanel.ResumeLayout(false);
      this.groupBoxTableLayoutPanel.PerformLayout();
      this.nameTableLayoutPanel.ResumeLayout(false);
      this.nameTableLayoutPanel.PerformLayout();
      this.Properties_TableLayoutPanel.ResumeLayout(false);
      this.Properties_TableLayoutPanel.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label LatinName_Label;
    private System.Windows.Forms.Label TranslatedName_Label;
    private System.Windows.Forms.GroupBox Properties_Box;
    private System.Windows.Forms.TextBox tbNameTranslation;
    private System.Windows.Forms.TextBox tbName;
    private System.Windows.Forms.TableLayoutPanel Properties_TableLayoutPanel;
    private System.Windows.Forms.Label A_Label;
    private System.Windows.Forms.Label Density_Label;
    private System.Windows.Forms.Label DragFactor_Label;
    private System.Windows.Forms.Label MOR_Label;
    private System.Windows.Forms.Label RadialRefVelocity_Label;
    private System.Windows.Forms.Label AValue_Label;
    private System.Windows.Forms.Label DensityValue_Label;
    private System.Windows.Forms.Label DragFactorValue_Label;
    private System.Windows.Forms.Label MORValue_Label;
    private System.Windows.Forms.Label RadialRefVelocityValue_Label;
    private ContextHelpControl A_ContextHelp;
    private ContextHelpControl Density_ContextHelp;
    private ContextHelpControl DragFactor_ContextHelp;
    private ContextHelpControl MOR_ContextHelp;
    private ContextHelpControl RadialRefVelocity_ContextHelp;
    private ContextHelpControl ElasticLimit_ContextHelp;
    private System.Windows.Forms.Label ElasticLimitValue_Label;
    private System.Windows.Forms.Label ElasticLimit_Label;
    private System.Windows.Forms.TableLayoutPanel groupBoxTableLayoutPanel;
    private System.Windows.Forms.TableLayoutPanel nameTableLayoutPanel;
  }
}
