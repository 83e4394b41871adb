using System;
using System.Windows.Forms;

namespace PullingView
{
    partial class MainForm
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.menuStrip = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.openToolStripMenuItem = new ToolStripMenuItem();
            this.saveToolStripMenuItem = new ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.saveReportToolStripMenuItem = new ToolStripMenuItem();
            this.aboveExitToolStripSeparator = new ToolStripSeparator();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.showManualToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.sendLogFilesToolStripMenuItem = new ToolStripMenuItem();
            this.gbRecent = new System.Windows.Forms.GroupBox();
            this.btOpenRecent = new System.Windows.Forms.Button();
            this.btCloseRecent = new System.Windows.Forms.Button();
            this.lbRecent = new System.Windows.Forms.ListBox();
            this.zedGraph = new ZedGraph.ZedGraphControl();
            this.btOpen = new System.Windows.Forms.Button();
            this.ckFilterTareForce = new System.Windows.Forms.CheckBox();
            this.gbFilters = new System.Windows.Forms.GroupBox();
            this.ckFilterMonoI = new System.Windows.Forms.CheckBox();
            this.ckFilterMonoF = new System.Windows.Forms.CheckBox();
            this.gbMeasurement = new System.Windows.Forms.GroupBox();
            this.scrollableMeasurementPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanelNameSpecies = new System.Windows.Forms.TableLayoutPanel();
            this.copyToClipboardButton = new System.Windows.Forms.Button();
            this.lbName = new System.Windows.Forms.Label();
            this.lbSpecies = new System.Windows.Forms.Label();
            this.tbName = new System.Windows.Forms.TextBox();
            this.taxonomy2RecentListView = new Zennorio.Taxonomy2.WinForms.Taxonomy2RecentListView();
            this.tbElasto2Height = new System.Windows.Forms.TextBox();
            this.tbElasto1Height = new System.Windows.Forms.TextBox();
            this.lbElasto2Height = new System.Windows.Forms.Label();
            this.lbElasto1Height = new System.Windows.Forms.Label();
            this.biomechTabControl = new System.Windows.Forms.TabControl();
            this.classicBiomechTabPage = new System.Windows.Forms.TabPage();
            this.editUniformPhotBiomechButton = new System.Windows.Forms.Button();
            this.uniformBiomechComboBox = new System.Windows.Forms.ComboBox();
            this.uniformBiomechanicsMenuButton = new System.Windows.Forms.Button();
            this.lbWind = new System.Windows.Forms.Label();
            this.lbCrownArea = new System.Windows.Forms.Label();
            this.lbCrownCenter = new System.Windows.Forms.Label();
            this.tbWind = new System.Windows.Forms.TextBox();
            this.tbCrownArea = new System.Windows.Forms.TextBox();
            this.tbCrownCenterHeight = new System.Windows.Forms.TextBox();
            this.en1991BiomechTabPage = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.en1991TorqueValueLabel = new System.Windows.Forms.Label();
            this.en1991CrownAreaLabel = new System.Windows.Forms.Label();
            this.en1991CrownAreaValueLabel = new System.Windows.Forms.Label();
            this.en1991TorqueLabel = new System.Windows.Forms.Label();
            this.en1991BiomechanicsMenuButton = new System.Windows.Forms.Button();
            this.showEN1991BiomechanicsButton = new System.Windows.Forms.Button();
            this.tbElasticLimit = new System.Windows.Forms.TextBox();
            this.lbElasticLimit = new System.Windows.Forms.Label();
            this.tbDrag = new System.Windows.Forms.TextBox();
            this.tbAnchorTreeDistance = new System.Windows.Forms.TextBox();
            this.tbAnchorTreeLevel = new System.Windows.Forms.TextBox();
            this.tbRopeHeight = new System.Windows.Forms.TextBox();
            this.lbDrag = new System.Windows.Forms.Label();
            this.lbAnchTreeDist = new System.Windows.Forms.Label();
            this.lbAnchTreeLevel = new System.Windows.Forms.Label();
            this.lbRope = new System.Windows.Forms.Label();
            this.gbData = new System.Windows.Forms.GroupBox();
            this.tbData = new System.Windows.Forms.TextBox();
            this.btSave = new System.Windows.Forms.Button();
            this.btRecent = new System.Windows.Forms.Button();
            this.tcResults = new System.Windows.Forms.TabControl();
            this.tpInclino = new System.Windows.Forms.TabPage();
            this.pnResults = new System.Windows.Forms.Panel();
            this.resultsTableLayoutPanel = new TableLayoutPanel();
            this.lbMwindUnit = new System.Windows.Forms.Label();
            this.lbMmaxUnit = new System.Windows.Forms.Label();
            this.lbFmaxUnit = new System.Windows.Forms.Label();
            this.lbAlpha = new System.Windows.Forms.Label();
            this.lbSF = new System.Windows.Forms.Label();
            this.lbFmax = new System.Windows.Forms.Label();
            this.lbMwind = new System.Windows.Forms.Label();
            this.lbMmax = new System.Windows.Forms.Label();
            this.lbAlphaValue = new System.Windows.Forms.Label();
            this.lbFmaxValue = new System.Windows.Forms.Label();
            this.lbMmaxValue = new System.Windows.Forms.Label();
            this.lbMwindValue = new System.Windows.Forms.Label();
            this.lbSFValue = new System.Windows.Forms.Label();
            this.lbAlphaUnit = new System.Windows.Forms.Label();
            this.lbResultsOnly = new System.Windows.Forms.Label();
            this.tpInclino2 = new System.Windows.Forms.TabPage();
            this.tpElasto1 = new System.Windows.Forms.TabPage();
            this.tpElasto2 = new System.Windows.Forms.TabPage();
            this.lblTiltWarning = new System.Windows.Forms.Label();
            this.languagesComboBox = new ComboBox();
            this.middleTableLayoutPanel = new TableLayoutPanel();
            this.btGraphMenu = new System.Windows.Forms.Button();
            this.biomechanicsMenuStrip = new ContextMenuStrip(this.components);
            this.importBiomechanicsMenuItem = new ToolStripMenuItem();
            this.deleteBiomechanicsMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.cancelBiomechanicsMenuItem = new ToolStripMenuItem();
            this.graphMenuStrip = new ContextMenuStrip(this.components);
            this.exportPlotToolStripMenuItem = new ToolStripMenuItem();
            this.resetZoomToolStripMenuItem = new ToolStripMenuItem();
            this.gbRecent.SuspendLayout();
            this.gbFilters.SuspendLayout();
            this.gbMeasurement.SuspendLayout();
            this.scrollableMeasurementPanel.SuspendLayout();
            this.tableLayoutPanelNameSpecies.SuspendLayout();
            this.biomechTabControl.SuspendLayout();
            this.classicBiomechTabPage.SuspendLayout();
            this.en1991BiomechTabPage.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.gbData.SuspendLayout();
            this.middleTableLayoutPanel.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.tcResults.SuspendLayout();
            this.tpInclino.SuspendLayout();
            this.pnResults.SuspendLayout();
            this.resultsTableLayoutPanel.SuspendLayout();
            this.biomechanicsMenuStrip.SuspendLayout();
            this.graphMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbRecent
            // 
            this.gbRecent.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.gbRecent.Controls.Add(this.btOpenRecent);
            this.gbRecent.Controls.Add(this.btCloseRecent);
            this.gbRecent.Controls.Add(this.lbRecent);
            this.gbRecent.Location = new System.Drawing.Point(665, 0);
            this.gbRecent.Name = "gbRecent";
            this.gbRecent.Size = new System.Drawing.Size(297, 678);
            this.gbRecent.TabIndex = 7;
            this.gbRecent.TabStop = false;
            this.gbRecent.Text = "Recent files";
            this.gbRecent.Visible = false;
            // 
            // btOpenRecent
            // 
            this.btOpenRecent.Location = new System.Drawing.Point(130, 19);
            this.btOpenRecent.Name = "btOpenRecent";
            this.btOpenRecent.Size = new System.Drawing.Size(115, 23);
            this.btOpenRecent.TabIndex = 1;
            this.btOpenRecent.Text = "OK";
            this.btOpenRecent.UseVisualStyleBackColor = true;
            this.btOpenRecent.Click += new System.EventHandler(this.btOpenRecent_Click);
            // 
            // btCloseRecent
            // 
            this.btCloseRecent.Location = new System.Drawing.Point(6, 19);
            this.btCloseRecent.Name = "btCloseRecent";
            this.btCloseRecent.Size = new System.Drawing.Size(115, 23);
            this.btCloseRecent.TabIndex = 0;
            this.btCloseRecent.Text = "Cancel";
            this.btCloseRecent.UseVisualStyleBackColor = true;
            this.btCloseRecent.Click += new System.EventHandler(this.btCloseRecent_Click);
            // 
            // lbRecent
            // 
            this.lbRecent.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lbRecent.FormattingEnabled = true;
            this.lbRecent.Location = new System.Drawing.Point(3, 55);
            this.lbRecent.Name = "lbRecent";
            this.lbRecent.Size = new System.Drawing.Size(291, 615);
            this.lbRecent.TabIndex = 0;
            this.lbRecent.DoubleClick += new System.EventHandler(this.lbRecent_DoubleClick);
            // 
            // zedGraph
            // 
            this.zedGraph.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.middleTableLayoutPanel.SetColumnSpan(this.zedGraph, 2);
            this.zedGraph.Location = new System.Drawing.Point(3, 26);
            this.zedGraph.Margin = new System.Windows.Forms.Padding(3, 0, 3, 1);
            this.zedGraph.Name = "zedGraph";
            this.zedGraph.ScrollGrace = 0D;
            this.zedGraph.ScrollMaxX = 0D;
            this.zedGraph.ScrollMaxY = 0D;
            this.zedGraph.ScrollMaxY2 = 0D;
            this.zedGraph.ScrollMinX = 0D;
            this.zedGraph.ScrollMinY = 0D;
            this.zedGraph.ScrollMinY2 = 0D;
            this.zedGraph.Size = new System.Drawing.Size(473, 651);
            this.zedGraph.TabIndex = 1;
            this.zedGraph.ContextMenuBuilder += new ZedGraph.ZedGraphControl.ContextMenuBuilderEventHandler(this.zedGraph_ContextMenuBuilder);
            // 
            // btOpen
            //
            this.btOpen.Location = new System.Drawing.Point(1, 24);
            this.btOpen.Name = "btOpen";
            this.btOpen.Size = new System.Drawing.Size(95, 23);
            this.btOpen.TabIndex = 1;
            this.btOpen.Text = "Open";
            this.btOpen.UseVisualStyleBackColor = true;
            this.btOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // ckFilterTareForce
            // 
            this.ckFilterTareForce.AutoSize = true;
            this.ckFilterTareForce.Checked = true;
            this.ckFilterTareForce.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckFilterTareForce.Location = new System.Drawing.Point(11, 19);
            this.ckFilterTareForce.Name = "ckFilterTareForce";
            this.ckFilterTareForce.Size = new System.Drawing.Size(135, 17);
            this.ckFilterTareForce.TabIndex = 0;
            this.ckFilterTareForce.Text = "Tare force at first value";
            this.ckFilterTareForce.UseVisualStyleBackColor = true;
            this.ckFilterTareForce.CheckedChanged += new System.EventHandler(this.ckFilters_Changed);
            // 
            // gbFilters
            // 
            this.gbFilters.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.gbFilters.Controls.Add(this.ckFilterMonoI);
            this.gbFilters.Controls.Add(this.ckFilterMonoF);
            this.gbFilters.Controls.Add(this.ckFilterTareForce);
            this.gbFilters.Location = new System.Drawing.Point(0, 593);
            this.gbFilters.Name = "gbFilters";
            this.gbFilters.Size = new System.Drawing.Size(297, 85);
            this.gbFilters.TabIndex = 6;
            this.gbFilters.TabStop = false;
            this.gbFilters.Text = "Filters";
            // 
            // ckFilterMonoI
            // 
            this.ckFilterMonoI.AutoSize = true;
            this.ckFilterMonoI.Checked = true;
            this.ckFilterMonoI.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckFilterMonoI.Location = new System.Drawing.Point(11, 63);
            this.ckFilterMonoI.Name = "ckFilterMonoI";
            this.ckFilterMonoI.Size = new System.Drawing.Size(151, 17);
            this.ckFilterMonoI.TabIndex = 2;
            this.ckFilterMonoI.Text = "Monotonicity for inclination";
            this.ckFilterMonoI.CheckedChanged += new System.EventHandler(this.ckFilters_Changed);
            // 
            // ckFilterMonoF
            // 
            this.ckFilterMonoF.AutoSize = true;
            this.ckFilterMonoF.Checked = true;
            this.ckFilterMonoF.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckFilterMonoF.Location = new System.Drawing.Point(11, 41);
            this.ckFilterMonoF.Name = "ckFilterMonoF";
            this.ckFilterMonoF.Size = new System.Drawing.Size(128, 17);
            this.ckFilterMonoF.TabIndex = 1;
            this.ckFilterMonoF.Text = "Monotonicity for force";
            this.ckFilterMonoF.UseVisualStyleBackColor = true;
            this.ckFilterMonoF.CheckedChanged += new System.EventHandler(this.ckFilters_Changed);
            // 
            // gbMeasurement
            // 
            this.gbMeasurement.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.gbMeasurement.Controls.Add(this.scrollableMeasurementPanel);
            this.gbMeasurement.Location = new System.Drawing.Point(1, 53);
            this.gbMeasurement.Name = "gbMeasurement";
            this.gbMeasurement.Padding = new System.Windows.Forms.Padding(3, 1, 3, 3);
            this.gbMeasurement.Size = new System.Drawing.Size(296, 403);
            this.gbMeasurement.TabIndex = 4;
            this.gbMeasurement.TabStop = false;
            this.gbMeasurement.Text = "Measurement";
            // 
            // scrollableMeasurementPanel
            // 
            this.scrollableMeasurementPanel.AutoScroll = true;
            this.scrollableMeasurementPanel.Controls.Add(this.tableLayoutPanelNameSpecies);
            this.scrollableMeasurementPanel.Controls.Add(this.tbElasto2Height);
            this.scrollableMeasurementPanel.Controls.Add(this.tbElasto1Height);
            this.scrollableMeasurementPanel.Controls.Add(this.lbElasto2Height);
            this.scrollableMeasurementPanel.Controls.Add(this.lbElasto1Height);
            this.scrollableMeasurementPanel.Controls.Add(this.biomechTabControl);
            this.scrollableMeasurementPanel.Controls.Add(this.tbElasticLimit);
            this.scrollableMeasurementPanel.Controls.Add(this.lbElasticLimit);
            this.scrollableMeasurementPanel.Controls.Add(this.tbDrag);
            this.scrollableMeasurementPanel.Controls.Add(this.tbAnchorTreeDistance);
            this.scrollableMeasurementPanel.Controls.Add(this.tbAnchorTreeLevel);
            this.scrollableMeasurementPanel.Controls.Add(this.tbRopeHeight);
            this.scrollableMeasurementPanel.Controls.Add(this.lbDrag);
            this.scrollableMeasurementPanel.Controls.Add(this.lbAnchTreeDist);
            this.scrollableMeasurementPanel.Controls.Add(this.lbAnchTreeLevel);
            this.scrollableMeasurementPanel.Controls.Add(this.lbRope);
            this.scrollableMeasurementPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scrollableMeasurementPanel.Location = new System.Drawing.Point(3, 14);
            this.scrollableMeasurementPanel.Margin = new System.Windows.Forms.Padding(0);
            this.scrollableMeasurementPanel.Name = "scrollableMeasurementPanel";
            this.scrollableMeasurementPanel.Size = new System.Drawing.Size(290, 386);
            this.scrollableMeasurementPanel.TabIndex = 0;
            // 
            // tableLayoutPanelNameSpecies
            // 
            this.tableLayoutPanelNameSpecies.ColumnCount = 3;
            this.tableLayoutPanelNameSpecies.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelNameSpecies.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelNameSpecies.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelNameSpecies.Controls.Add(this.copyToClipboardButton, 2, 0);
            this.tableLayoutPanelNameSpecies.Controls.Add(this.lbName, 0, 0);
            this.tableLayoutPanelNameSpecies.Controls.Add(this.lbSpecies, 0, 1);
            this.tableLayoutPanelNameSpecies.Controls.Add(this.tbName, 1, 0);
            this.tableLayoutPanelNameSpecies.Controls.Add(this.taxonomy2RecentListView, 1, 1);
            this.tableLayoutPanelNameSpecies.Location = new System.Drawing.Point(7, 3);
            this.tableLayoutPanelNameSpecies.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.tableLayoutPanelNameSpecies.Name = "tableLayoutPanelNameSpecies";
            this.tableLayoutPanelNameSpecies.RowCount = 2;
            this.tableLayoutPanelNameSpecies.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelNameSpecies.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelNameSpecies.Size = new System.Drawing.Size(278, 56);
            this.tableLayoutPanelNameSpecies.TabIndex = 0;
            // 
            // copyToClipboardButton
            // 
            this.copyToClipboardButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.copyToClipboardButton.Image = ((System.Drawing.Image)(resources.GetObject("copyToClipboardButton.Image")));
            this.copyToClipboardButton.Location = new System.Drawing.Point(252, 0);
            this.copyToClipboardButton.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            this.copyToClipboardButton.Name = "copyToClipboardButton";
            this.copyToClipboardButton.Size = new System.Drawing.Size(26, 25);
            this.copyToClipboardButton.TabIndex = 53;
            this.copyToClipboardButton.TabStop = false;
            this.copyToClipboardButton.UseVisualStyleBackColor = true;
            this.copyToClipboardButton.Click += new System.EventHandler(this.copyToClipboardButton_Click);
            // 
            // lbName
            //
            this.lbName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbName.AutoSize = true;
            this.lbName.Location = new System.Drawing.Point(3, 6);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(35, 13);
            this.lbName.TabIndex = 32;
            this.lbName.Text = "Name";
            // 
            // lbSpecies
            // 
            this.lbSpecies.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbSpecies.AutoSize = true;
            this.lbSpecies.Location = new System.Drawing.Point(3, 34);
            this.lbSpecies.Name = "lbSpecies";
            this.lbSpecies.Size = new System.Drawing.Size(45, 13);
            this.lbSpecies.TabIndex = 47;
            this.lbSpecies.Text = "Species";
            // 
            // tbName
            // 
            this.tbName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tbName.Location = new System.Drawing.Point(54, 2);
            this.tbName.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(194, 20);
            this.tbName.TabIndex = 0;
            this.tbName.TextChanged += new System.EventHandler(this.tbName_TextChanged);
            // 
            // taxonomy2RecentListView
            // 
            this.taxonomy2RecentListView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanelNameSpecies.SetColumnSpan(this.taxonomy2RecentListView, 2);
            this.taxonomy2RecentListView.Location = new System.Drawing.Point(55, 26);
            this.taxonomy2RecentListView.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            this.taxonomy2RecentListView.Name = "taxonomy2RecentListView";
            this.taxonomy2RecentListView.ShowClearSelectionButton_CallFromUI = true;
            this.taxonomy2RecentListView.Size = new System.Drawing.Size(223, 28);
            this.taxonomy2RecentListView.TabIndex = 1;
            this.taxonomy2RecentListView.SelectedNodeChanged += taxonomy2RecentListView_SelectedNodeChanged;
            this.taxonomy2RecentListView.FindTreeSpeciesClicked += taxonomy2RecentListView_FindTreeSpeciesClicked;
            // 
            // tbElasto2Height
            //
            this.tbElasto2Height.Location = new System.Drawing.Point(234, 361);
            this.tbElasto2Height.Name = "tbElasto2Height";
            this.tbElasto2Height.Size = new System.Drawing.Size(51, 20);
            this.tbElasto2Height.TabIndex = 9;
            this.tbElasto2Height.TextChanged += new System.EventHandler(this.tbElasto2Height_TextChanged);
            // 
            // tbElasto1Height
            // 
            this.tbElasto1Height.Location = new System.Drawing.Point(234, 337);
            this.tbElasto1Height.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.tbElasto1Height.Name = "tbElasto1Height";
            this.tbElasto1Height.Size = new System.Drawing.Size(51, 20);
            this.tbElasto1Height.TabIndex = 8;
            this.tbElasto1Height.TextChanged += new System.EventHandler(this.tbElasto1Height_TextChanged);
            // 
            // lbElasto2Height
            // 
            this.lbElasto2Height.AutoSize = true;
            this.lbElasto2Height.Location = new System.Drawing.Point(10, 364);
            this.lbElasto2Height.Name = "lbElasto2Height";
            this.lbElasto2Height.Size = new System.Drawing.Size(91, 13);
            this.lbElasto2Height.TabIndex = 49;
            this.lbElasto2Height.Tag = "lbDlenH2";
            this.lbElasto2Height.Text = "Elasto2 height (m)";
            // 
            // lbElasto1Height
            // 
            this.lbElasto1Height.AutoSize = true;
            this.lbElasto1Height.Location = new System.Drawing.Point(10, 340);
            this.lbElasto1Height.Name = "lbElasto1Height";
            this.lbElasto1Height.Size = new System.Drawing.Size(91, 13);
            this.lbElasto1Height.TabIndex = 48;
            this.lbElasto1Height.Tag = "lbDlenH1";
            this.lbElasto1Height.Text = "Elasto1 height (m)";
            // 
            // biomechTabControl
            // 
            this.biomechTabControl.Controls.Add(this.classicBiomechTabPage);
            this.biomechTabControl.Controls.Add(this.en1991BiomechTabPage);
            this.biomechTabControl.Location = new System.Drawing.Point(2, 166);
            this.biomechTabControl.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.biomechTabControl.Name = "biomechTabControl";
            this.biomechTabControl.SelectedIndex = 0;
            this.biomechTabControl.Size = new System.Drawing.Size(285, 144);
            this.biomechTabControl.TabIndex = 6;
            this.biomechTabControl.SelectedIndexChanged += new System.EventHandler(this.biomechTabControl_SelectedIndexChanged);
            // 
            // classicBiomechTabPage
            // 
            this.classicBiomechTabPage.Controls.Add(this.editUniformPhotBiomechButton);
            this.classicBiomechTabPage.Controls.Add(this.uniformBiomechComboBox);
            this.classicBiomechTabPage.Controls.Add(this.uniformBiomechanicsMenuButton);
            this.classicBiomechTabPage.Controls.Add(this.lbWind);
            this.classicBiomechTabPage.Controls.Add(this.lbCrownArea);
            this.classicBiomechTabPage.Controls.Add(this.lbCrownCenter);
            this.classicBiomechTabPage.Controls.Add(this.tbWind);
            this.classicBiomechTabPage.Controls.Add(this.tbCrownArea);
            this.classicBiomechTabPage.Controls.Add(this.tbCrownCenterHeight);
            this.classicBiomechTabPage.Location = new System.Drawing.Point(4, 22);
            this.classicBiomechTabPage.Name = "classicBiomechTabPage";
            this.classicBiomechTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.classicBiomechTabPage.Size = new System.Drawing.Size(277, 118);
            this.classicBiomechTabPage.TabIndex = 0;
            this.classicBiomechTabPage.Text = "Classic Biomech";
            this.classicBiomechTabPage.UseVisualStyleBackColor = true;
            // 
            // editUniformPhotBiomechButton
            // 
            this.editUniformPhotBiomechButton.Image = ((System.Drawing.Image)(resources.GetObject("editUniformPhotBiomechButton.Image")));
            this.editUniformPhotBiomechButton.Location = new System.Drawing.Point(171, 6);
            this.editUniformPhotBiomechButton.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            this.editUniformPhotBiomechButton.Name = "editUniformPhotBiomechButton";
            this.editUniformPhotBiomechButton.Size = new System.Drawing.Size(26, 25);
            this.editUniformPhotBiomechButton.TabIndex = 4;
            this.editUniformPhotBiomechButton.TabStop = false;
            this.editUniformPhotBiomechButton.UseVisualStyleBackColor = true;
            this.editUniformPhotBiomechButton.Click += new System.EventHandler(this.editUniformPhotBiomechButton_Click);
            // 
            // uniformBiomechComboBox
            // 
            this.uniformBiomechComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.uniformBiomechComboBox.FormattingEnabled = true;
            this.uniformBiomechComboBox.Location = new System.Drawing.Point(8, 8);
            this.uniformBiomechComboBox.Name = "uniformBiomechComboBox";
            this.uniformBiomechComboBox.Size = new System.Drawing.Size(156, 21);
            this.uniformBiomechComboBox.TabIndex = 0;
            this.uniformBiomechComboBox.SelectedIndexChanged += new System.EventHandler(this.uniformBiomechComboBox_SelectedIndexChanged);
            // 
            // uniformBiomechanicsMenuButton
            // 
            this.uniformBiomechanicsMenuButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uniformBiomechanicsMenuButton.AutoSize = true;
            this.uniformBiomechanicsMenuButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.uniformBiomechanicsMenuButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uniformBiomechanicsMenuButton.Location = new System.Drawing.Point(226, 3);
            this.uniformBiomechanicsMenuButton.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.uniformBiomechanicsMenuButton.MinimumSize = new System.Drawing.Size(0, 31);
            this.uniformBiomechanicsMenuButton.Name = "uniformBiomechanicsMenuButton";
            this.uniformBiomechanicsMenuButton.Padding = new Padding(6, 0, 6, 0);
            this.uniformBiomechanicsMenuButton.Size = new System.Drawing.Size(45, 31);
            this.uniformBiomechanicsMenuButton.TabIndex = 5;
            this.uniformBiomechanicsMenuButton.TabStop = false;
            this.uniformBiomechanicsMenuButton.Text = "M";
            this.uniformBiomechanicsMenuButton.UseVisualStyleBackColor = true;
            this.uniformBiomechanicsMenuButton.Click += new System.EventHandler(this.biomechanicsMenuButton_Click);
            // 
            // lbWind
            //
            this.lbWind.AutoSize = true;
            this.lbWind.Location = new System.Drawing.Point(6, 43);
            this.lbWind.Name = "lbWind";
            this.lbWind.Size = new System.Drawing.Size(91, 13);
            this.lbWind.TabIndex = 5;
            this.lbWind.Text = "Wind speed (m/s)";
            // 
            // lbCrownArea
            //
            this.lbCrownArea.AutoSize = true;
            this.lbCrownArea.Location = new System.Drawing.Point(6, 69);
            this.lbCrownArea.Name = "lbCrownArea";
            this.lbCrownArea.Size = new System.Drawing.Size(91, 13);
            this.lbCrownArea.TabIndex = 6;
            this.lbCrownArea.Text = "Crown Area (m^2)";
            // 
            // lbCrownCenter
            //
            this.lbCrownCenter.AutoSize = true;
            this.lbCrownCenter.Location = new System.Drawing.Point(6, 95);
            this.lbCrownCenter.Name = "lbCrownCenter";
            this.lbCrownCenter.Size = new System.Drawing.Size(119, 13);
            this.lbCrownCenter.TabIndex = 7;
            this.lbCrownCenter.Text = "Crown center height (m)";
            // 
            // tbWind
            // 
            this.tbWind.Location = new System.Drawing.Point(220, 40);
            this.tbWind.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.tbWind.Name = "tbWind";
            this.tbWind.Size = new System.Drawing.Size(50, 20);
            this.tbWind.TabIndex = 1;
            this.tbWind.Click += new System.EventHandler(this.uniformBiomechTextBox_Click);
            this.tbWind.TextChanged += new System.EventHandler(this.tbWind_TextChanged);
            // 
            // tbCrownArea
            // 
            this.tbCrownArea.Location = new System.Drawing.Point(220, 66);
            this.tbCrownArea.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.tbCrownArea.Name = "tbCrownArea";
            this.tbCrownArea.Size = new System.Drawing.Size(50, 20);
            this.tbCrownArea.TabIndex = 2;
            this.tbCrownArea.Click += new System.EventHandler(this.uniformBiomechTextBox_Click);
            this.tbCrownArea.TextChanged += new System.EventHandler(this.tbCrownArea_TextChanged);
            // 
            // tbCrownCenterHeight
            // 
            this.tbCrownCenterHeight.Location = new System.Drawing.Point(220, 92);
            this.tbCrownCenterHeight.Name = "tbCrownCenterHeight";
            this.tbCrownCenterHeight.Size = new System.Drawing.Size(50, 20);
            this.tbCrownCenterHeight.TabIndex = 3;
            this.tbCrownCenterHeight.Click += new System.EventHandler(this.uniformBiomechTextBox_Click);
            this.tbCrownCenterHeight.TextChanged += new System.EventHandler(this.tbCrownCenterHeight_TextChanged);
            // 
            // en1991BiomechTabPage
            // 
            this.en1991BiomechTabPage.Controls.Add(this.tableLayoutPanel1);
            this.en1991BiomechTabPage.Controls.Add(this.en1991BiomechanicsMenuButton);
            this.en1991BiomechTabPage.Controls.Add(this.showEN1991BiomechanicsButton);
            this.en1991BiomechTabPage.Location = new System.Drawing.Point(4, 22);
            this.en1991BiomechTabPage.Name = "en1991BiomechTabPage";
            this.en1991BiomechTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.en1991BiomechTabPage.Size = new System.Drawing.Size(277, 118);
            this.en1991BiomechTabPage.TabIndex = 1;
            this.en1991BiomechTabPage.Text = "EN1991";
            this.en1991BiomechTabPage.UseVisualStyleBackColor = true;
            //
            // tableLayoutPanel1
            //
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.en1991TorqueValueLabel, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.en1991CrownAreaLabel, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.en1991CrownAreaValueLabel, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.en1991TorqueLabel, 0, 1);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(7, 37);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.MinimumSize = new System.Drawing.Size(229, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(229, 38);
            this.tableLayoutPanel1.TabIndex = 31;
            // 
            // en1991TorqueValueLabel
            // 
            this.en1991TorqueValueLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.en1991TorqueValueLabel.AutoSize = true;
            this.en1991TorqueValueLabel.Location = new System.Drawing.Point(199, 22);
            this.en1991TorqueValueLabel.Margin = new System.Windows.Forms.Padding(3);
            this.en1991TorqueValueLabel.Name = "en1991TorqueValueLabel";
            this.en1991TorqueValueLabel.Size = new System.Drawing.Size(27, 13);
            this.en1991TorqueValueLabel.TabIndex = 5;
            this.en1991TorqueValueLabel.Text = "N/A";
            //
            // en1991CrownAreaLabel
            // 
            this.en1991CrownAreaLabel.AutoSize = true;
            this.en1991CrownAreaLabel.Location = new System.Drawing.Point(3, 3);
            this.en1991CrownAreaLabel.Margin = new System.Windows.Forms.Padding(3);
            this.en1991CrownAreaLabel.Name = "en1991CrownAreaLabel";
            this.en1991CrownAreaLabel.Size = new System.Drawing.Size(64, 13);
            this.en1991CrownAreaLabel.TabIndex = 2;
            this.en1991CrownAreaLabel.Text = "Crown area:";
            // 
            // en1991CrownAreaValueLabel
            // 
            this.en1991CrownAreaValueLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.en1991CrownAreaValueLabel.AutoSize = true;
            this.en1991CrownAreaValueLabel.Location = new System.Drawing.Point(199, 3);
            this.en1991CrownAreaValueLabel.Margin = new System.Windows.Forms.Padding(3);
            this.en1991CrownAreaValueLabel.Name = "en1991CrownAreaValueLabel";
            this.en1991CrownAreaValueLabel.Size = new System.Drawing.Size(27, 13);
            this.en1991CrownAreaValueLabel.TabIndex = 4;
            this.en1991CrownAreaValueLabel.Text = "N/A";
            // 
            // en1991TorqueLabel
            // 
            this.en1991TorqueLabel.AutoSize = true;
            this.en1991TorqueLabel.Location = new System.Drawing.Point(3, 22);
            this.en1991TorqueLabel.Margin = new System.Windows.Forms.Padding(3);
            this.en1991TorqueLabel.Name = "en1991TorqueLabel";
            this.en1991TorqueLabel.Size = new System.Drawing.Size(44, 13);
            this.en1991TorqueLabel.TabIndex = 3;
            this.en1991TorqueLabel.Text = "Torque:";
            //
            // en1991BiomechanicsMenuButton
            //
            this.en1991BiomechanicsMenuButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.en1991BiomechanicsMenuButton.AutoSize = true;
            this.en1991BiomechanicsMenuButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.en1991BiomechanicsMenuButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.en1991BiomechanicsMenuButton.Location = new System.Drawing.Point(226, 3);
            this.en1991BiomechanicsMenuButton.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.en1991BiomechanicsMenuButton.MinimumSize = new System.Drawing.Size(0, 31);
            this.en1991BiomechanicsMenuButton.Name = "en1991BiomechanicsMenuButton";
            this.en1991BiomechanicsMenuButton.Padding = new Padding(6, 0, 6, 0);
            this.en1991BiomechanicsMenuButton.Size = new System.Drawing.Size(45, 31);
            this.en1991BiomechanicsMenuButton.TabIndex = 1;
            this.en1991BiomechanicsMenuButton.Text = "M";
            this.en1991BiomechanicsMenuButton.UseVisualStyleBackColor = true;
            this.en1991BiomechanicsMenuButton.Click += new System.EventHandler(this.biomechanicsMenuButton_Click);
            // 
            // showEN1991BiomechanicsButton
            //
            this.showEN1991BiomechanicsButton.AutoSize = true;
            this.showEN1991BiomechanicsButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.showEN1991BiomechanicsButton.Location = new System.Drawing.Point(7, 3);
            this.showEN1991BiomechanicsButton.Margin = new System.Windows.Forms.Padding(0, 3, 3, 0);
            this.showEN1991BiomechanicsButton.Padding = new Padding(8, 4, 8, 4);
            this.showEN1991BiomechanicsButton.Name = "showEN1991BiomechanicsButton";
            this.showEN1991BiomechanicsButton.Size = new System.Drawing.Size(99, 31);
            this.showEN1991BiomechanicsButton.TabIndex = 0;
            this.showEN1991BiomechanicsButton.Tag = "uniformBiomechComboBox_PhotoBiomech";
            this.showEN1991BiomechanicsButton.Text = "Biomechanics";
            this.showEN1991BiomechanicsButton.UseVisualStyleBackColor = true;
            this.showEN1991BiomechanicsButton.Click += new System.EventHandler(this.showDrawnBiomechanicsButton_Click);
            // 
            // tbElasticLimit
            // 
            this.tbElasticLimit.Location = new System.Drawing.Point(234, 313);
            this.tbElasticLimit.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.tbElasticLimit.Name = "tbElasticLimit";
            this.tbElasticLimit.Size = new System.Drawing.Size(51, 20);
            this.tbElasticLimit.TabIndex = 7;
            this.tbElasticLimit.Click += new System.EventHandler(this.tbElasticLimit_Click);
            this.tbElasticLimit.TextChanged += new System.EventHandler(this.tbElasticLimit_TextChanged);
            // 
            // lbElasticLimit
            // 
            this.lbElasticLimit.AutoSize = true;
            this.lbElasticLimit.Location = new System.Drawing.Point(10, 316);
            this.lbElasticLimit.Name = "lbElasticLimit";
            this.lbElasticLimit.Size = new System.Drawing.Size(91, 13);
            this.lbElasticLimit.TabIndex = 43;
            this.lbElasticLimit.Text = "Elastic Limit  ( ‰ )";
            // 
            // tbDrag
            // 
            this.tbDrag.BackColor = System.Drawing.SystemColors.Window;
            this.tbDrag.Location = new System.Drawing.Point(234, 140);
            this.tbDrag.Name = "tbDrag";
            this.tbDrag.Size = new System.Drawing.Size(51, 20);
            this.tbDrag.TabIndex = 4;
            this.tbDrag.Click += new System.EventHandler(this.tbDrag_Click);
            this.tbDrag.TextChanged += new System.EventHandler(this.tbDrag_TextChanged);
            // 
            // tbAnchorTreeDistance
            // 
            this.tbAnchorTreeDistance.Location = new System.Drawing.Point(234, 114);
            this.tbAnchorTreeDistance.Name = "tbAnchorTreeDistance";
            this.tbAnchorTreeDistance.Size = new System.Drawing.Size(51, 20);
            this.tbAnchorTreeDistance.TabIndex = 3;
            this.tbAnchorTreeDistance.TextChanged += new System.EventHandler(this.tbAnchorTreeDistance_TextChanged);
            // 
            // tbAnchorTreeLevel
            // 
            this.tbAnchorTreeLevel.Location = new System.Drawing.Point(234, 88);
            this.tbAnchorTreeLevel.Name = "tbAnchorTreeLevel";
            this.tbAnchorTreeLevel.Size = new System.Drawing.Size(51, 20);
            this.tbAnchorTreeLevel.TabIndex = 2;
            this.tbAnchorTreeLevel.TextChanged += new System.EventHandler(this.tbAnchorTreeLevel_TextChanged);
            // 
            // tbRopeHeight
            // 
            this.tbRopeHeight.Location = new System.Drawing.Point(234, 62);
            this.tbRopeHeight.Name = "tbRopeHeight";
            this.tbRopeHeight.Size = new System.Drawing.Size(51, 20);
            this.tbRopeHeight.TabIndex = 1;
            this.tbRopeHeight.TextChanged += new System.EventHandler(this.tbRopeHeight_TextChanged);
            // 
            // lbDrag
            // 
            this.lbDrag.AutoSize = true;
            this.lbDrag.Location = new System.Drawing.Point(10, 143);
            this.lbDrag.Name = "lbDrag";
            this.lbDrag.Size = new System.Drawing.Size(60, 13);
            this.lbDrag.TabIndex = 36;
            this.lbDrag.Text = "Drag factor";
            // 
            // lbAnchTreeDist
            // 
            this.lbAnchTreeDist.AutoSize = true;
            this.lbAnchTreeDist.Location = new System.Drawing.Point(10, 117);
            this.lbAnchTreeDist.Name = "lbAnchTreeDist";
            this.lbAnchTreeDist.Size = new System.Drawing.Size(122, 13);
            this.lbAnchTreeDist.TabIndex = 35;
            this.lbAnchTreeDist.Text = "Anchor-tree distance (m)";
            // 
            // lbAnchTreeLevel
            // 
            this.lbAnchTreeLevel.AutoSize = true;
            this.lbAnchTreeLevel.Location = new System.Drawing.Point(10, 91);
            this.lbAnchTreeLevel.Name = "lbAnchTreeLevel";
            this.lbAnchTreeLevel.Size = new System.Drawing.Size(154, 13);
            this.lbAnchTreeLevel.TabIndex = 34;
            this.lbAnchTreeLevel.Text = "Anchor-tree level difference (m)";
            // 
            // lbRope
            // 
            this.lbRope.AutoSize = true;
            this.lbRope.Location = new System.Drawing.Point(10, 65);
            this.lbRope.Name = "lbRope";
            this.lbRope.Size = new System.Drawing.Size(118, 13);
            this.lbRope.TabIndex = 33;
            this.lbRope.Text = "Rope height on tree (m)";
            // 
            // gbData
            // 
            this.gbData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right))));
            this.gbData.Controls.Add(this.tbData);
            this.gbData.Location = new System.Drawing.Point(783, 27);
            this.gbData.Name = "gbData";
            this.gbData.Size = new System.Drawing.Size(210, 651);
            this.gbData.TabIndex = 7;
            this.gbData.TabStop = false;
            this.gbData.Text = "Data";
            // 
            // tbData
            //
            this.tbData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbData.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbData.Location = new System.Drawing.Point(3, 16);
            this.tbData.Multiline = true;
            this.tbData.Name = "tbData";
            this.tbData.ReadOnly = true;
            this.tbData.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbData.Size = new System.Drawing.Size(204, 625);
            this.tbData.TabIndex = 0;
            // 
            // btSave
            //
            this.btSave.Location = new System.Drawing.Point(102, 24);
            this.btSave.Name = "btSave";
            this.btSave.Size = new System.Drawing.Size(95, 23);
            this.btSave.TabIndex = 2;
            this.btSave.Text = "Save";
            this.btSave.UseVisualStyleBackColor = true;
            this.btSave.Click += new System.EventHandler(this.btSave_Click);
            // 
            // btRecent
            //
            this.btRecent.Location = new System.Drawing.Point(203, 24);
            this.btRecent.Name = "btRecent";
            this.btRecent.Size = new System.Drawing.Size(95, 23);
            this.btRecent.TabIndex = 3;
            this.btRecent.Text = "Recent";
            this.btRecent.UseVisualStyleBackColor = true;
            this.btRecent.Click += new System.EventHandler(this.btRecent_Click);
            // 
            // lblTiltWarning
            //
            this.lblTiltWarning.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTiltWarning.AutoSize = true;
            this.lblTiltWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTiltWarning.ForeColor = System.Drawing.Color.Red;
            this.lblTiltWarning.Location = new System.Drawing.Point(3, 6);
            this.lblTiltWarning.Margin = new System.Windows.Forms.Padding(3);
            this.lblTiltWarning.Name = "lblTiltWarning";
            this.lblTiltWarning.Size = new System.Drawing.Size(322, 13);
            this.lblTiltWarning.TabIndex = 11;
            this.lblTiltWarning.Text = "Warning: at least 0.05° of tilt required for a good result.";
            this.lblTiltWarning.Visible = false;
            // 
            // languagesComboBox
            // 
            this.languagesComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.languagesComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.languagesComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.languagesComboBox.FormattingEnabled = true;
            this.languagesComboBox.Location = new System.Drawing.Point(783, 1);
            this.languagesComboBox.Name = "languagesComboBox";
            this.languagesComboBox.Size = new System.Drawing.Size(210, 21);
            this.languagesComboBox.TabIndex = 6;
            this.languagesComboBox.DrawItem += languagesComboBox_DrawItem;
            this.languagesComboBox.SelectedIndexChanged += new System.EventHandler(this.languagesComboBox_SelectedIndexChanged);
            // 
            // middleTableLayoutPanel
            // 
            this.middleTableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.middleTableLayoutPanel.ColumnCount = 2;
            this.middleTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.middleTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.middleTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.middleTableLayoutPanel.Controls.Add(this.btGraphMenu, 1, 0);
            this.middleTableLayoutPanel.Controls.Add(this.zedGraph, 0, 1);
            this.middleTableLayoutPanel.Controls.Add(this.lblTiltWarning, 0, 0);
            this.middleTableLayoutPanel.Location = new System.Drawing.Point(304, 0);
            this.middleTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.middleTableLayoutPanel.Name = "middleTableLayoutPanel";
            this.middleTableLayoutPanel.RowCount = 2;
            this.middleTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.middleTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.middleTableLayoutPanel.Size = new System.Drawing.Size(479, 678);
            this.middleTableLayoutPanel.TabIndex = 12;
            // 
            // btGraphMenu
            // 
            this.btGraphMenu.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btGraphMenu.AutoSize = true;
            this.btGraphMenu.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btGraphMenu.Location = new System.Drawing.Point(427, 0);
            this.btGraphMenu.Margin = new Padding(3, 0, 2, 3);
            this.btGraphMenu.Name = "btGraphMenu";
            this.btGraphMenu.Padding = new Padding(8, 0, 8, 0);
            this.btGraphMenu.Size = new System.Drawing.Size(50, 23);
            this.btGraphMenu.TabIndex = 12;
            this.btGraphMenu.Text = "plot";
            this.btGraphMenu.UseVisualStyleBackColor = true;
            this.btGraphMenu.Click += new System.EventHandler(this.btGraphMenu_Click);
            // 
            // menuStrip
            // 
            this.menuStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(209, 24);
            this.menuStrip.TabIndex = 0;
            this.menuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.saveToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.toolStripSeparator3,
            this.saveReportToolStripMenuItem,
            this.aboveExitToolStripSeparator,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            this.fileToolStripMenuItem.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.openToolStripMenuItem.Size = new System.Drawing.Size(181, 22);
            this.openToolStripMenuItem.Text = "Open";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(181, 22);
            this.saveToolStripMenuItem.Text = "Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.btSave_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(181, 22);
            this.saveAsToolStripMenuItem.Text = "Save As";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            //
            // toolStripSeparator3
            //
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(178, 6);
            //
            // saveReportToolStripMenuItem
            //
            this.saveReportToolStripMenuItem.Enabled = false;
            this.saveReportToolStripMenuItem.Name = "saveReportToolStripMenuItem";
            this.saveReportToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.saveReportToolStripMenuItem.Text = "Save report";
            this.saveReportToolStripMenuItem.Click += new System.EventHandler(this.saveReportToolStripMenuItem_Click);
            // 
            // aboveExitToolStripSeparator
            // 
            this.aboveExitToolStripSeparator.Name = "aboveExitToolStripSeparator";
            this.aboveExitToolStripSeparator.Size = new System.Drawing.Size(178, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4)));
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(181, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            //
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showManualToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.toolStripSeparator1,
            this.sendLogFilesToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // showManualToolStripMenuItem
            //
            this.showManualToolStripMenuItem.Name = "showManualToolStripMenuItem";
            this.showManualToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.showManualToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.showManualToolStripMenuItem.Text = "Show manual...";
            this.showManualToolStripMenuItem.Click += new System.EventHandler(this.showManualToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            //
            // toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(171, 6);
            // 
            // sendLogFilesToolStripMenuItem
            // 
            this.sendLogFilesToolStripMenuItem.Name = "sendLogFilesToolStripMenuItem";
            this.sendLogFilesToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.sendLogFilesToolStripMenuItem.Text = "Send log files...";
            this.sendLogFilesToolStripMenuItem.Click += new System.EventHandler(this.sendLogFilesToolStripMenuItem_Click);
            // 
            // tcResults
            // 
            this.tcResults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tcResults.Controls.Add(this.tpInclino);
            this.tcResults.Controls.Add(this.tpInclino2);
            this.tcResults.Controls.Add(this.tpElasto1);
            this.tcResults.Controls.Add(this.tpElasto2);
            this.tcResults.Location = new System.Drawing.Point(4, 459);
            this.tcResults.Margin = new System.Windows.Forms.Padding(3, 2, 3, 3);
            this.tcResults.Name = "tcResults";
            this.tcResults.SelectedIndex = 0;
            this.tcResults.Size = new System.Drawing.Size(295, 129);
            this.tcResults.TabIndex = 5;
            this.tcResults.SelectedIndexChanged += new System.EventHandler(this.tcResults_SelectedIndexChanged);
            // 
            // tpInclino
            // 
            this.tpInclino.Controls.Add(this.pnResults);
            this.tpInclino.Controls.Add(this.lbResultsOnly);
            this.tpInclino.Location = new System.Drawing.Point(4, 22);
            this.tpInclino.Name = "tpInclino";
            this.tpInclino.Size = new System.Drawing.Size(287, 103);
            this.tpInclino.TabIndex = 0;
            this.tpInclino.Text = "Inclino 1";
            this.tpInclino.UseVisualStyleBackColor = true;
            // 
            // pnResults
            // 
            this.pnResults.BackColor = System.Drawing.SystemColors.Control;
            this.pnResults.Controls.Add(this.resultsTableLayoutPanel);
            this.pnResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnResults.Location = new System.Drawing.Point(0, 0);
            this.pnResults.Name = "pnResults";
            this.pnResults.Size = new System.Drawing.Size(287, 103);
            this.pnResults.TabIndex = 12;
            // 
            // resultsTableLayoutPanel
            // 
            this.resultsTableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.resultsTableLayoutPanel.AutoSize = true;
            this.resultsTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.resultsTableLayoutPanel.BackColor = System.Drawing.SystemColors.Window;
            this.resultsTableLayoutPanel.ColumnCount = 3;
            this.resultsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.resultsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.resultsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.resultsTableLayoutPanel.Controls.Add(this.lbMwindUnit, 2, 3);
            this.resultsTableLayoutPanel.Controls.Add(this.lbMmaxUnit, 2, 2);
            this.resultsTableLayoutPanel.Controls.Add(this.lbFmaxUnit, 2, 1);
            this.resultsTableLayoutPanel.Controls.Add(this.lbAlpha, 0, 0);
            this.resultsTableLayoutPanel.Controls.Add(this.lbSF, 0, 4);
            this.resultsTableLayoutPanel.Controls.Add(this.lbFmax, 0, 1);
            this.resultsTableLayoutPanel.Controls.Add(this.lbMwind, 0, 3);
            this.resultsTableLayoutPanel.Controls.Add(this.lbMmax, 0, 2);
            this.resultsTableLayoutPanel.Controls.Add(this.lbAlphaValue, 1, 0);
            this.resultsTableLayoutPanel.Controls.Add(this.lbFmaxValue, 1, 1);
            this.resultsTableLayoutPanel.Controls.Add(this.lbMmaxValue, 1, 2);
            this.resultsTableLayoutPanel.Controls.Add(this.lbMwindValue, 1, 3);
            this.resultsTableLayoutPanel.Controls.Add(this.lbSFValue, 1, 4);
            this.resultsTableLayoutPanel.Controls.Add(this.lbAlphaUnit, 2, 0);
            this.resultsTableLayoutPanel.Location = new System.Drawing.Point(1, 0);
            this.resultsTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.resultsTableLayoutPanel.Name = "resultsTableLayoutPanel";
            this.resultsTableLayoutPanel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 3);
            this.resultsTableLayoutPanel.RowCount = 5;
            this.resultsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.resultsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.resultsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.resultsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.resultsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.resultsTableLayoutPanel.Size = new System.Drawing.Size(120, 97);
            this.resultsTableLayoutPanel.TabIndex = 21;
            this.resultsTableLayoutPanel.CellPaint += new System.Windows.Forms.TableLayoutCellPaintEventHandler(this.resultsTableLayoutPanel_CellPaint);
            // 
            // lbMwindUnit
            // 
            this.lbMwindUnit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbMwindUnit.AutoSize = true;
            this.lbMwindUnit.Location = new System.Drawing.Point(94, 55);
            this.lbMwindUnit.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lbMwindUnit.Name = "lbMwindUnit";
            this.lbMwindUnit.Size = new System.Drawing.Size(23, 13);
            this.lbMwindUnit.TabIndex = 31;
            this.lbMwindUnit.Text = "Nm";
            //
            // lbMmaxUnit
            //
            this.lbMmaxUnit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbMmaxUnit.AutoSize = true;
            this.lbMmaxUnit.Location = new System.Drawing.Point(94, 37);
            this.lbMmaxUnit.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lbMmaxUnit.Name = "lbMmaxUnit";
            this.lbMmaxUnit.Size = new System.Drawing.Size(23, 13);
            this.lbMmaxUnit.TabIndex = 31;
            this.lbMmaxUnit.Text = "Nm";
            // 
            // lbFmaxUnit
            // 
            this.lbFmaxUnit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbFmaxUnit.AutoSize = true;
            this.lbFmaxUnit.Location = new System.Drawing.Point(94, 20);
            this.lbFmaxUnit.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lbFmaxUnit.Name = "lbFmaxUnit";
            this.lbFmaxUnit.Size = new System.Drawing.Size(15, 13);
            this.lbFmaxUnit.TabIndex = 31;
            this.lbFmaxUnit.Text = "N";
            //
            // lbAlpha
            // 
            this.lbAlpha.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbAlpha.AutoSize = true;
            this.lbAlpha.Location = new System.Drawing.Point(3, 3);
            this.lbAlpha.Margin = new System.Windows.Forms.Padding(3, 3, 3, 2);
            this.lbAlpha.Name = "lbAlpha";
            this.lbAlpha.Size = new System.Drawing.Size(34, 13);
            this.lbAlpha.TabIndex = 16;
            this.lbAlpha.Text = "Alpha";
            // 
            // lbSF
            // 
            this.lbSF.AutoSize = true;
            this.lbSF.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbSF.Location = new System.Drawing.Point(2, 74);
            this.lbSF.Margin = new System.Windows.Forms.Padding(2, 3, 3, 0);
            this.lbSF.Name = "lbSF";
            this.lbSF.Size = new System.Drawing.Size(32, 20);
            this.lbSF.TabIndex = 20;
            this.lbSF.Text = "SF";
            // 
            // lbFmax
            // 
            this.lbFmax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbFmax.AutoSize = true;
            this.lbFmax.Location = new System.Drawing.Point(3, 20);
            this.lbFmax.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lbFmax.Name = "lbFmax";
            this.lbFmax.Size = new System.Drawing.Size(38, 13);
            this.lbFmax.TabIndex = 17;
            this.lbFmax.Text = "F_max";
            // 
            // lbMwind
            // 
            this.lbMwind.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbMwind.AutoSize = true;
            this.lbMwind.Location = new System.Drawing.Point(3, 55);
            this.lbMwind.Margin = new System.Windows.Forms.Padding(3);
            this.lbMwind.Name = "lbMwind";
            this.lbMwind.Size = new System.Drawing.Size(44, 13);
            this.lbMwind.TabIndex = 19;
            this.lbMwind.Text = "M_wind";
            // 
            // lbMmax
            // 
            this.lbMmax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbMmax.AutoSize = true;
            this.lbMmax.Location = new System.Drawing.Point(3, 37);
            this.lbMmax.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.lbMmax.Name = "lbMmax";
            this.lbMmax.Size = new System.Drawing.Size(41, 13);
            this.lbMmax.TabIndex = 18;
            this.lbMmax.Text = "M_max";
            // 
            // lbAlphaValue
            // 
            this.lbAlphaValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right)));
            this.lbAlphaValue.AutoSize = true;
            this.lbAlphaValue.Location = new System.Drawing.Point(66, 3);
            this.lbAlphaValue.Margin = new System.Windows.Forms.Padding(10, 3, 0, 2);
            this.lbAlphaValue.Name = "lbAlphaValue";
            this.lbAlphaValue.Size = new System.Drawing.Size(28, 13);
            this.lbAlphaValue.TabIndex = 21;
            this.lbAlphaValue.Text = "0.00";
            // 
            // lbFmaxValue
            // 
            this.lbFmaxValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right)));
            this.lbFmaxValue.AutoSize = true;
            this.lbFmaxValue.Location = new System.Drawing.Point(66, 20);
            this.lbFmaxValue.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbFmaxValue.Name = "lbFmaxValue";
            this.lbFmaxValue.Size = new System.Drawing.Size(28, 13);
            this.lbFmaxValue.TabIndex = 22;
            this.lbFmaxValue.Text = "0.00";
            // 
            // lbMmaxValue
            // 
            this.lbMmaxValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right)));
            this.lbMmaxValue.AutoSize = true;
            this.lbMmaxValue.Location = new System.Drawing.Point(66, 37);
            this.lbMmaxValue.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbMmaxValue.Name = "lbMmaxValue";
            this.lbMmaxValue.Size = new System.Drawing.Size(28, 13);
            this.lbMmaxValue.TabIndex = 23;
            this.lbMmaxValue.Text = "0.00";
            // 
            // lbMwindValue
            // 
            this.lbMwindValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right)));
            this.lbMwindValue.AutoSize = true;
            this.lbMwindValue.Location = new System.Drawing.Point(66, 55);
            this.lbMwindValue.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.lbMwindValue.Name = "lbMwindValue";
            this.lbMwindValue.Size = new System.Drawing.Size(28, 13);
            this.lbMwindValue.TabIndex = 24;
            this.lbMwindValue.Text = "0.00";
            // 
            // lbSFValue
            // 
            this.lbSFValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lbSFValue.AutoSize = true;
            this.lbSFValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbSFValue.Location = new System.Drawing.Point(50, 74);
            this.lbSFValue.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lbSFValue.Name = "lbSFValue";
            this.lbSFValue.Size = new System.Drawing.Size(44, 20);
            this.lbSFValue.TabIndex = 25;
            this.lbSFValue.Text = "0.00";
            // 
            // lbAlphaUnit
            //
            this.lbAlphaUnit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left)));
            this.lbAlphaUnit.AutoSize = true;
            this.lbAlphaUnit.Location = new System.Drawing.Point(97, 3);
            this.lbAlphaUnit.Margin = new System.Windows.Forms.Padding(3, 3, 3, 2);
            this.lbAlphaUnit.Name = "lbAlphaUnit";
            this.lbAlphaUnit.Size = new System.Drawing.Size(11, 13);
            this.lbAlphaUnit.TabIndex = 26;
            this.lbAlphaUnit.Text = "°";
            // 
            // lbResultsOnly
            // 
            this.lbResultsOnly.Location = new System.Drawing.Point(4, 3);
            this.lbResultsOnly.Name = "lbResultsOnly";
            this.lbResultsOnly.Size = new System.Drawing.Size(223, 94);
            this.lbResultsOnly.TabIndex = 22;
            this.lbResultsOnly.Text = "Results will only be shown when filtering is on";
            this.lbResultsOnly.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tpInclino2
            //
            this.tpInclino2.Location = new System.Drawing.Point(4, 22);
            this.tpInclino2.Name = "tpInclino2";
            this.tpInclino2.Size = new System.Drawing.Size(287, 103);
            this.tpInclino2.TabIndex = 3;
            this.tpInclino2.Text = "Inclino 2";
            this.tpInclino2.UseVisualStyleBackColor = true;
            // 
            // tpElasto1
            // 
            this.tpElasto1.Location = new System.Drawing.Point(4, 22);
            this.tpElasto1.Name = "tpElasto1";
            this.tpElasto1.Size = new System.Drawing.Size(287, 103);
            this.tpElasto1.TabIndex = 1;
            this.tpElasto1.Text = "Elasto 1";
            this.tpElasto1.UseVisualStyleBackColor = true;
            // 
            // tpElasto2
            // 
            this.tpElasto2.Location = new System.Drawing.Point(4, 22);
            this.tpElasto2.Name = "tpElasto2";
            this.tpElasto2.Size = new System.Drawing.Size(287, 103);
            this.tpElasto2.TabIndex = 2;
            this.tpElasto2.Text = "Elasto 2";
            this.tpElasto2.UseVisualStyleBackColor = true;
            // 
            // biomechanicsMenuStrip
            // 
            this.biomechanicsMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.importBiomechanicsMenuItem,
            this.deleteBiomechanicsMenuItem,
            this.toolStripSeparator2,
            this.cancelBiomechanicsMenuItem});
            this.biomechanicsMenuStrip.Name = "en1991MenuStrip";
            this.biomechanicsMenuStrip.Size = new System.Drawing.Size(211, 76);
            // 
            // importBiomechanicsMenuItem
            // 
            this.importBiomechanicsMenuItem.Name = "importBiomechanicsMenuItem";
            this.importBiomechanicsMenuItem.Size = new System.Drawing.Size(210, 22);
            this.importBiomechanicsMenuItem.Text = "Import biomechanics";
            this.importBiomechanicsMenuItem.Click += new System.EventHandler(this.importBiomechanicsMenuItem_Click);
            // 
            // deleteBiomechanicsMenuItem
            // 
            this.deleteBiomechanicsMenuItem.Name = "deleteBiomechanicsMenuItem";
            this.deleteBiomechanicsMenuItem.Size = new System.Drawing.Size(210, 22);
            this.deleteBiomechanicsMenuItem.Text = "Delete biomechanics data";
            this.deleteBiomechanicsMenuItem.Click += new System.EventHandler(this.deleteBiomechanicsMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(207, 6);
            // 
            // cancelBiomechanicsMenuItem
            // 
            this.cancelBiomechanicsMenuItem.Name = "cancelBiomechanicsMenuItem";
            this.cancelBiomechanicsMenuItem.Size = new System.Drawing.Size(210, 22);
            this.cancelBiomechanicsMenuItem.Text = "Cancel";
            this.cancelBiomechanicsMenuItem.Click += new System.EventHandler(this.cancelBiomechanicsMenuItem_Click);
            // 
            // graphMenuStrip
            // 
            this.graphMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exportPlotToolStripMenuItem,
            this.resetZoomToolStripMenuItem});
            this.graphMenuStrip.Name = "graphMenuStrip";
            this.graphMenuStrip.Size = new System.Drawing.Size(136, 48);
            // 
            // exportPlotToolStripMenuItem
            // 
            this.exportPlotToolStripMenuItem.Name = "exportPlotToolStripMenuItem";
            this.exportPlotToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.exportPlotToolStripMenuItem.Text = "Export plot";
            this.exportPlotToolStripMenuItem.Click += new System.EventHandler(this.exportPlotToolStripMenuItem_Click);
            // 
            // resetZoomToolStripMenuItem
            // 
            this.resetZoomToolStripMenuItem.Name = "resetZoomToolStripMenuItem";
            this.resetZoomToolStripMenuItem.Size = new System.Drawing.Size(135, 22);
            this.resetZoomToolStripMenuItem.Text = "Reset zoom";
            this.resetZoomToolStripMenuItem.Click += new System.EventHandler(this.resetZoomToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(998, 680);
            this.Controls.Add(this.gbRecent);
            this.Controls.Add(this.tcResults);
            this.Controls.Add(this.middleTableLayoutPanel);
            this.Controls.Add(this.btRecent);
            this.Controls.Add(this.btSave);
            this.Controls.Add(this.gbData);
            this.Controls.Add(this.gbMeasurement);
            this.Controls.Add(this.gbFilters);
            this.Controls.Add(this.btOpen);
            this.Controls.Add(this.languagesComboBox);
            this.Controls.Add(this.menuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip;
            this.MinimumSize = new System.Drawing.Size(800, 450);
            this.Name = "MainForm";
            this.Text = "Pullingtest Viewer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.gbRecent.ResumeLayout(false);
            this.gbFilters.ResumeLayout(false);
            this.gbFilters.PerformLayout();
            this.gbMeasurement.ResumeLayout(false);
            this.scrollableMeasurementPanel.ResumeLayout(false);
            this.scrollableMeasurementPanel.PerformLayout();
            this.tableLayoutPanelNameSpecies.ResumeLayout(false);
            this.tableLayoutPanelNameSpecies.PerformLayout();
            this.biomechTabControl.ResumeLayout(false);
            this.classicBiomechTabPage.ResumeLayout(false);
            this.classicBiomechTabPage.PerformLayout();
            this.en1991BiomechTabPage.ResumeLayout(false);
            this.en1991BiomechTabPage.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.gbData.ResumeLayout(false);
            this.gbData.PerformLayout();
            this.middleTableLayoutPanel.ResumeLayout(false);
            this.middleTableLayoutPanel.PerformLayout();
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.tcResults.ResumeLayout(false);
            this.tpInclino.ResumeLayout(false);
            this.pnResults.ResumeLayout(false);
            this.pnResults.PerformLayout();
            this.resultsTableLayoutPanel.ResumeLayout(false);
            this.resultsTableLayoutPanel.PerformLayout();
            this.biomechanicsMenuStrip.ResumeLayout(false);
            this.graphMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
