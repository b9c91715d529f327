namespace AlveZa
{
    partial class SimplePrintDialog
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SimplePrintDialog));
            this.listBoxPrinters = new System.Windows.Forms.ListBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupBoxRange = new System.Windows.Forms.GroupBox();
            this.textBoxPageRange = new System.Windows.Forms.TextBox();
            this.radioButtonPageRange = new System.Windows.Forms.RadioButton();
            this.radioButtonRangePages = new System.Windows.Forms.RadioButton();
            this.radioButtonAll = new System.Windows.Forms.RadioButton();
            this.groupBoxCopies = new System.Windows.Forms.GroupBox();
            this.checkBoxCollate = new System.Windows.Forms.CheckBox();
            this.numericCopies = new System.Windows.Forms.NumericUpDown();
            this.labelCopies = new System.Windows.Forms.Label();
            this.groupBoxRange.SuspendLayout();
            this.groupBoxCopies.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericCopies)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxPrinters
            // 
            this.listBoxPrinters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxPrinters.FormattingEnabled = true;
            this.listBoxPrinters.IntegralHeight = false;
            this.listBoxPrinters.Location = new System.Drawing.Point(12, 9);
            this.listBoxPrinters.Name = "listBoxPrinters";
            this.listBoxPrinters.ScrollAlwaysVisible = true;
            this.listBoxPrinters.Size = new System.Drawing.Size(301, 241);
            this.listBoxPrinters.Sorted = true;
            this.listBoxPrinters.TabIndex = 0;
            this.listBoxPrinters.DoubleClick += new System.EventHandler(this.OnClickOK);
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOk.Location = new System.Drawing.Point(154, 410);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "&OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.OK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(238, 410);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "&Avbryt";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // groupBoxRange
            // 
            this.groupBoxRange.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxRange.Controls.Add(this.textBoxPageRange);
            this.groupBoxRange.Controls.Add(this.radioButtonPageRange);
            this.groupBoxRange.Controls.Add(this.radioButtonRangePages);
            this.groupBoxRange.Controls.Add(this.radioButtonAll);
            this.groupBoxRange.Location = new System.Drawing.Point(12, 256);
            this.groupBoxRange.Name = "groupBoxRange";
            this.groupBoxRange.Size = new System.Drawing.Size(301, 75);
            this.groupBoxRange.TabIndex = 1;
            this.groupBoxRange.TabStop = false;
            this.groupBoxRange.Text = "Utskriftsområde";
            // 
            // textBoxPageRange
            // 
            this.textBoxPageRange.Enabled = false;
            this.textBoxPageRange.Location = new System.Drawing.Point(132, 42);
            this.textBoxPageRange.Name = "textBoxPageRange";
            this.textBoxPageRange.Size = new System.Drawing.Size(87, 20);
            this.textBoxPageRange.TabIndex = 3;
            this.textBoxPageRange.TextChanged += new System.EventHandler(this.textBoxPageRange_TextChanged);
            // 
            // radioButtonPageRange
            // 
            this.radioButtonPageRange.AutoSize = true;
            this.radioButtonPageRange.Location = new System.Drawing.Point(15, 42);
            this.radioButtonPageRange.Name = "radioButtonPageRange";
            this.radioButtonPageRange.Size = new System.Drawing.Size(58, 17);
            this.radioButtonPageRange.TabIndex = 2;
            this.radioButtonPageRange.Text = "Siden:";
            this.radioButtonPageRange.UseVisualStyleBackColor = true;
            this.radioButtonPageRange.CheckedChanged += new System.EventHandler(this.radioButtonPageRange_CheckedChanged);
            // 
            // radioButtonRangePages
            // 
            this.radioButtonRangePages.AutoSize = true;
            this.radioButtonRangePages.Location = new System.Drawing.Point(132, 19);
            this.radioButtonRangePages.Name = "radioButtonRangePages";
            this.radioButtonRangePages.Size = new System.Drawing.Size(87, 17);
            this.radioButtonRangePages.TabIndex = 1;
            this.radioButtonRangePages.Text = "Sider fra til:";
            this.radioButtonRangePages.UseVisualStyleBackColor = true;
            // 
            // radioButtonAll
            // 
            this.radioButtonAll.AutoSize = true;
            this.radioButtonAll.Checked = true;
            this.radioButtonAll.Location = new System.Drawing.Point(15, 19);
            this.radioButtonAll.Name = "radioButtonAll";
            this.radioButtonAll.Size = new System.Drawing.Size(36, 17);
            this.radioButtonAll.TabIndex = 0;
            this.radioButtonAll.TabStop = true;
            this.radioButtonAll.Text = "Alle";
            this.radioButtonAll.UseVisualStyleBackColor = true;
            // 
            // groupBoxCopies
            // 
            this.groupBoxCopies.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxCopies.Controls.Add(this.checkBoxCollate);
            this.groupBoxCopies.Controls.Add(this.numericCopies);
            this.groupBoxCopies.Controls.Add(this.labelCopies);
            this.groupBoxCopies.Location = new System.Drawing.Point(12, 337);
            this.groupBoxCopies.Name = "groupBoxCopies";
            this.groupBoxCopies.Size = new System.Drawing.Size(301, 67);
            this.groupBoxCopies.TabIndex = 4;
            this.groupBoxCopies.TabStop = false;
            // 
            // checkBoxCollate
            // 
            this.checkBoxCollate.AutoSize = true;
            this.checkBoxCollate.Location = new System.Drawing.Point(142, 33);
            this.checkBoxCollate.Name = "checkBoxCollate";
            this.checkBoxCollate.Size = new System.Drawing.Size(58, 17);
            this.checkBoxCollate.TabIndex = 3;
            this.checkBoxCollate.Text = "Sortert";
            this.checkBoxCollate.UseVisualStyleBackColor = true;
            // 
            // numericCopies
            // 
            this.numericCopies.Location = new System.Drawing.Point(15, 32);
            this.numericCopies.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
            this.numericCopies.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericCopies.Name = "numericCopies";
            this.numericCopies.Size = new System.Drawing.Size(58, 20);
            this.numericCopies.TabIndex = 2;
            this.numericCopies.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // labelCopies
            // 
            this.labelCopies.AutoSize = true;
            this.labelCopies.Location = new System.Drawing.Point(12, 16);
            this.labelCopies.Name = "labelCopies";
            this.labelCopies.Size = new System.Drawing.Size(90, 13);
            this.labelCopies.TabIndex = 1;
            this.labelCopies.Text = "Antall eksemplarer";
            // 
            // SimplePrintDialog
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(325, 440);
            this.Controls.Add(this.groupBoxCopies);
            this.Controls.Add(this.groupBoxRange);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.listBoxPrinters);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SimplePrintDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Skriv ut";
            this.Load += new System.EventHandler(this.SimplePrintDialog_Load);
            this.Validating += new System.ComponentModel.CancelEventHandler(this.SimplePrintDialog_Validating);
            this.groupBoxRange.ResumeLayout(false);
            this.groupBoxRange.PerformLayout();
            this.groupBoxCopies.ResumeLayout(false);
            this.groupBoxCopies.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericCopies)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox listBoxPrinters;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.GroupBox groupBoxRange;
        private System.Windows.Forms.TextBox textBoxPageRange;
        private System.Windows.Forms.RadioButton radioButtonPageRange;
        private System.Windows.Forms.RadioButton radioButtonRangePages;
        private System.Windows.Forms.RadioButton radioButtonAll;
        private System.Windows.Forms.GroupBox groupBoxCopies;
        private System.Windows.Forms.NumericUpDown numericCopies;
        private System.Windows.Forms.Label labelCopies;
        private System.Windows.Forms.CheckBox checkBoxCollate;

    }
}
