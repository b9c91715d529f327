namespace DirectPrintUI
{
    partial class FrmMain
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.lblProductVersion = new System.Windows.Forms.Label();
            this.lblProductName = new System.Windows.Forms.Label();
            this.tabService = new System.Windows.Forms.TabPage();
            this.chkRunAsService = new System.Windows.Forms.CheckBox();
            this.chkShowCommunicationWindows = new System.Windows.Forms.CheckBox();
            this.btnStopService = new System.Windows.Forms.Button();
            this.btnStartService = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.tabEnvironments = new System.Windows.Forms.TabPage();
            this.lnkGetStatusHelp = new System.Windows.Forms.LinkLabel();
            this.label3 = new System.Windows.Forms.Label();
            this.btnLoadEnvironment = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.txtExtendedInformation = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lvEnvironments = new System.Windows.Forms.ListView();
            this.contextMenuEnvironments = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openPrintQueueToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.authenticationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabPrinters = new System.Windows.Forms.TabPage();
            this.btnRefreshPrinters = new System.Windows.Forms.Button();
            this.btnOpenPrintQueue = new System.Windows.Forms.Button();
            this.btnCopyPrinterList = new System.Windows.Forms.Button();
            this.lblLocalPrinters = new System.Windows.Forms.Label();
            this.lvPrinters = new System.Windows.Forms.ListView();
            this.ilLargeIcons = new System.Windows.Forms.ImageList(this.components);
            this.tabSettings = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnLogFolder = new System.Windows.Forms.Button();
            this.btnLog = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnServices = new System.Windows.Forms.Button();
            this.btnInstallService = new System.Windows.Forms.Button();
            this.btnUninstallService = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.chkStartService = new System.Windows.Forms.CheckBox();
            this.chkRunOnStartup = new System.Windows.Forms.CheckBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblCopyright = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.itmOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.itmExit = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.tabControl1.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            this.tabService.SuspendLayout();
            this.tabEnvironments.SuspendLayout();
            this.contextMenuEnvironments.SuspendLayout();
            this.tabPrinters.SuspendLayout();
            this.tabSettings.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabGeneral);
            this.tabControl1.Controls.Add(this.tabService);
            this.tabControl1.Controls.Add(this.tabEnvironments);
            this.tabControl1.Controls.Add(this.tabPrinters);
            this.tabControl1.Controls.Add(this.tabSettings);
            this.tabControl1.Font = new System.Drawing.Font("Segoe UI Semilight", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(727, 421);
            this.tabControl1.TabIndex = 0;
            // 
            // tabGeneral
            // 
            this.tabGeneral.BackgroundImage = global::DirectPrintUI.Properties.Resources.direct_print_image_with_margin;
            this.tabGeneral.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.tabGeneral.Controls.Add(this.lblProductVersion);
            this.tabGeneral.Controls.Add(this.lblProductName);
            this.tabGeneral.Location = new System.Drawing.Point(4, 24);
            this.tabGeneral.Margin = new System.Windows.Forms.Padding(4);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Padding = new System.Windows.Forms.Padding(4);
            this.tabGeneral.Size = new System.Drawing.Size(719, 393);
            this.tabGeneral.TabIndex = 0;
            this.tabGeneral.Text = "General";
            this.tabGeneral.UseVisualStyleBackColor = true;
            // 
            // lblProductVersion
            // 
            this.lblProductVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblProductVersion.Font = new System.Drawing.Font("Segoe UI Light", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProductVersion.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblProductVersion.Location = new System.Drawing.Point(648, 14);
            this.lblProductVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblProductVersion.Name = "lblProductVersion";
            this.lblProductVersion.Size = new System.Drawing.Size(144, 24);
            this.lblProductVersion.TabIndex = 1;
            this.lblProductVersion.Text = "Version";
            this.lblProductVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblProductName
            // 
            this.lblProductName.AutoSize = true;
            this.lblProductName.Font = new System.Drawing.Font("Segoe UI Light", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProductName.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblProductName.Location = new System.Drawing.Point(8, 13);
            this.lblProductName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblProductName.Name = "lblProductName";
            this.lblProductName.Size = new System.Drawing.Size(127, 25);
            this.lblProductName.TabIndex = 0;
            this.lblProductName.Text = "Product Name";
            // 
            // tabService
            // 
            this.tabService.Controls.Add(this.chkRunAsService);
            this.tabService.Controls.Add(this.chkShowCommunicationWindows);
            this.tabService.Controls.Add(this.btnStopService);
            this.tabService.Controls.Add(this.btnStartService);
            this.tabService.Controls.Add(this.label7);
            this.tabService.Controls.Add(this.txtStatus);
            this.tabService.Location = new System.Drawing.Point(4, 24);
            this.tabService.Name = "tabService";
            this.tabService.Size = new System.Drawing.Size(719, 393);
            this.tabService.TabIndex = 3;
            this.tabService.Text = "Control";
            this.tabService.UseVisualStyleBackColor = true;
            // 
            // chkRunAsService
            // 
            this.chkRunAsService.AutoSize = true;
            this.chkRunAsService.Location = new System.Drawing.Point(25, 74);
            this.chkRunAsService.Name = "chkRunAsService";
            this.chkRunAsService.Size = new System.Drawing.Size(160, 19);
            this.chkRunAsService.TabIndex = 2;
            this.chkRunAsService.Text = "Run as a Windows Service";
            this.chkRunAsService.UseVisualStyleBackColor = true;
            // 
            // chkShowCommunicationWindows
            // 
            this.chkShowCommunicationWindows.AutoSize = true;
            this.chkShowCommunicationWindows.Location = new System.Drawing.Point(25, 99);
            this.chkShowCommunicationWindows.Name = "chkShowCommunicationWindows";
            this.chkShowCommunicationWindows.Size = new System.Drawing.Size(186, 19);
            this.chkShowCommunicationWindows.TabIndex = 3;
            this.chkShowCommunicationWindows.Text = "Show communication windows";
            this.chkShowCommunicationWindows.UseVisualStyleBackColor = true;
            // 
            // btnStopService
            // 
            this.btnStopService.Image = global::DirectPrintUI.Properties.Resources.stop;
            this.btnStopService.Location = new System.Drawing.Point(81, 124);
            this.btnStopService.Name = "btnStopService";
            this.btnStopService.Size = new System.Drawing.Size(50, 50);
            this.btnStopService.TabIndex = 5;
            this.btnStopService.UseVisualStyleBackColor = true;
            this.btnStopService.Click += new System.EventHandler(this.BtnStopService_Click);
            // 
            // btnStartService
            // 
            this.btnStartService.Image = global::DirectPrintUI.Properties.Resources.play;
            this.btnStartService.Location = new System.Drawing.Point(25, 124);
            this.btnStartService.Name = "btnStartService";
            this.btnStartService.Size = new System.Drawing.Size(50, 50);
            this.btnStartService.TabIndex = 4;
            this.btnStartService.UseVisualStyleBackColor = true;
            this.btnStartService.Click += new System.EventHandler(this.BtnStartService_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(22, 25);
            this.label7.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(39, 15);
            this.label7.TabIndex = 0;
            this.label7.Text = "Status";
            // 
            // txtStatus
            // 
            this.txtStatus.Location = new System.Drawing.Point(25, 44);
            this.txtStatus.Margin = new System.Windows.Forms.Padding(4);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ReadOnly = true;
            this.txtStatus.Size = new System.Drawing.Size(298, 23);
            this.txtStatus.TabIndex = 1;
            this.toolTip1.SetToolTip(this.txtStatus, "The name this print service uses to identify itself when connecting to Business Central. You will typically use the machine name as the service name.");
            // 
            // tabEnvironments
            // 
            this.tabEnvironments.Controls.Add(this.lnkGetStatusHelp);
            this.tabEnvironments.Controls.Add(this.label3);
            this.tabEnvironments.Controls.Add(this.btnLoadEnvironment);
            this.tabEnvironments.Controls.Add(this.label2);
            this.tabEnvironments.Controls.Add(this.txtExtendedInformation);
            this.tabEnvironments.Controls.Add(this.label1);
            this.tabEnvironments.Controls.Add(this.lvEnvironments);
            this.tabEnvironments.Location = new System.Drawing.Point(4, 24);
            this.tabEnvironments.Margin = new System.Windows.Forms.Padding(4);
            this.tabEnvironments.Name = "tabEnvironments";
            this.tabEnvironments.Size = new System.Drawing.Size(719, 393);
            this.tabEnvironments.TabIndex = 2;
            this.tabEnvironments.Text = "Environments";
            this.tabEnvironments.UseVisualStyleBackColor = true;
            // 
            // lnkGetStatusHelp
            // 
            this.lnkGetStatusHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkGetStatusHelp.AutoSize = true;
            this.lnkGetStatusHelp.Location = new System.Drawing.Point(501, 266);
            this.lnkGetStatusHelp.Name = "lnkGetStatusHelp";
            this.lnkGetStatusHelp.Size = new System.Drawing.Size(191, 15);
            this.lnkGetStatusHelp.TabIndex = 9;
            this.lnkGetStatusHelp.TabStop = true;
            this.lnkGetStatusHelp.Text = "Get help with this message online...";
            this.lnkGetStatusHelp.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lnkGetStatusHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkGetStatusHelp_LinkClicked);
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label3.Location = new System.Drawing.Point(314, 209);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(381, 19);
            this.label3.TabIndex = 8;
            this.label3.Text = "Right-click the environments for more options";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // btnLoadEnvironment
            // 
            this.btnLoadEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnLoadEnvironment.Location = new System.Drawing.Point(27, 213);
            this.btnLoadEnvironment.Margin = new System.Windows.Forms.Padding(4);
            this.btnLoadEnvironment.Name = "btnLoadEnvironment";
            this.btnLoadEnvironment.Size = new System.Drawing.Size(144, 38);
            this.btnLoadEnvironment.TabIndex = 2;
            this.btnLoadEnvironment.Text = "Import";
            this.toolTip1.SetToolTip(this.btnLoadEnvironment, "Import from file");
            this.btnLoadEnvironment.UseVisualStyleBackColor = true;
            this.btnLoadEnvironment.Click += new System.EventHandler(this.btnLoadEnvironment_Click);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(31, 266);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 15);
            this.label2.TabIndex = 7;
            this.label2.Text = "Status";
            // 
            // txtExtendedInformation
            // 
            this.txtExtendedInformation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtExtendedInformation.Location = new System.Drawing.Point(34, 284);
            this.txtExtendedInformation.Multiline = true;
            this.txtExtendedInformation.Name = "txtExtendedInformation";
            this.txtExtendedInformation.ReadOnly = true;
            this.txtExtendedInformation.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtExtendedInformation.Size = new System.Drawing.Size(658, 95);
            this.txtExtendedInformation.TabIndex = 6;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 23);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(167, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "Business Central Environments";
            // 
            // lvEnvironments
            // 
            this.lvEnvironments.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.lvEnvironments.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvEnvironments.ContextMenuStrip = this.contextMenuEnvironments;
            this.lvEnvironments.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvEnvironments.HideSelection = false;
            this.lvEnvironments.Location = new System.Drawing.Point(27, 41);
            this.lvEnvironments.Margin = new System.Windows.Forms.Padding(4);
            this.lvEnvironments.MultiSelect = false;
            this.lvEnvironments.Name = "lvEnvironments";
            this.lvEnvironments.Size = new System.Drawing.Size(668, 164);
            this.lvEnvironments.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lvEnvironments.TabIndex = 1;
            this.lvEnvironments.UseCompatibleStateImageBehavior = false;
            this.lvEnvironments.SelectedIndexChanged += new System.EventHandler(this.lvEnvironments_SelectedIndexChanged);
            // 
            // contextMenuEnvironments
            // 
            this.contextMenuEnvironments.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.contextMenuEnvironments.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openPrintQueueToolStripMenuItem,
            this.authenticationToolStripMenuItem,
            this.toolStripMenuItem1,
            this.removeToolStripMenuItem});
            this.contextMenuEnvironments.Name = "contextMenuStrip1";
            this.contextMenuEnvironments.Size = new System.Drawing.Size(173, 92);
            // 
            // openPrintQueueToolStripMenuItem
            // 
            this.openPrintQueueToolStripMenuItem.Name = "openPrintQueueToolStripMenuItem";
            this.openPrintQueueToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.openPrintQueueToolStripMenuItem.Text = "Open Print Queue";
            this.openPrintQueueToolStripMenuItem.Click += new System.EventHandler(this.openPrintQueueToolStripMenuItem_Click);
            // 
            // authenticationToolStripMenuItem
            // 
            this.authenticationToolStripMenuItem.Name = "authenticationToolStripMenuItem";
            this.authenticationToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.authenticationToolStripMenuItem.Text = "Set Authentication";
            this.authenticationToolStripMenuItem.Click += new System.EventHandler(this.authenticationToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(172, 22);
            this.toolStripMenuItem1.Text = "View Log";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new System.Drawing.Size(172, 22);
            this.removeToolStripMenuItem.Text = "Remove";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // tabPrinters
            // 
            this.tabPrinters.Controls.Add(this.btnRefreshPrinters);
            this.tabPrinters.Controls.Add(this.btnOpenPrintQueue);
            this.tabPrinters.Controls.Add(this.btnCopyPrinterList);
            this.tabPrinters.Controls.Add(this.lblLocalPrinters);
            this.tabPrinters.Controls.Add(this.lvPrinters);
            this.tabPrinters.Location = new System.Drawing.Point(4, 24);
            this.tabPrinters.Margin = new System.Windows.Forms.Padding(4);
            this.tabPrinters.Name = "tabPrinters";
            this.tabPrinters.Padding = new System.Windows.Forms.Padding(4);
            this.tabPrinters.Size = new System.Drawing.Size(719, 393);
            this.tabPrinters.TabIndex = 1;
            this.tabPrinters.Text = "Printers";
            this.tabPrinters.UseVisualStyleBackColor = true;
            // 
            // btnRefreshPrinters
            // 
            this.btnRefreshPrinters.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRefreshPrinters.Location = new System.Drawing.Point(331, 277);
            this.btnRefreshPrinters.Margin = new System.Windows.Forms.Padding(4);
            this.btnRefreshPrinters.Name = "btnRefreshPrinters";
            this.btnRefreshPrinters.Size = new System.Drawing.Size(144, 38);
            this.btnRefreshPrinters.TabIndex = 4;
            this.btnRefreshPrinters.Text = "Refresh List";
            this.btnRefreshPrinters.UseVisualStyleBackColor = true;
            this.btnRefreshPrinters.Click += new System.EventHandler(this.btnRefreshPrinters_Click);
            // 
            // btnOpenPrintQueue
            // 
            this.btnOpenPrintQueue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOpenPrintQueue.Location = new System.Drawing.Point(179, 277);
            this.btnOpenPrintQueue.Margin = new System.Windows.Forms.Padding(4);
            this.btnOpenPrintQueue.Name = "btnOpenPrintQueue";
            this.btnOpenPrintQueue.Size = new System.Drawing.Size(144, 38);
            this.btnOpenPrintQueue.TabIndex = 3;
            this.btnOpenPrintQueue.Text = "Open Print Queue";
            this.btnOpenPrintQueue.UseVisualStyleBackColor = true;
            this.btnOpenPrintQueue.Click += new System.EventHandler(this.btnOpenPrintQueue_Click);
            // 
            // btnCopyPrinterList
            // 
            this.btnCopyPrinterList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCopyPrinterList.Location = new System.Drawing.Point(27, 277);
            this.btnCopyPrinterList.Margin = new System.Windows.Forms.Padding(4);
            this.btnCopyPrinterList.Name = "btnCopyPrinterList";
            this.btnCopyPrinterList.Size = new System.Drawing.Size(144, 38);
            this.btnCopyPrinterList.TabIndex = 2;
            this.btnCopyPrinterList.Text = "Copy to Clipboard";
            this.btnCopyPrinterList.UseVisualStyleBackColor = true;
            this.btnCopyPrinterList.Click += new System.EventHandler(this.BtnCopyPrinterList_Click);
            // 
            // lblLocalPrinters
            // 
            this.lblLocalPrinters.AutoSize = true;
            this.lblLocalPrinters.Location = new System.Drawing.Point(24, 23);
            this.lblLocalPrinters.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLocalPrinters.Name = "lblLocalPrinters";
            this.lblLocalPrinters.Size = new System.Drawing.Size(77, 15);
            this.lblLocalPrinters.TabIndex = 0;
            this.lblLocalPrinters.Text = "Local Printers";
            // 
            // lvPrinters
            // 
            this.lvPrinters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvPrinters.HideSelection = false;
            this.lvPrinters.LargeImageList = this.ilLargeIcons;
            this.lvPrinters.Location = new System.Drawing.Point(27, 41);
            this.lvPrinters.Margin = new System.Windows.Forms.Padding(4);
            this.lvPrinters.Name = "lvPrinters";
            this.lvPrinters.Size = new System.Drawing.Size(651, 228);
            this.lvPrinters.TabIndex = 1;
            this.lvPrinters.TileSize = new System.Drawing.Size(284, 30);
            this.lvPrinters.UseCompatibleStateImageBehavior = false;
            this.lvPrinters.View = System.Windows.Forms.View.Tile;
            this.lvPrinters.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lvPrinters_MouseDoubleClick);
            // 
            // ilLargeIcons
            // 
            this.ilLargeIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilLargeIcons.ImageStream")));
            this.ilLargeIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.ilLargeIcons.Images.SetKeyName(0, "localprinter.ico");
            this.ilLargeIcons.Images.SetKeyName(1, "networkprinter.ico");
            // 
            // tabSettings
            // 
            this.tabSettings.Controls.Add(this.groupBox1);
            this.tabSettings.Controls.Add(this.groupBox3);
            this.tabSettings.Controls.Add(this.groupBox2);
            this.tabSettings.Location = new System.Drawing.Point(4, 24);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.Padding = new System.Windows.Forms.Padding(3);
            this.tabSettings.Size = new System.Drawing.Size(719, 393);
            this.tabSettings.TabIndex = 4;
            this.tabSettings.Text = "Settings";
            this.tabSettings.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnLogFolder);
            this.groupBox1.Controls.Add(this.btnLog);
            this.groupBox1.Location = new System.Drawing.Point(210, 127);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(190, 195);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Help";
            // 
            // btnLogFolder
            // 
            this.btnLogFolder.Location = new System.Drawing.Point(22, 39);
            this.btnLogFolder.Margin = new System.Windows.Forms.Padding(4);
            this.btnLogFolder.Name = "btnLogFolder";
            this.btnLogFolder.Size = new System.Drawing.Size(144, 38);
            this.btnLogFolder.TabIndex = 0;
            this.btnLogFolder.Text = "View Logfiles";
            this.btnLogFolder.UseVisualStyleBackColor = true;
            this.btnLogFolder.Click += new System.EventHandler(this.btnLogFolder_Click);
            // 
            // btnLog
            // 
            this.btnLog.Location = new System.Drawing.Point(22, 85);
            this.btnLog.Margin = new System.Windows.Forms.Padding(4);
            this.btnLog.Name = "btnLog";
            this.btnLog.Size = new System.Drawing.Size(144, 38);
            this.btnLog.TabIndex = 1;
            this.btnLog.Text = "View Event Log";
            this.btnLog.UseVisualStyleBackColor = true;
            this.btnLog.Click += new System.EventHandler(this.btnLog_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnServices);
            this.groupBox3.Controls.Add(this.btnInstallService);
            this.groupBox3.Controls.Add(this.btnUninstallService);
            this.groupBox3.Location = new System.Drawing.Point(17, 127);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(187, 195);
            this.groupBox3.TabIndex = 1;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Windows Service";
            // 
            // btnServices
            // 
            this.btnServices.Location = new System.Drawing.Point(21, 131);
            this.btnServices.Margin = new System.Windows.Forms.Padding(4);
            this.btnServices.Name = "btnServices";
            this.btnServices.Size = new System.Drawing.Size(144, 38);
            this.btnServices.TabIndex = 2;
            this.btnServices.Text = "Open Services";
            this.toolTip1.SetToolTip(this.btnServices, "Open the Windows Services");
            this.btnServices.UseVisualStyleBackColor = true;
            this.btnServices.Click += new System.EventHandler(this.BtnServices_Click);
            // 
            // btnInstallService
            // 
            this.btnInstallService.Location = new System.Drawing.Point(21, 39);
            this.btnInstallService.Margin = new System.Windows.Forms.Padding(4);
            this.btnInstallService.Name = "btnInstallService";
            this.btnInstallService.Size = new System.Drawing.Size(144, 38);
            this.btnInstallService.TabIndex = 0;
            this.btnInstallService.Text = "Install service";
            this.toolTip1.SetToolTip(this.btnInstallService, "Install as a Windows Service");
            this.btnInstallService.UseVisualStyleBackColor = true;
            this.btnInstallService.Click += new System.EventHandler(this.btnInstallService_Click);
            // 
            // btnUninstallService
            // 
            this.btnUninstallService.Location = new System.Drawing.Point(21, 85);
            this.btnUninstallService.Margin = new System.Windows.Forms.Padding(4);
            this.btnUninstallService.Name = "btnUninstallService";
            this.btnUninstallService.Size = new System.Drawing.Size(144, 38);
            this.btnUninstallService.TabIndex = 1;
            this.btnUninstallService.Text = "Uninstall service";
            this.toolTip1.SetToolTip(this.btnUninstallService, "Uninstall the Direct Print Windows Service");
            this.btnUninstallService.UseVisualStyleBackColor = true;
            this.btnUninstallService.Click += new System.EventHandler(this.BtnUninstallService_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.chkStartService);
            this.groupBox2.Controls.Add(this.chkRunOnStartup);
            this.groupBox2.Location = new System.Drawing.Point(17, 19);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(666, 102);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Startup";
            // 
            // chkStartService
            // 
            this.chkStartService.AutoSize = true;
            this.chkStartService.Location = new System.Drawing.Point(21, 58);
            this.chkStartService.Name = "chkStartService";
            this.chkStartService.Size = new System.Drawing.Size(323, 19);
            this.chkStartService.TabIndex = 1;
            this.chkStartService.Text = "Start service in interactive mode when this program starts";
            this.chkStartService.UseVisualStyleBackColor = true;
            this.chkStartService.CheckedChanged += new System.EventHandler(this.chkStartService_CheckedChanged);
            // 
            // chkRunOnStartup
            // 
            this.chkRunOnStartup.AutoSize = true;
            this.chkRunOnStartup.Location = new System.Drawing.Point(21, 33);
            this.chkRunOnStartup.Name = "chkRunOnStartup";
            this.chkRunOnStartup.Size = new System.Drawing.Size(248, 19);
            this.chkRunOnStartup.TabIndex = 0;
            this.chkRunOnStartup.Text = "Run this program when you start Windows";
            this.chkRunOnStartup.UseVisualStyleBackColor = true;
            this.chkRunOnStartup.CheckedChanged += new System.EventHandler(this.ChkRunOnStartup_CheckedChanged);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(569, 429);
            this.btnClose.Margin = new System.Windows.Forms.Padding(4);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(144, 38);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // lblCopyright
            // 
            this.lblCopyright.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblCopyright.AutoSize = true;
            this.lblCopyright.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblCopyright.Location = new System.Drawing.Point(15, 441);
            this.lblCopyright.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new System.Drawing.Size(59, 15);
            this.lblCopyright.TabIndex = 1;
            this.lblCopyright.Text = "Copyright";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "AlveZa print service";
            this.notifyIcon1.BalloonTipTitle = "Direct Print Service";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.NotifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.itmOpen,
            this.toolStripSeparator1,
            this.itmExit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(104, 54);
            // 
            // itmOpen
            // 
            this.itmOpen.Name = "itmOpen";
            this.itmOpen.Size = new System.Drawing.Size(103, 22);
            this.itmOpen.Text = "Open";
            this.itmOpen.Click += new System.EventHandler(this.itmOpen_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(100, 6);
            // 
            // itmExit
            // 
            this.itmExit.Name = "itmExit";
            this.itmExit.Size = new System.Drawing.Size(103, 22);
            this.itmExit.Text = "Exit";
            this.itmExit.Click += new System.EventHandler(this.ItmQuit_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(727, 481);
            this.Controls.Add(this.lblCopyright);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.tabControl1);
            this.Font = new System.Drawing.Font("Segoe UI Semilight", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMain";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmMain_FormClosed);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.Shown += new System.EventHandler(this.FrmMain_Shown);
            this.Resize += new System.EventHandler(this.FrmMain_Resize);
            this.tabControl1.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            this.tabGeneral.PerformLayout();
            this.tabService.ResumeLayout(false);
            this.tabService.PerformLayout();
            this.tabEnvironments.ResumeLayout(false);
            this.tabEnvironments.PerformLayout();
            this.contextMenuEnvironments.ResumeLayout(false);
            this.tabPrinters.ResumeLayout(false);
            this.tabPrinters.PerformLayout();
            this.tabSettings.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabGeneral;
        private System.Windows.Forms.TabPage tabPrinters;
        private System.Windows.Forms.TabPage tabEnvironments;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lvEnvironments;
        private System.Windows.Forms.Label lblLocalPrinters;
        private System.Windows.Forms.ListView lvPrinters;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.ImageList ilLargeIcons;
        private System.Windows.Forms.Button btnCopyPrinterList;
        private System.Windows.Forms.Label lblProductVersion;
        private System.Windows.Forms.Label lblProductName;
        private System.Windows.Forms.Label lblCopyright;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.TabPage tabService;
        private System.Windows.Forms.Button btnStartService;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.Button btnStopService;
        private System.Windows.Forms.CheckBox chkShowCommunicationWindows;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem itmOpen;
        private System.Windows.Forms.ToolStripMenuItem itmExit;
        private System.Windows.Forms.Button btnLoadEnvironment;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.CheckBox chkRunAsService;
        private System.Windows.Forms.TabPage tabSettings;
        private System.Windows.Forms.Button btnServices;
        private System.Windows.Forms.Button btnUninstallService;
        private System.Windows.Forms.Button btnInstallService;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkRunOnStartup;
        private System.Windows.Forms.Button btnOpenPrintQueue;
        private System.Windows.Forms.CheckBox chkStartService;
        private System.Windows.Forms.Button btnRefreshPrinters;
        private System.Windows.Forms.ContextMenuStrip contextMenuEnvironments;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtExtendedInformation;
        private System.Windows.Forms.ToolStripMenuItem openPrintQueueToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem authenticationToolStripMenuItem;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnLogFolder;
        private System.Windows.Forms.Button btnLog;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.LinkLabel lnkGetStatusHelp;
    }
}
