namespace PullingtestGui
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuMain = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveasToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.importToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listRawData = new System.Windows.Forms.ListView();
            this.columnHeaderForce = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderInclino1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderInclino2 = new System.Windows.Forms.ColumnHeader();
            this.zedGraphControl = new ZedGraph.ZedGraphControl();
            this.panelLeft = new System.Windows.Forms.Panel();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.labelResultFmax = new System.Windows.Forms.Label();
            this.groupBoxCom = new System.Windows.Forms.GroupBox();
            this.buttonAutodetect = new System.Windows.Forms.Button();
            this.OutForceCurrent = new System.Windows.Forms.TextBox();
            this.OutInclinoCurrent = new System.Windows.Forms.TextBox();
            this.labelInclinometer = new System.Windows.Forms.Label();
            this.labelForceMeter = new System.Windows.Forms.Label();
            this.comboBoxInclinoCom = new System.Windows.Forms.ComboBox();
            this.comboBoxForceCom = new System.Windows.Forms.ComboBox();
            this.labelResultSF = new System.Windows.Forms.Label();
            this.labelResultMwind = new System.Windows.Forms.Label();
            this.labelResultMmax = new System.Windows.Forms.Label();
            this.labelResultAlpha = new System.Windows.Forms.Label();
            this.textBox_hcrowncenter = new System.Windows.Forms.TextBox();
            this.label_hcrowncenter = new System.Windows.Forms.Label();
            this.textBox_crownarea = new System.Windows.Forms.TextBox();
            this.label_crownarea = new System.Windows.Forms.Label();
            this.textBox_vw = new System.Windows.Forms.TextBox();
            this.label_vw = new System.Windows.Forms.Label();
            this.textBox_cw = new System.Windows.Forms.TextBox();
            this.label_cw = new System.Windows.Forms.Label();
            this.textBox_l = new System.Windows.Forms.TextBox();
            this.label_l = new System.Windows.Forms.Label();
            this.textBox_deltah = new System.Windows.Forms.TextBox();
            this.label_deltah = new System.Windows.Forms.Label();
            this.textBox_hk = new System.Windows.Forms.TextBox();
            this.label_hk = new System.Windows.Forms.Label();
            this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.buttonClear = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonRecord = new System.Windows.Forms.Button();
            this.backgroundWorkerAutodetect = new System.ComponentModel.BackgroundWorker();
            this.serialPortInc = new System.IO.Ports.SerialPort(this.components);
            this.serialPortFor = new System.IO.Ports.SerialPort(this.components);
            this.timerUpdate = new System.Windows.Forms.Timer(this.components);
            this.menuMain.SuspendLayout();
            this.panelLeft.SuspendLayout();
            this.groupBoxCom.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuMain
            // 
            this.menuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.menuMain.Location = new System.Drawing.Point(0, 0);
            this.menuMain.Name = "menuMain";
            this.menuMain.Size = new System.Drawing.Size(735, 24);
            this.menuMain.TabIndex = 0;
            this.menuMain.Text = "menu";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newToolStripMenuItem,
            this.loadToolStripMenuItem,
            this.saveToolStripMenuItem,
            this.saveasToolStripMenuItem,
            this.toolStripSeparator1,
            this.importToolStripMenuItem,
            this.exportToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // newToolStripMenuItem
            // 
            this.newToolStripMenuItem.Name = "newToolStripMenuItem";
            this.newToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N;
            this.newToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.newToolStripMenuItem.Text = "&New";
            this.newToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);
            // 
            // loadToolStripMenuItem
            // 
            this.loadToolStripMenuItem.Name = "loadToolStripMenuItem";
            this.loadToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.L;
            this.loadToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.loadToolStripMenuItem.Text = "&Load";
            this.loadToolStripMenuItem.Click += new System.EventHandler(this.loadToolStripMenuItem_Click);
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.saveToolStripMenuItem.Text = "&Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // saveasToolStripMenuItem
            // 
            this.saveasToolStripMenuItem.Name = "saveasToolStripMenuItem";
            this.saveasToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.saveasToolStripMenuItem.Text = "Save As";
            this.saveasToolStripMenuItem.Click += new System.EventHandler(this.saveasToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(179, 6);
            // 
            // importToolStripMenuItem
            // 
            this.importToolStripMenuItem.Name = "importToolStripMenuItem";
            this.importToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.importToolStripMenuItem.Text = "&Import DAT (Collector)";
            this.importToolStripMenuItem.Click += new System.EventHandler(this.importToolStripMenuItem_Click);
            // 
            // exportToolStripMenuItem
            // 
            this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
            this.exportToolStripMenuItem.Size = new System.Drawing.Size(182, 22);
            this.exportToolStripMenuItem.Text = "&Export CSV (for Excel)";
            this.exportToolStripMenuItem.Click += new System.EventHandler(this.ExportToolStripMenuItemClick);
            // 
            // listRawData
            // 
            this.listRawData.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.listRawData.AutoArrange = false;
            this.listRawData.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listRawData.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderForce,
            this.columnHeaderInclino1,
            this.columnHeaderInclino2});
            this.listRawData.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listRawData.Location = new System.Drawing.Point(574, 59);
            this.listRawData.MultiSelect = false;
            this.listRawData.Name = "listRawData";
            this.listRawData.Size = new System.Drawing.Size(161, 452);
            this.listRawData.TabIndex = 1;
            this.listRawData.UseCompatibleStateImageBehavior = false;
            this.listRawData.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderForce
            // 
            this.columnHeaderForce.Text = "F";
            this.columnHeaderForce.Width = 50;
            // 
            // columnHeaderInclino1
            // 
            this.columnHeaderInclino1.Text = "i1";
            this.columnHeaderInclino1.Width = 50;
            // 
            // columnHeaderInclino2
            // 
            this.columnHeaderInclino2.Text = "i2";
            this.columnHeaderInclino2.Width = 50;
            // 
            // zedGraphControl
            // 
            this.zedGraphControl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.zedGraphControl.Location = new System.Drawing.Point(142, 27);
            this.zedGraphControl.Name = "zedGraphControl";
            this.zedGraphControl.ScrollGrace = 0D;
            this.zedGraphControl.ScrollMaxX = 0D;
            this.zedGraphControl.ScrollMaxY = 0D;
            this.zedGraphControl.ScrollMaxY2 = 0D;
            this.zedGraphControl.ScrollMinX = 0D;
            this.zedGraphControl.ScrollMinY = 0D;
            this.zedGraphControl.ScrollMinY2 = 0D;
            this.zedGraphControl.Size = new System.Drawing.Size(426, 484);
            this.zedGraphControl.TabIndex = 2;
            this.zedGraphControl.DoubleClick += new System.EventHandler(this.zedGraphControl_DoubleClick);
            // 
            // panelLeft
            // 
            this.panelLeft.Controls.Add(this.button2);
            this.panelLeft.Controls.Add(this.button1);
            this.panelLeft.Controls.Add(this.labelResultFmax);
            this.panelLeft.Controls.Add(this.groupBoxCom);
            this.panelLeft.Controls.Add(this.labelResultSF);
            this.panelLeft.Controls.Add(this.labelResultMwind);
            this.panelLeft.Controls.Add(this.labelResultMmax);
            this.panelLeft.Controls.Add(this.labelResultAlpha);
            this.panelLeft.Controls.Add(this.textBox_hcrowncenter);
            this.panelLeft.Controls.Add(this.label_hcrowncenter);
            this.panelLeft.Controls.Add(this.textBox_crownarea);
            this.panelLeft.Controls.Add(this.label_crownarea);
            this.panelLeft.Controls.Add(this.textBox_vw);
            this.panelLeft.Controls.Add(this.label_vw);
            this.panelLeft.Controls.Add(this.textBox_cw);
            this.panelLeft.Controls.Add(this.label_cw);
            this.panelLeft.Controls.Add(this.textBox_l);
            this.panelLeft.Controls.Add(this.label_l);
            this.panelLeft.Controls.Add(this.textBox_deltah);
            this.panelLeft.Controls.Add(this.label_deltah);
            this.panelLeft.Controls.Add(this.textBox_hk);
            this.panelLeft.Controls.Add(this.label_hk);
            this.panelLeft.Location = new System.Drawing.Point(0, 27);
            this.panelLeft.Name = "panelLeft";
            this.panelLeft.Size = new System.Drawing.Size(140, 484);
            this.panelLeft.TabIndex = 3;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(86, 410);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 25;
            this.button2.Text = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            this.button2.Click += new System.EventHandler(this.Button2Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(86, 384);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 24;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.Button1Click);
            // 
            // labelResultFmax
            // 
            this.labelResultFmax.AutoSize = true;
            this.labelResultFmax.Location = new System.Drawing.Point(1, 412);
            this.labelResultFmax.Name = "labelResultFmax";
            this.labelResultFmax.Size = new System.Drawing.Size(50, 13);
            this.labelResultFmax.TabIndex = 23;
            this.labelResultFmax.Text = "F_max = ";
            // 
            // groupBoxCom
            // 
            this.groupBoxCom.Controls.Add(this.buttonAutodetect);
            this.groupBoxCom.Controls.Add(this.OutForceCurrent);
            this.groupBoxCom.Controls.Add(this.OutInclinoCurrent);
            this.groupBoxCom.Controls.Add(this.labelInclinometer);
            this.groupBoxCom.Controls.Add(this.labelForceMeter);
            this.groupBoxCom.Controls.Add(this.comboBoxInclinoCom);
            this.groupBoxCom.Controls.Add(this.comboBoxForceCom);
            this.groupBoxCom.Location = new System.Drawing.Point(3, 3);
            this.groupBoxCom.Name = "groupBoxCom";
            this.groupBoxCom.Size = new System.Drawing.Size(130, 123);
            this.groupBoxCom.TabIndex = 22;
            this.groupBoxCom.TabStop = false;
            this.groupBoxCom.Text = "Communication";
            // 
            // buttonAutodetect
            // 
            this.buttonAutodetect.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonAutodetect.Image = global::PullingtestGui.Properties.Resources.system_search;
            this.buttonAutodetect.Location = new System.Drawing.Point(6, 95);
            this.buttonAutodetect.Name = "buttonAutodetect";
            this.buttonAutodetect.Size = new System.Drawing.Size(118, 22);
            this.buttonAutodetect.TabIndex = 4;
            this.buttonAutodetect.UseVisualStyleBackColor = true;
            this.buttonAutodetect.Click += new System.EventHandler(this.buttonAutodetect_Click);
            // 
            // OutForceCurrent
            // 
            this.OutForceCurrent.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.OutForceCurrent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OutForceCurrent.Location = new System.Drawing.Point(11, 59);
            this.OutForceCurrent.Name = "OutForceCurrent";
            this.OutForceCurrent.ReadOnly = true;
            this.OutForceCurrent.Size = new System.Drawing.Size(54, 15);
            this.OutForceCurrent.TabIndex = 6;
            // 
            // OutInclinoCurrent
            // 
            this.OutInclinoCurrent.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.OutInclinoCurrent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OutInclinoCurrent.Location = new System.Drawing.Point(71, 59);
            this.OutInclinoCurrent.Multiline = true;
            this.OutInclinoCurrent.Name = "OutInclinoCurrent";
            this.OutInclinoCurrent.ReadOnly = true;
            this.OutInclinoCurrent.Size = new System.Drawing.Size(54, 38);
            this.OutInclinoCurrent.TabIndex = 5;
            // 
            // labelInclinometer
            // 
            this.labelInclinometer.AutoSize = true;
            this.labelInclinometer.Location = new System.Drawing.Point(67, 16);
            this.labelInclinometer.Name = "labelInclinometer";
            this.labelInclinometer.Size = new System.Drawing.Size(58, 13);
            this.labelInclinometer.TabIndex = 3;
            this.labelInclinometer.Text = "Inclination:";
            // 
            // labelForceMeter
            // 
            this.labelForceMeter.AutoSize = true;
            this.labelForceMeter.Location = new System.Drawing.Point(6, 16);
            this.labelForceMeter.Name = "labelForceMeter";
            this.labelForceMeter.Size = new System.Drawing.Size(37, 13);
            this.labelForceMeter.TabIndex = 2;
            this.labelForceMeter.Text = "Force:";
            // 
            // comboBoxInclinoCom
            // 
            this.comboBoxInclinoCom.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxInclinoCom.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.comboBoxInclinoCom.FormattingEnabled = true;
            this.comboBoxInclinoCom.Location = new System.Drawing.Point(70, 32);
            this.comboBoxInclinoCom.Name = "comboBoxInclinoCom";
            this.comboBoxInclinoCom.Size = new System.Drawing.Size(54, 21);
            this.comboBoxInclinoCom.Sorted = true;
            this.comboBoxInclinoCom.TabIndex = 1;
            this.comboBoxInclinoCom.SelectedIndexChanged += new System.EventHandler(this.comboBoxInclinoCom_SelectedIndexChanged);
            // 
            // comboBoxForceCom
            // 
            this.comboBoxForceCom.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxForceCom.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.comboBoxForceCom.FormattingEnabled = true;
            this.comboBoxForceCom.Location = new System.Drawing.Point(9, 32);
            this.comboBoxForceCom.Name = "comboBoxForceCom";
            this.comboBoxForceCom.Size = new System.Drawing.Size(55, 21);
            this.comboBoxForceCom.Sorted = true;
            this.comboBoxForceCom.TabIndex = 0;
            this.comboBoxForceCom.SelectedIndexChanged += new System.EventHandler(this.comboBoxForceCom_SelectedIndexChanged);
            // 
            // labelResultSF
            // 
            this.labelResultSF.AutoSize = true;
            this.labelResultSF.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelResultSF.Location = new System.Drawing.Point(0, 451);
            this.labelResultSF.Name = "labelResultSF";
            this.labelResultSF.Size = new System.Drawing.Size(55, 24);
            this.labelResultSF.TabIndex = 21;
            this.labelResultSF.Text = "SF = ";
            // 
            // labelResultMwind
            // 
            this.labelResultMwind.AutoSize = true;
            this.labelResultMwind.Location = new System.Drawing.Point(1, 438);
            this.labelResultMwind.Name = "labelResultMwind";
            this.labelResultMwind.Size = new System.Drawing.Size(56, 13);
            this.labelResultMwind.TabIndex = 20;
            this.labelResultMwind.Text = "M_wind = ";
            // 
            // labelResultMmax
            // 
            this.labelResultMmax.AutoSize = true;
            this.labelResultMmax.Location = new System.Drawing.Point(1, 425);
            this.labelResultMmax.Name = "labelResultMmax";
            this.labelResultMmax.Size = new System.Drawing.Size(50, 13);
            this.labelResultMmax.TabIndex = 19;
            this.labelResultMmax.Text = "M_max =";
            // 
            // labelResultAlpha
            // 
            this.labelResultAlpha.AutoSize = true;
            this.labelResultAlpha.Location = new System.Drawing.Point(-1, 399);
            this.labelResultAlpha.Name = "labelResultAlpha";
            this.labelResultAlpha.Size = new System.Drawing.Size(46, 13);
            this.labelResultAlpha.TabIndex = 18;
            this.labelResultAlpha.Text = "Alpha = ";
            // 
            // textBox_hcrowncenter
            // 
            this.textBox_hcrowncenter.Location = new System.Drawing.Point(4, 379);
            this.textBox_hcrowncenter.Name = "textBox_hcrowncenter";
            this.textBox_hcrowncenter.Size = new System.Drawing.Size(127, 20);
            this.textBox_hcrowncenter.TabIndex = 17;
            this.textBox_hcrowncenter.TextChanged += new System.EventHandler(this.textBox_hcrowncenter_TextChanged);
            // 
            // label_hcrowncenter
            // 
            this.label_hcrowncenter.AutoSize = true;
            this.label_hcrowncenter.Location = new System.Drawing.Point(1, 363);
            this.label_hcrowncenter.Name = "label_hcrowncenter";
            this.label_hcrowncenter.Size = new System.Drawing.Size(119, 13);
            this.label_hcrowncenter.TabIndex = 16;
            this.label_hcrowncenter.Text = "Crown center height (m)";
            // 
            // textBox_crownarea
            // 
            this.textBox_crownarea.Location = new System.Drawing.Point(4, 340);
            this.textBox_crownarea.Name = "textBox_crownarea";
            this.textBox_crownarea.Size = new System.Drawing.Size(127, 20);
            this.textBox_crownarea.TabIndex = 15;
            this.textBox_crownarea.TextChanged += new System.EventHandler(this.textBox_crownarea_TextChanged);
            // 
            // label_crownarea
            // 
            this.label_crownarea.AutoSize = true;
            this.label_crownarea.Location = new System.Drawing.Point(1, 324);
            this.label_crownarea.Name = "label_crownarea";
            this.label_crownarea.Size = new System.Drawing.Size(90, 13);
            this.label_crownarea.TabIndex = 14;
            this.label_crownarea.Text = "Crown area (m^2)";
            // 
            // textBox_vw
            // 
            this.textBox_vw.Location = new System.Drawing.Point(4, 301);
            this.textBox_vw.Name = "textBox_vw";
            this.textBox_vw.Size = new System.Drawing.Size(127, 20);
            this.textBox_vw.TabIndex = 13;
            this.textBox_vw.TextChanged += new System.EventHandler(this.textBox_vw_TextChanged);
            // 
            // label_vw
            // 
            this.label_vw.AutoSize = true;
            this.label_vw.Location = new System.Drawing.Point(1, 285);
            this.label_vw.Name = "label_vw";
            this.label_vw.Size = new System.Drawing.Size(91, 13);
            this.label_vw.TabIndex = 12;
            this.label_vw.Text = "Wind speed (m/s)";
            // 
            // textBox_cw
            // 
            this.textBox_cw.Location = new System.Drawing.Point(4, 262);
            this.textBox_cw.Name = "textBox_cw";
            this.textBox_cw.Size = new System.Drawing.Size(127, 20);
            this.textBox_cw.TabIndex = 11;
            this.textBox_cw.TextChanged += new System.EventHandler(this.textBox_cw_TextChanged);
            // 
            // label_cw
            // 
            this.label_cw.AutoSize = true;
            this.label_cw.Location = new System.Drawing.Point(1, 246);
            this.label_cw.Name = "label_cw";
            this.label_cw.Size = new System.Drawing.Size(69, 13);
            this.label_cw.TabIndex = 10;
            this.label_cw.Text = "Drug factor ()";
            // 
            // textBox_l
            // 
            this.textBox_l.Location = new System.Drawing.Point(4, 223);
            this.textBox_l.Name = "textBox_l";
            this.textBox_l.Size = new System.Drawing.Size(127, 20);
            this.textBox_l.TabIndex = 9;
            this.textBox_l.TextChanged += new System.EventHandler(this.textBox_l_TextChanged);
            // 
            // label_l
            // 
            this.label_l.AutoSize = true;
            this.label_l.Location = new System.Drawing.Point(1, 207);
            this.label_l.Name = "label_l";
            this.label_l.Size = new System.Drawing.Size(122, 13);
            this.label_l.TabIndex = 8;
            this.label_l.Text = "Anchor-tree distance (m)";
            // 
            // textBox_deltah
            // 
            this.textBox_deltah.Location = new System.Drawing.Point(4, 184);
            this.textBox_deltah.Name = "textBox_deltah";
            this.textBox_deltah.Size = new System.Drawing.Size(127, 20);
            this.textBox_deltah.TabIndex = 7;
            this.textBox_deltah.TextChanged += new System.EventHandler(this.textBox_deltah_TextChanged);
            // 
            // label_deltah
            // 
            this.label_deltah.AutoSize = true;
            this.label_deltah.Location = new System.Drawing.Point(1, 168);
            this.label_deltah.Name = "label_deltah";
            this.label_deltah.Size = new System.Drawing.Size(116, 13);
            this.label_deltah.TabIndex = 6;
            this.label_deltah.Text = "Anchor to tree level (m)";
            // 
            // textBox_hk
            // 
            this.textBox_hk.Location = new System.Drawing.Point(4, 145);
            this.textBox_hk.Name = "textBox_hk";
            this.textBox_hk.Size = new System.Drawing.Size(127, 20);
            this.textBox_hk.TabIndex = 5;
            this.textBox_hk.TextChanged += new System.EventHandler(this.textBox_hk_TextChanged);
            // 
            // label_hk
            // 
            this.label_hk.AutoSize = true;
            this.label_hk.Location = new System.Drawing.Point(1, 129);
            this.label_hk.Name = "label_hk";
            this.label_hk.Size = new System.Drawing.Size(118, 13);
            this.label_hk.TabIndex = 4;
            this.label_hk.Text = "Rope height on tree (m)";
            // 
            // importFileDialog
            // 
            this.importFileDialog.Filter = "Pullingtest Collector (*.txt)|*.txt|All files (*.*)|*.*";
            this.importFileDialog.RestoreDirectory = true;
            this.importFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.Filter = "Pullingtest (*.pit)|*.pit|All files (*.*)|*.*";
            this.saveFileDialog.RestoreDirectory = true;
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Pullingtest (*.pit)|*.pit|All files (*.*)|*.*";
            this.openFileDialog.RestoreDirectory = true;
            // 
            // buttonClear
            // 
            this.buttonClear.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonClear.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonClear.Image = global::PullingtestGui.Properties.Resources.edit_clear;
            this.buttonClear.Location = new System.Drawing.Point(690, 30);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(42, 23);
            this.buttonClear.TabIndex = 4;
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonStop.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonStop.Image = global::PullingtestGui.Properties.Resources.media_playback_stop;
            this.buttonStop.Location = new System.Drawing.Point(632, 30);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(42, 23);
            this.buttonStop.TabIndex = 3;
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonRecord
            // 
            this.buttonRecord.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonRecord.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonRecord.Image = global::PullingtestGui.Properties.Resources.media_record;
            this.buttonRecord.Location = new System.Drawing.Point(574, 30);
            this.buttonRecord.Name = "buttonRecord";
            this.buttonRecord.Size = new System.Drawing.Size(42, 23);
            this.buttonRecord.TabIndex = 2;
            this.buttonRecord.UseVisualStyleBackColor = true;
            this.buttonRecord.Click += new System.EventHandler(this.buttonRecord_Click);
            // 
            // backgroundWorkerAutodetect
            // 
            this.backgroundWorkerAutodetect.WorkerReportsProgress = true;
            this.backgroundWorkerAutodetect.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerAutodetect_DoWork);
            this.backgroundWorkerAutodetect.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerAutodetect_ProgressChanged);
            this.backgroundWorkerAutodetect.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerAutodetect_RunWorkerCompleted);
            // 
            // serialPortInc
            // 
            this.serialPortInc.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPortInc_DataReceived);
            // 
            // serialPortFor
            // 
            this.serialPortFor.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPortFor_DataReceived);
            // 
            // timerUpdate
            // 
            this.timerUpdate.Interval = 1000;
            this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(735, 511);
            this.Controls.Add(this.buttonClear);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.panelLeft);
            this.Controls.Add(this.buttonRecord);
            this.Controls.Add(this.zedGraphControl);
            this.Controls.Add(this.listRawData);
            this.Controls.Add(this.menuMain);
            this.MainMenuStrip = this.menuMain;
            this.MinimumSize = new System.Drawing.Size(730, 450);
            this.Name = "MainForm";
            this.Text = "Pulling Test Evaluation";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.menuMain.ResumeLayout(false);
            this.menuMain.PerformLayout();
            this.panelLeft.ResumeLayout(false);
            this.panelLeft.PerformLayout();
            this.groupBoxCom.ResumeLayout(false);
            this.groupBoxCom.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.MenuStrip menuMain;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loadToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveasToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem importToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportToolStripMenuItem;
        private System.Windows.Forms.ListView listRawData;
        private ZedGraph.ZedGraphControl zedGraphControl;
        private System.Windows.Forms.Panel panelLeft;
        private System.Windows.Forms.OpenFileDialog importFileDialog;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.TextBox textBox_hk;
        private System.Windows.Forms.Label label_hk;
        private System.Windows.Forms.TextBox textBox_deltah;
        private System.Windows.Forms.Label label_deltah;
        private System.Windows.Forms.TextBox textBox_l;
        private System.Windows.Forms.Label label_l;
        private System.Windows.Forms.Label label_cw;
        private System.Windows.Forms.TextBox textBox_cw;
        private System.Windows.Forms.Label label_vw;
        private System.Windows.Forms.TextBox textBox_hcrowncenter;
        private System.Windows.Forms.Label label_hcrowncenter;
        private System.Windows.Forms.TextBox textBox_crownarea;
        private System.Windows.Forms.Label label_crownarea;
        private System.Windows.Forms.TextBox textBox_vw;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Label labelResultMmax;
        private System.Windows.Forms.Label labelResultAlpha;
        private System.Windows.Forms.Label labelResultSF;
        private System.Windows.Forms.Label labelResultMwind;
        private System.Windows.Forms.GroupBox groupBoxCom;
        private System.Windows.Forms.Button buttonRecord;
        private System.Windows.Forms.ComboBox comboBoxInclinoCom;
        private System.Windows.Forms.ComboBox comboBoxForceCom;
        private System.Windows.Forms.Button buttonStop;
        private System.Windows.Forms.Button buttonClear;
        private System.Windows.Forms.Label labelInclinometer;
        private System.Windows.Forms.Label labelForceMeter;
        private System.Windows.Forms.Button buttonAutodetect;
        private System.Windows.Forms.ColumnHeader columnHeaderForce;
        private System.Windows.Forms.ColumnHeader columnHeaderInclino1;
        private System.Windows.Forms.ColumnHeader columnHeaderInclino2;
        private System.ComponentModel.BackgroundWorker backgroundWorkerAutodetect;
        private System.IO.Ports.SerialPort serialPortInc;
        private System.Windows.Forms.TextBox OutInclinoCurrent;
        private System.IO.Ports.SerialPort serialPortFor;
        private System.Windows.Forms.TextBox OutForceCurrent;
        private System.Windows.Forms.Label labelResultFmax;
        private System.Windows.Forms.Timer timerUpdate;
    }
}
