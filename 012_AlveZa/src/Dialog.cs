using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlveZa
{
    /// <summary>
    /// The converter's window: the objects file to convert, the table definitions (a table export,
    /// an extension's app file or the Fields web service), the replace file, the output file (.txt
    /// for C/AL, .al for AL), the options of ReportConvert.ConvertReports, Convert, a status line
    /// and the log of the last conversion in its colours.
    /// </summary>
    public class Dialog : Form
    {
        public readonly TextBox InputFile = new TextBox();
        public readonly TextBox TableDefinitions = new TextBox();
        public readonly TextBox ReplaceFile = new TextBox();
        public readonly TextBox OutputFile = new TextBox();
        public readonly ComboBox Compatibility = new ComboBox();
        public readonly TextBox TargetVersion = new TextBox();
        public readonly NumericUpDown ObjectIdDelta = new NumericUpDown();
        public readonly TextBox Comment = new TextBox();
        public readonly CheckBox SeparateOutput = new CheckBox();
        public readonly CheckBox UseRequestPage = new CheckBox();
        public readonly CheckBox ConvertRdlc = new CheckBox();
        public readonly Button TestButton = new Button { Text = "Test" };
        public readonly Button ConvertButton = new Button();
        public readonly Label StatusLine = new Label();
        public readonly RichTextBox LogView = new RichTextBox();

        int top = 12;

        public Dialog()
        {
            Text = Application.ProductName + " " + Application.ProductVersion;
            ClientSize = new Size(640, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            AddRow("Objects file", InputFile, Browse("Select Objects File", "Object files (*.txt;*.al)|*.txt;*.al|All files (*.*)|*.*", InputFile, false));
            AddRow("Table definitions", TableDefinitions, (s, e) => Choose(TableDefinitions, ConversionGuiHelpers.BrowseTableDefinition(this, TableDefinitions.Text)));
            TestButton.Bounds = new Rectangle(TableDefinitions.Right - 60, TableDefinitions.Top, 60, 23);
            TableDefinitions.Width -= 66;
            TestButton.Click += (s, e) => ConversionGuiHelpers.TestWebService(TableDefinitions.Text);
            Controls.Add(TestButton);
            AddRow("Replace file", ReplaceFile, (s, e) => Choose(ReplaceFile, ConversionGuiHelpers.BrowseReplaceFile(this, ReplaceFile.Text)));
            AddRow("Output file", OutputFile, Browse("Select Output File", "C/AL objects (*.txt)|*.txt|AL objects (*.al)|*.al", OutputFile, true));

            Compatibility.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var name in new[] { "NAV2013", "Nav2015", "NAV2017", "Nav2018", "BCOnPrem", "BCCloud" })
                Compatibility.Items.Add(name);
            Compatibility.SelectedItem = "NAV2017";
            AddRow("Compatibility", Compatibility, null);
            TargetVersion.Text = typeof(NavReportConvert).Assembly.GetName().Version.ToString();
            AddRow("AlveZa version", TargetVersion, null);
            ObjectIdDelta.Maximum = 100000000;
            AddRow("Object id delta", ObjectIdDelta, null);
            AddRow("Comment", Comment, null);

            SeparateOutput.Text = "One output file per object";
            UseRequestPage.Text = "Use request page";
            UseRequestPage.Checked = true;
            ConvertRdlc.Text = "Convert RDLC reports";
            ConvertRdlc.Checked = true;
            int left = 130;
            foreach (var box in new[] { SeparateOutput, UseRequestPage, ConvertRdlc })
            {
                box.Bounds = new Rectangle(left, top, 170, 23);
                left += 170;
                Controls.Add(box);
            }
            top += 32;

            ConvertButton.Text = "Convert";
            ConvertButton.Bounds = new Rectangle(12, top, 100, 27);
            ConvertButton.Click += (s, e) => Convert();
            StatusLine.Bounds = new Rectangle(130, top + 5, 498, 20);
            Controls.Add(ConvertButton);
            Controls.Add(StatusLine);
            top += 36;

            LogView.Bounds = new Rectangle(12, top, 616, ClientSize.Height - top - 12);
            LogView.ReadOnly = true;
            LogView.Font = new Font(FontFamily.GenericMonospace, 8.25f);
            Controls.Add(LogView);
            AcceptButton = ConvertButton;
        }

        void AddRow(string caption, Control field, EventHandler browse)
        {
            Controls.Add(new Label { Text = caption, Bounds = new Rectangle(12, top + 3, 115, 20) });
            field.Bounds = new Rectangle(130, top, browse == null ? 200 : 410, 23);
            Controls.Add(field);
            if (browse != null)
            {
                var button = new Button { Text = "...", Bounds = new Rectangle(548, top, 80, 23) };
                button.Click += browse;
                Controls.Add(button);
            }
            top += 30;
        }

        EventHandler Browse(string title, string filter, TextBox field, bool save)
        {
            return (s, e) =>
            {
                FileDialog dialog = save ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
                dialog.Title = title;
                dialog.Filter = filter;
                dialog.FileName = Path.GetFileName(field.Text);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    field.Text = dialog.FileName;
            };
        }

        static void Choose(TextBox field, string fileName)
        {
            if (fileName != null)
                field.Text = fileName;
        }

        public void ShowStatus(string text)
        {
            StatusLine.Text = text;
            StatusLine.ForeColor = text.Contains("error") ? Color.Red : SystemColors.ControlText;
            StatusLine.Refresh();
        }

        /// <summary>Converts with the window's settings and shows the log.</summary>
        public void Convert()
        {
            Version version;
            if (!Version.TryParse(TargetVersion.Text, out version))
            {
                MessageBox.Show(this, string.Format("AlveZa version '{0}' is not a version number.", TargetVersion.Text), Text);
                return;
            }
            ConvertButton.Enabled = false;
            try
            {
                ReportConvert.ConvertReports(InputFile.Text, TableDefinitions.Text, OutputFile.Text, SeparateOutput.Checked, null, ReplaceFile.Text,
                    (int)ObjectIdDelta.Value, UseRequestPage.Checked, (Utils.NavCompatibility)Enum.Parse(typeof(Utils.NavCompatibility), (string)Compatibility.SelectedItem),
                    ConvertRdlc.Checked, version, Comment.Text.Length == 0 ? null : Comment.Text);
            }
            finally
            {
                ConvertButton.Enabled = true;
            }
            ShowLog();
        }

        public void ShowLog()
        {
            LogView.Clear();
            foreach (var line in ReportConvert.Log)
            {
                LogView.SelectionStart = LogView.TextLength;
                LogView.SelectionColor = line.Color;
                LogView.AppendText(line.Text + "\n");
            }
        }
    }
}
