using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

internal sealed class TrialDialog : Form
{
    /// <summary>
    /// Text shown by the extend-trial button. It stays null until SetMessage is called, so a click
    /// before then shows a box with no text.
    /// </summary>
    private string _message;
    private System.ComponentModel.IContainer components;

    public TrialDialog()
    {
        // Must run first, because it creates the label controls that the next lines assign.
        InitializeComponent();
        Text = String.Format("About {0}", GetTitle());
        _Product.Text = GetProduct();
        _Version.Text = String.Format("Version {0}", GetVersion());
        _Copyright.Text = GetCopyright();
        _Company.Text = GetCompany();
    }

    public string GetMessage()
    {
        return _message;
    }

    public void SetMessage(string message)
    {
        _message = message;
    }

    public string GetTitle()
    {
        // Reads only attributes declared on this assembly (false skips inherited ones), and only
        // the first is used.
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
        if (attributes.Length > 0)
        {
            AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
            // An empty title counts as missing and falls through to the file-name fallback.
            if (titleAttribute.Title != string.Empty)
            {
                return titleAttribute.Title;
            }
        }
        return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
    }

    // Returns the version information for the assembly.
    public string GetVersion()
    {
        // Formats every component the version holds, for example 1.2.3.4.
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    // Returns the description information for the assembly.
    public string GetDescription()
    {
        // This and the three getters below return an empty string rather than null when the
        // attribute is absent, so the label assignments in the constructor always receive a
        // string.
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
        if (attributes.Length == 0)
        {
            return string.Empty;
        }
        return ((AssemblyDescriptionAttribute)attributes[0]).Description;
    }

    // Returns the product information for the assembly.
    public string GetProduct()
    {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
        if (attributes.Length == 0)
        {
            return string.Empty;
        }
        return ((AssemblyProductAttribute)attributes[0]).Product;
    }

    // Returns the copyright information for the assembly.
    public string GetCopyright()
    {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        if (attributes.Length == 0)
        {
            return string.Empty;
        }
        return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
    }

    // Returns the company information for the assembly.
    public string GetCompany()
    {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
        if (attributes.Length == 0)
        {
            return string.Empty;
        }
        return ((AssemblyCompanyAttribute)attributes[0]).Company;
    }

    private void _ExtendTrialButton_Click(object sender, EventArgs e)
    {
        // The dialog is owned by this form and shows whatever SetMessage last stored.
        MessageBox.Show(this, GetMessage(), "Extend Trial", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void AboutForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Only a close with reason None is blocked. Every other reason lets the form close.
        if (e.CloseReason == CloseReason.None)
        {
            e.Cancel = true;
            return;
        }
    }

    private void _Button_Click(object sender, EventArgs e)
    {
        // The button also carries DialogResult Cancel, which ends a ShowDialog call with that
        // result.
        Close();
    }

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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialDialog));
        this._Icon = new System.Windows.Forms.PictureBox();
        this._Product = new System.Windows.Forms.Label();
        this._Version = new System.Windows.Forms.Label();
        this._Copyright = new System.Windows.Forms.Label();
        this._Company = new System.Windows.Forms.Label();
        this._OkButton = new System.Windows.Forms.Button();
        this._ExtendTrialButton = new System.Windows.Forms.Button();
        ((System.ComponentModel.ISupportInitialize) (this._Icon)).BeginInit();
        this.SuspendLayout();
        //
        // _Icon
        //
        this._Icon.Image = ((System.Drawing.Image) (resources.GetObject("_Icon.Image")));
        this._Icon.Location = new System.Drawing.Point(16, 15);
        this._Icon.Margin = new System.Windows.Forms.Padding(4);
        this._Icon.Name = "_Icon";
        this._Icon.Size = new System.Drawing.Size(175, 178);
        this._Icon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        this._Icon.TabIndex = 12;
        this._Icon.TabStop = false;
        //
        // _Product
        //
        this._Product.Anchor =
            ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top |
                                                    System.Windows.Forms.AnchorStyles.Left)
                                                   | System.Windows.Forms.AnchorStyles.Right)));
        this._Product.Location = new System.Drawing.Point(203, 15);
        this._Product.Name = "_Product";
        this._Product.Size = new System.Drawing.Size(329, 21);
        this._Product.TabIndex = 0;
        this._Product.Text = "Product";
        this._Product.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // _Version
        //
        this._Version.Anchor =
            ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top |
                                                    System.Windows.Forms.AnchorStyles.Left)
                                                   | System.Windows.Forms.AnchorStyles.Right)));
        this._Version.Location = new System.Drawing.Point(203, 41);
        this._Version.Name = "_Version";
        this._Version.Size = new System.Drawing.Size(329, 21);
        this._Version.TabIndex = 1;
        this._Version.Text = "2017.1.2";
        this._Version.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // _Copyright
        //
        this._Copyright.Anchor =
            ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top |
                                                    System.Windows.Forms.AnchorStyles.Left)
                                                   | System.Windows.Forms.AnchorStyles.Right)));
        this._Copyright.Location = new System.Drawing.Point(203, 67);
        this._Copyright.Name = "_Copyright";
        this._Copyright.Size = new System.Drawing.Size(329, 21);
        this._Copyright.TabIndex = 2;
        this._Copyright.Text = "Copyright Example Author";
        this._Copyright.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // _Company
        //
        this._Company.Anchor =
            ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top |
                                                    System.Windows.Forms.AnchorStyles.Left)
                                                   | System.Windows.Forms.AnchorStyles.Right)));
        this._Company.Location = new System.Drawing.Point(203, 93);
        this._Company.Name = "_Company";
        this._Company.Size = new System.Drawing.Size(329, 21);
        this._Company.TabIndex = 3;
        this._Company.Text = "company.example";
        this._Company.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // _OkButton
        //
        this._OkButton.Anchor =
            ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom |
                                                   System.Windows.Forms.AnchorStyles.Right)));
        this._OkButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this._OkButton.Location = new System.Drawing.Point(437, 239);
        this._OkButton.Margin = new System.Windows.Forms.Padding(4);
        this._OkButton.Name = "_OkButton";
        this._OkButton.Size = new System.Drawing.Size(100, 27);
        this._OkButton.TabIndex = 5;
        this._OkButton.Text = "Close";
        this._OkButton.Click += new System.EventHandler(this._Button_Click);
        //
        // _ExtendTrialButton
        //
        this._ExtendTrialButton.Anchor =
            ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom |
                                                   System.Windows.Forms.AnchorStyles.Left)));
        this._ExtendTrialButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this._ExtendTrialButton.Location = new System.Drawing.Point(16, 239);
        this._ExtendTrialButton.Margin = new System.Windows.Forms.Padding(4);
        this._ExtendTrialButton.Name = "_ExtendTrialButton";
        this._ExtendTrialButton.Size = new System.Drawing.Size(175, 27);
        this._ExtendTrialButton.TabIndex = 4;
        this._ExtendTrialButton.Text = "Extend Trial by 30 days";
        this._ExtendTrialButton.Click += new System.EventHandler(this._ExtendTrialButton_Click);
        //
        // AboutForm
        //
        this.AcceptButton = this._OkButton;
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this._OkButton;
        this.ClientSize = new System.Drawing.Size(553, 281);
        this.Controls.Add(this._ExtendTrialButton);
        this.Controls.Add(this._Icon);
        this.Controls.Add(this._Product);
        this.Controls.Add(this._Version);
        this.Controls.Add(this._OkButton);
        this.Controls.Add(this._Copyright);
        this.Controls.Add(this._Company);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Margin = new System.Windows.Forms.Padding(4);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "AboutForm";
        this.Padding = new System.Windows.Forms.Padding(12, 11, 12, 11);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "AboutForm";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AboutForm_FormClosing);
        ((System.ComponentModel.ISupportInitialize) (this._Icon)).EndInit();
        this.ResumeLayout(false);
    }

    #endregion

    /// <summary>
    /// All seven controls are created and laid out in InitializeComponent.
    /// </summary>
    private PictureBox _Icon;
    private Label _Product;
    private Label _Version;
    private Label _Copyright;
    private Label _Company;
    private Button _OkButton;
    private Button _ExtendTrialButton;
}
