namespace AlveZa
{
    partial class AlveZaPrintPreviewDialog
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AlveZaPrintPreviewDialog));
            this.m_displayPanel = new System.Windows.Forms.Panel();
            this.m_tb = new System.Windows.Forms.ToolStrip();
            this.m_tbSepPage = new System.Windows.Forms.ToolStripSeparator();
            this.m_tbFirstPage = new System.Windows.Forms.ToolStripButton();
            this.m_tbPrevPage = new System.Windows.Forms.ToolStripButton();
            this.m_tbCurPage = new System.Windows.Forms.ToolStripTextBox();
            this.m_tbNumPages = new System.Windows.Forms.ToolStripLabel();
            this.m_tbNextPage = new System.Windows.Forms.ToolStripButton();
            this.m_tbLastPage = new System.Windows.Forms.ToolStripButton();
            this.m_tbSepZoom = new System.Windows.Forms.ToolStripSeparator();
            this.m_tbClose = new System.Windows.Forms.ToolStripButton();
            this.m_tbPrint = new System.Windows.Forms.ToolStripButton();
            this.m_tbPageSetup = new System.Windows.Forms.ToolStripButton();
            this.m_tbZoom = new System.Windows.Forms.ToolStripSplitButton();
            this.m_tbActualSize = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbFullPage = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbPageWidth = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbTwoPages = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.m_tbZoom500 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom200 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom150 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom100 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom75 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom50 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom25 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_tbZoom10 = new System.Windows.Forms.ToolStripMenuItem();
            this.m_saveAs = new System.Windows.Forms.ToolStripDropDownButton();
            this.m_savePDF = new System.Windows.Forms.ToolStripMenuItem();
            this.m_saveWord = new System.Windows.Forms.ToolStripMenuItem();
            this.m_saveExcel = new System.Windows.Forms.ToolStripMenuItem();
            this.m_reportLicenseUtilityButton = new System.Windows.Forms.ToolStripButton();
            this.m_label = new System.Windows.Forms.Label();
            this.m_prevControl = new PreviewControl();
            this.m_displayPanel.SuspendLayout();
            this.m_tb.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_displayPanel
            // 
            this.m_displayPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_displayPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_displayPanel.Controls.Add(this.m_prevControl);
            this.m_displayPanel.Controls.Add(this.m_tb);
            this.m_displayPanel.Location = new System.Drawing.Point(15, 51);
            this.m_displayPanel.Margin = new System.Windows.Forms.Padding(4);
            this.m_displayPanel.Name = "m_displayPanel";
            this.m_displayPanel.Size = new System.Drawing.Size(1200, 751);
            this.m_displayPanel.TabIndex = 0;
            // 
            // m_tb
            // 
            this.m_tb.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.m_tb.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.m_tb.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_tbSepPage,
            this.m_tbFirstPage,
            this.m_tbPrevPage,
            this.m_tbCurPage,
            this.m_tbNumPages,
            this.m_tbNextPage,
            this.m_tbLastPage,
            this.m_tbSepZoom,
            this.m_tbClose,
            this.m_tbPrint,
            this.m_saveAs,
            this.m_tbPageSetup,
            this.m_tbZoom,
            this.m_reportLicenseUtilityButton});
            this.m_tb.Location = new System.Drawing.Point(0, 0);
            this.m_tb.Name = "m_tb";
            this.m_tb.Size = new System.Drawing.Size(1198, 27);
            this.m_tb.TabIndex = 2;
            this.m_tb.Text = "";
            // 
            // m_tbSepPage
            // 
            this.m_tbSepPage.Name = "m_tbSepPage";
            this.m_tbSepPage.Size = new System.Drawing.Size(6, 27);
            // 
            // m_tbFirstPage
            // 
            this.m_tbFirstPage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbFirstPage.Image = ((System.Drawing.Image)(resources.GetObject("m_tbFirstPage.Image")));
            this.m_tbFirstPage.ImageTransparentColor = System.Drawing.Color.Red;
            this.m_tbFirstPage.Name = "m_tbFirstPage";
            this.m_tbFirstPage.Size = new System.Drawing.Size(24, 24);
            this.m_tbFirstPage.Text = "First Page";
            this.m_tbFirstPage.Click += new System.EventHandler(this.OnFirstPage);
            // 
            // m_tbPrevPage
            // 
            this.m_tbPrevPage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbPrevPage.Image = ((System.Drawing.Image)(resources.GetObject("m_tbPrevPage.Image")));
            this.m_tbPrevPage.ImageTransparentColor = System.Drawing.Color.Red;
            this.m_tbPrevPage.Name = "m_tbPrevPage";
            this.m_tbPrevPage.Size = new System.Drawing.Size(24, 24);
            this.m_tbPrevPage.Text = "Previous Page";
            this.m_tbPrevPage.Click += new System.EventHandler(this.OnPrevPage);
            // 
            // m_tbCurPage
            // 
            this.m_tbCurPage.AutoSize = false;
            this.m_tbCurPage.Name = "m_tbCurPage";
            this.m_tbCurPage.Size = new System.Drawing.Size(39, 27);
            this.m_tbCurPage.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.m_tbCurPage.Enter += new System.EventHandler(this.OnSelectCurPage);
            this.m_tbCurPage.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnCurCharEntered);
            this.m_tbCurPage.Validating += new System.ComponentModel.CancelEventHandler(this.OnValidatingCurPage);
            // 
            // m_tbNumPages
            // 
            this.m_tbNumPages.Name = "m_tbNumPages";
            this.m_tbNumPages.Size = new System.Drawing.Size(13, 24);
            this.m_tbNumPages.Text = "/";
            // 
            // m_tbNextPage
            // 
            this.m_tbNextPage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbNextPage.Image = ((System.Drawing.Image)(resources.GetObject("m_tbNextPage.Image")));
            this.m_tbNextPage.ImageTransparentColor = System.Drawing.Color.Red;
            this.m_tbNextPage.Name = "m_tbNextPage";
            this.m_tbNextPage.Size = new System.Drawing.Size(24, 24);
            this.m_tbNextPage.Text = "Next Page";
            this.m_tbNextPage.Click += new System.EventHandler(this.OnNextPage);
            // 
            // m_tbLastPage
            // 
            this.m_tbLastPage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbLastPage.Image = ((System.Drawing.Image)(resources.GetObject("m_tbLastPage.Image")));
            this.m_tbLastPage.ImageTransparentColor = System.Drawing.Color.Red;
            this.m_tbLastPage.Name = "m_tbLastPage";
            this.m_tbLastPage.Size = new System.Drawing.Size(24, 24);
            this.m_tbLastPage.Text = "Last Page";
            this.m_tbLastPage.Click += new System.EventHandler(this.OnLastPage);
            // 
            // m_tbSepZoom
            // 
            this.m_tbSepZoom.Name = "m_tbSepZoom";
            this.m_tbSepZoom.Size = new System.Drawing.Size(6, 27);
            this.m_tbSepZoom.Visible = false;
            // 
            // m_tbClose
            // 
            this.m_tbClose.AutoToolTip = false;
            this.m_tbClose.Image = ((System.Drawing.Image)(resources.GetObject("m_tbPrint.Image")));
            this.m_tbClose.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_tbClose.Name = "m_tbPrint";
            this.m_tbClose.Size = new System.Drawing.Size(24, 24);
            this.m_tbClose.Click += new System.EventHandler(this.OnClose);
            // 
            // m_tbPrint
            // 
            this.m_tbPrint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbPrint.Image = ((System.Drawing.Image)(resources.GetObject("m_tbPrintX.Image")));
            this.m_tbPrint.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_tbPrint.Name = "m_tbPrintX";
            this.m_tbPrint.Size = new System.Drawing.Size(24, 24);
            this.m_tbPrint.Text = "Print";
            this.m_tbPrint.Click += new System.EventHandler(this.OnPrint);
            // 
            // m_tbPageSetup
            // 
            this.m_tbPageSetup.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_tbPageSetup.Image = ((System.Drawing.Image)(resources.GetObject("m_tbPageSetup.Image")));
            this.m_tbPageSetup.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_tbPageSetup.Name = "m_tbPageSetup";
            this.m_tbPageSetup.Size = new System.Drawing.Size(24, 24);
            this.m_tbPageSetup.Text = "Page Setup";
            this.m_tbPageSetup.Visible = false;
            this.m_tbPageSetup.Click += new System.EventHandler(this.OnPageSetup);
            // 
            // m_tbZoom
            // 
            this.m_tbZoom.AutoToolTip = false;
            this.m_tbZoom.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_tbActualSize,
            this.m_tbFullPage,
            this.m_tbPageWidth,
            this.m_tbTwoPages,
            this.m_tbSep2,
            this.m_tbZoom500,
            this.m_tbZoom200,
            this.m_tbZoom150,
            this.m_tbZoom100,
            this.m_tbZoom75,
            this.m_tbZoom50,
            this.m_tbZoom25,
            this.m_tbZoom10});
            this.m_tbZoom.Image = ((System.Drawing.Image)(resources.GetObject("m_tbZoom.Image")));
            this.m_tbZoom.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_tbZoom.Name = "m_tbZoom";
            this.m_tbZoom.Size = new System.Drawing.Size(39, 24);
            this.m_tbZoom.ButtonClick += new System.EventHandler(this.OnDefaultZoom);
            this.m_tbZoom.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.OnZoomChoice);
            // 
            // m_tbActualSize
            // 
            this.m_tbActualSize.Image = ((System.Drawing.Image)(resources.GetObject("m_tbActualSize.Image")));
            this.m_tbActualSize.Name = "m_tbActualSize";
            this.m_tbActualSize.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D0)));
            this.m_tbActualSize.Size = new System.Drawing.Size(212, 26);
            this.m_tbActualSize.Text = "Zoom Actual Size";
            this.m_tbActualSize.Click += new System.EventHandler(this.m_tbActualSize_Click);
            // 
            // m_tbFullPage
            // 
            this.m_tbFullPage.Image = ((System.Drawing.Image)(resources.GetObject("m_tbFullPage.Image")));
            this.m_tbFullPage.Name = "m_tbFullPage";
            this.m_tbFullPage.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F)));
            this.m_tbFullPage.Size = new System.Drawing.Size(212, 26);
            this.m_tbFullPage.Text = "Full Page";
            // 
            // m_tbPageWidth
            // 
            this.m_tbPageWidth.Image = ((System.Drawing.Image)(resources.GetObject("m_tbPageWidth.Image")));
            this.m_tbPageWidth.Name = "m_tbPageWidth";
            this.m_tbPageWidth.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.W)));
            this.m_tbPageWidth.Size = new System.Drawing.Size(212, 26);
            this.m_tbPageWidth.Text = "Page Width";
            // 
            // m_tbTwoPages
            // 
            this.m_tbTwoPages.Image = ((System.Drawing.Image)(resources.GetObject("m_tbTwoPages.Image")));
            this.m_tbTwoPages.Name = "m_tbTwoPages";
            this.m_tbTwoPages.Size = new System.Drawing.Size(212, 26);
            this.m_tbTwoPages.Text = "Two Pages";
            // 
            // m_tbSep2
            // 
            this.m_tbSep2.Name = "m_tbSep2";
            this.m_tbSep2.Size = new System.Drawing.Size(209, 6);
            // 
            // m_tbZoom500
            // 
            this.m_tbZoom500.Name = "m_tbZoom500";
            this.m_tbZoom500.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom500.Text = "500%";
            this.m_tbZoom500.Click += new System.EventHandler(this.m_tbZoom500_Click);
            // 
            // m_tbZoom200
            // 
            this.m_tbZoom200.Name = "m_tbZoom200";
            this.m_tbZoom200.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom200.Text = "200%";
            // 
            // m_tbZoom150
            // 
            this.m_tbZoom150.Name = "m_tbZoom150";
            this.m_tbZoom150.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom150.Text = "150%";
            // 
            // m_tbZoom100
            // 
            this.m_tbZoom100.Name = "m_tbZoom100";
            this.m_tbZoom100.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom100.Text = "100% (Actual Size)";
            // 
            // m_tbZoom75
            // 
            this.m_tbZoom75.Name = "m_tbZoom75";
            this.m_tbZoom75.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom75.Text = "75%";
            // 
            // m_tbZoom50
            // 
            this.m_tbZoom50.Name = "m_tbZoom50";
            this.m_tbZoom50.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom50.Text = "50%";
            // 
            // m_tbZoom25
            // 
            this.m_tbZoom25.Name = "m_tbZoom25";
            this.m_tbZoom25.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom25.Text = "25%";
            // 
            // m_tbZoom10
            // 
            this.m_tbZoom10.Name = "m_tbZoom10";
            this.m_tbZoom10.Size = new System.Drawing.Size(212, 26);
            this.m_tbZoom10.Text = "10%";
            // 
            // m_saveAs
            // 
            this.m_saveAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_saveAs.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_savePDF,
            this.m_saveWord,
            this.m_saveExcel});
            this.m_saveAs.Image = ((System.Drawing.Image)(resources.GetObject("m_saveAs.Image")));
            this.m_saveAs.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_saveAs.Name = "m_saveAs";
            this.m_saveAs.Size = new System.Drawing.Size(34, 24);
            this.m_saveAs.Text = "Save As";
            // 
            // m_savePDF
            // 
            this.m_savePDF.Name = "m_savePDF";
            this.m_savePDF.Size = new System.Drawing.Size(181, 26);
            this.m_savePDF.Text = "Save As PDF";
            this.m_savePDF.Click += new System.EventHandler(this.OnSavePDF);
            // 
            // m_saveWord
            // 
            this.m_saveWord.Name = "m_saveWord";
            this.m_saveWord.Size = new System.Drawing.Size(181, 26);
            this.m_saveWord.Text = "Save As Word";
            this.m_saveWord.Click += new System.EventHandler(this.OnSaveWord);
            // 
            // m_saveExcel
            // 
            this.m_saveExcel.Name = "m_saveExcel";
            this.m_saveExcel.Size = new System.Drawing.Size(181, 26);
            this.m_saveExcel.Text = "Save As Excel";
            this.m_saveExcel.Click += new System.EventHandler(this.OnSaveExcel);
            // 
            // m_reportLicenseUtilityButton
            // 
            this.m_reportLicenseUtilityButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_reportLicenseUtilityButton.Image = ((System.Drawing.Image)(resources.GetObject("m_reportLicenseUtilityButton.Image")));
            this.m_reportLicenseUtilityButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_reportLicenseUtilityButton.Name = "m_reportLicenseUtilityButton";
            this.m_reportLicenseUtilityButton.Size = new System.Drawing.Size(24, 24);
            this.m_reportLicenseUtilityButton.Text = "UtilitiesHeader";
            this.m_reportLicenseUtilityButton.ToolTipText = "Report Runtime Settings";
            this.m_reportLicenseUtilityButton.Click += new System.EventHandler(this.OnReportLicenseUtility);
            // 
            // m_label
            // 
            this.m_label.AutoSize = true;
            this.m_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_label.ForeColor = System.Drawing.Color.SteelBlue;
            this.m_label.Location = new System.Drawing.Point(10, 11);
            this.m_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.m_label.Name = "m_label";
            this.m_label.Size = new System.Drawing.Size(127, 24);
            this.m_label.TabIndex = 5;
            this.m_label.Text = "[Description]";
            // 
            // m_prevControl
            // 
            this.m_prevControl.AutoScroll = true;
            this.m_prevControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_prevControl.Document = null;
            this.m_prevControl.Location = new System.Drawing.Point(0, 27);
            this.m_prevControl.Name = "m_prevControl";
            this.m_prevControl.Size = new System.Drawing.Size(1198, 722);
            this.m_prevControl.TabIndex = 3;
            this.m_prevControl.StartPageChanged += new System.EventHandler(this.OnMorePressed);
            this.m_prevControl.PageChanged += new System.EventHandler(this.OnPageChanged);
            this.m_prevControl.Load += new System.EventHandler(this.m_prevControl_Load);
            // 
            // AlveZaPrintPreviewDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1230, 818);
            this.Controls.Add(this.m_label);
            this.Controls.Add(this.m_displayPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimizeBox = false;
            this.Name = "AlveZaPrintPreviewDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Print Preview";
            this.Load += new System.EventHandler(this.AlveZaPrintPreviewDialog_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AlveZaPrintPreviewDialog_KeyDown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnPreviewKeyDown);
            this.m_displayPanel.ResumeLayout(false);
            this.m_displayPanel.PerformLayout();
            this.m_tb.ResumeLayout(false);
            this.m_tb.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel m_displayPanel;
        private System.Windows.Forms.ToolStripButton m_tbPrint;
        private System.Windows.Forms.ToolStripSeparator m_tbSepPage;
        private System.Windows.Forms.ToolStripButton m_tbFirstPage;
        private System.Windows.Forms.ToolStripButton m_tbPrevPage;
        private System.Windows.Forms.ToolStripTextBox m_tbCurPage;
        private System.Windows.Forms.ToolStripLabel m_tbNumPages;
        private System.Windows.Forms.ToolStripButton m_tbNextPage;
        private System.Windows.Forms.ToolStripButton m_tbLastPage;
        private System.Windows.Forms.ToolStripButton m_tbClose;
        private System.Windows.Forms.ToolStripButton m_tbPageSetup;
        private System.Windows.Forms.ToolStripSplitButton m_tbZoom;
        private System.Windows.Forms.ToolStripMenuItem m_tbActualSize;
        private System.Windows.Forms.ToolStripMenuItem m_tbFullPage;
        private System.Windows.Forms.ToolStripMenuItem m_tbPageWidth;
        private System.Windows.Forms.ToolStripSeparator m_tbSep2;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom500;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom200;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom150;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom100;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom75;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom50;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom25;
        private System.Windows.Forms.ToolStripMenuItem m_tbZoom10;
        private System.Windows.Forms.ToolStripMenuItem m_tbTwoPages;
        private System.Windows.Forms.ToolStripSeparator m_tbSepZoom;
        private System.Windows.Forms.ToolStripDropDownButton m_saveAs;
        private System.Windows.Forms.Label m_label;
        private System.Windows.Forms.ToolStripMenuItem m_savePDF;
        private System.Windows.Forms.ToolStripMenuItem m_saveWord;
        private System.Windows.Forms.ToolStrip m_tb;
        private System.Windows.Forms.ToolStripButton m_reportLicenseUtilityButton;
        private System.Windows.Forms.ToolStripMenuItem m_saveExcel;
        private PreviewControl m_prevControl;
    }
}
