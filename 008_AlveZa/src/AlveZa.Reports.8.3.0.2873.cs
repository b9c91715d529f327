using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Cell = DevExpress.Spreadsheet.Cell;
using CellValue = DevExpress.Spreadsheet.CellValue;
using ImageBytes = AlveZa.ImageBytes;
using Picture = DevExpress.Spreadsheet.Picture;
using PivotFieldReference = DevExpress.Spreadsheet.PivotFieldReference;
using PivotTable = DevExpress.Spreadsheet.PivotTable;
using Table = DevExpress.Spreadsheet.Table;
using TableStyle = DevExpress.Spreadsheet.TableStyle;
using Workbook = DevExpress.Spreadsheet.Workbook;
using Worksheet = DevExpress.Spreadsheet.Worksheet;

internal sealed class AboutForm : Form
{
    /// <summary>
    /// Text for the details message box; it stays null until SetDetails stores a value.
    /// </summary>
    private string details;
    private IContainer components;
    private PictureBox logoPictureBox;
    private Label productLabel;
    private Label versionLabel;
    private Label copyrightLabel;
    private Label companyLabel;
    private Button okButton;
    private Button detailsButton;

    public AboutForm()
    {
        this.InitializeComponent();
        // The caption and the version label come from looked-up format strings with one
        // placeholder each; the other labels take the attribute text unchanged.
        this.Text = string.Format(StringLookup.gp(1335171594), (object) this.GetTitle());
        this.productLabel.Text = this.GetProduct();
        this.versionLabel.Text = string.Format(StringLookup.gp(1335171706), (object) this.GetVersion());
        this.copyrightLabel.Text = this.GetCopyright();
        this.companyLabel.Text = this.GetCompany();
    }

    public string GetDetails() => this.details;

    public void SetDetails(string value) => this.details = value;

    /// <summary>
    /// Uses the assembly title attribute, or the assembly's file name without its extension when
    /// there is no title attribute or its title is empty.
    /// </summary>
    public string GetTitle()
    {
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyTitleAttribute), false);
        if (customAttributes.Length != 0)
        {
            AssemblyTitleAttribute attributeAttribute = (AssemblyTitleAttribute) customAttributes[0];
            if (attributeAttribute.Title != string.Empty)
                return attributeAttribute.Title;
        }
        return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
    }

    public string GetVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

    public string GetDescription()
    {
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyDescriptionAttribute), false);
        return customAttributes.Length == 0 ? string.Empty : ((AssemblyDescriptionAttribute) customAttributes[0]).Description;
    }

    public string GetProduct()
    {
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyProductAttribute), false);
        return customAttributes.Length == 0 ? string.Empty : ((AssemblyProductAttribute) customAttributes[0]).Product;
    }

    public string GetCopyright()
    {
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyCopyrightAttribute), false);
        return customAttributes.Length == 0 ? string.Empty : ((AssemblyCopyrightAttribute) customAttributes[0]).Copyright;
    }

    public string GetCompany()
    {
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyCompanyAttribute), false);
        return customAttributes.Length == 0 ? string.Empty : ((AssemblyCompanyAttribute) customAttributes[0]).Company;
    }

    private void DetailsButton_Click(object sender, EventArgs e)
    {
        // The message box is owned by this form, so it stays in front of the dialog while open.
        MessageBox.Show((IWin32Window) this, this.GetDetails(), StringLookup.gp(1335171688), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A close whose CloseReason is None is cancelled and the form stays open; a close for any
    /// other reason goes ahead.
    /// </summary>
    private void AboutForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (e.CloseReason != CloseReason.None)
            return;
        e.Cancel = true;
    }

    private void OkButton_Click(object sender, EventArgs e) => this.Close();

    /// <summary>
    /// Disposes the designer container only on an explicit dispose, not from the finalizer, and
    /// then lets the base form release its handle.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The okButton is both AcceptButton and CancelButton, so Enter and Escape both act on it. Both
    /// buttons carry DialogResult.Cancel, and the logo image is read from the form's resources.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof (AboutForm));
        this.logoPictureBox = new PictureBox();
        this.productLabel = new Label();
        this.versionLabel = new Label();
        this.copyrightLabel = new Label();
        this.companyLabel = new Label();
        this.okButton = new Button();
        this.detailsButton = new Button();
        ((ISupportInitialize) this.logoPictureBox).BeginInit();
        this.SuspendLayout();
        this.logoPictureBox.Image = (Image) componentResourceManager.GetObject(StringLookup.gp(1335171663));
        this.logoPictureBox.Location = new Point(16, 15);
        this.logoPictureBox.Margin = new Padding(4);
        this.logoPictureBox.Name = StringLookup.gp(1335171492);
        this.logoPictureBox.Size = new Size(175, 178);
        this.logoPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        this.logoPictureBox.TabIndex = 12;
        this.logoPictureBox.TabStop = false;
        this.productLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.productLabel.Location = new Point(203, 15);
        this.productLabel.Name = StringLookup.gp(1335171487);
        this.productLabel.Size = new Size(329, 21);
        this.productLabel.TabIndex = 0;
        this.productLabel.Text = StringLookup.gp(1335171568);
        this.productLabel.TextAlign = ContentAlignment.MiddleLeft;
        this.versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.versionLabel.Location = new Point(203, 41);
        this.versionLabel.Name = StringLookup.gp(1335171557);
        this.versionLabel.Size = new Size(329, 21);
        this.versionLabel.TabIndex = 1;
        this.versionLabel.Text = StringLookup.gp(1335171546);
        this.versionLabel.TextAlign = ContentAlignment.MiddleLeft;
        this.copyrightLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.copyrightLabel.Location = new Point(203, 67);
        this.copyrightLabel.Name = StringLookup.gp(1335171524);
        this.copyrightLabel.Size = new Size(329, 21);
        this.copyrightLabel.TabIndex = 2;
        this.copyrightLabel.Text = StringLookup.gp(1335171391);
        this.copyrightLabel.TextAlign = ContentAlignment.MiddleLeft;
        this.companyLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.companyLabel.Location = new Point(203, 93);
        this.companyLabel.Name = StringLookup.gp(1335171375);
        this.companyLabel.Size = new Size(329, 21);
        this.companyLabel.TabIndex = 3;
        this.companyLabel.Text = StringLookup.gp(1335171328);
        this.companyLabel.TextAlign = ContentAlignment.MiddleLeft;
        this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.okButton.DialogResult = DialogResult.Cancel;
        this.okButton.Location = new Point(437, 239);
        this.okButton.Margin = new Padding(4);
        this.okButton.Name = StringLookup.gp(1335171445);
        this.okButton.Size = new Size(100, 27);
        this.okButton.TabIndex = 5;
        this.okButton.Text = StringLookup.gp(1335171430);
        this.okButton.Click += new EventHandler(this.OkButton_Click);
        this.detailsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.detailsButton.DialogResult = DialogResult.Cancel;
        this.detailsButton.Location = new Point(16, 239);
        this.detailsButton.Margin = new Padding(4);
        this.detailsButton.Name = StringLookup.gp(1335171436);
        this.detailsButton.Size = new Size(175, 27);
        this.detailsButton.TabIndex = 4;
        this.detailsButton.Text = StringLookup.gp(1335171395);
        this.detailsButton.Click += new EventHandler(this.DetailsButton_Click);
        this.AcceptButton = (IButtonControl) this.okButton;
        this.AutoScaleDimensions = new SizeF(8f, 16f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.CancelButton = (IButtonControl) this.okButton;
        this.ClientSize = new Size(553, 281);
        this.Controls.Add((Control) this.detailsButton);
        this.Controls.Add((Control) this.logoPictureBox);
        this.Controls.Add((Control) this.productLabel);
        this.Controls.Add((Control) this.versionLabel);
        this.Controls.Add((Control) this.okButton);
        this.Controls.Add((Control) this.copyrightLabel);
        this.Controls.Add((Control) this.companyLabel);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.Margin = new Padding(4);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = StringLookup.gp(1335171256);
        this.Padding = new Padding(12, 11, 12, 11);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = StringLookup.gp(1335171256);
        this.FormClosing += new FormClosingEventHandler(this.AboutForm_FormClosing);
        ((ISupportInitialize) this.logoPictureBox).EndInit();
        this.ResumeLayout(false);
    }
}

internal sealed partial class SheetExporter
{
    /// <summary>
    /// The new worksheet created in the constructor. ApplyTable may rename it or remove it from the
    /// workbook.
    /// </summary>
    private Worksheet sheet;
    /// <summary>
    /// Row that the next cell goes to; NextRow advances it and nothing else moves it back.
    /// </summary>
    private int rowIndex;
    /// <summary>
    /// Output column. It advances only for fields that are not hidden, so visible values close up
    /// to the left.
    /// </summary>
    private int columnIndex;
    private string sheetName;
    /// <summary>
    /// Position within the current record's field list. It counts hidden fields too, so it is
    /// matched against hiddenFields.
    /// </summary>
    private int fieldIndex;
    private Dictionary<string, string> fieldNames;
    private Dictionary<string, SheetExporter.TableSettings> tableSettings;
    /// <summary>
    /// Field positions whose MapField name had the hidden prefix. WriteCell skips these positions
    /// in every row.
    /// </summary>
    private HashSet<int> hiddenFields;

    /// <summary>
    /// A new worksheet for one table. It takes the sheet name when the table is applied, and
    /// fieldNames (empty when null) maps export keys to the field names written so far.
    /// </summary>
    internal SheetExporter(Workbook workbook, string tableName, string sheetName, Dictionary<string, string> fieldNames)
    {
        sheet = workbook.Worksheets.Add();
        this.sheetName = sheetName ?? tableName;
        this.fieldNames = fieldNames ?? new Dictionary<string, string>();
        tableSettings = new Dictionary<string, SheetExporter.TableSettings>();
        hiddenFields = new HashSet<int>();
    }

    /// <summary>
    /// Replaces \ / ? : * with spaces and square brackets with round ones, then cuts the name to 31
    /// characters. For example "Q1/Q2 [net]" becomes "Q1 Q2 (net)". A null name is returned as
    /// null.
    /// </summary>
    private string SanitizeSheetName(string name)
    {
        if (name != null)
        {
            for (int index = 0; index < name.Length; ++index)
            {
                if (name[index] == '\\' || name[index] == '/' || name[index] == '?' || name[index] == ':' || name[index] == '*')
                    name = name.Replace(name[index], ' ');
                else if (name[index] == '[')
                    name = name.Replace(name[index], '(');
                else if (name[index] == ']')
                    name = name.Replace(name[index], ')');
            }
            name = name.Substring(0, Math.Min(name.Length, 31));
        }
        return name;
    }

    private string SanitizeTableName(string name)
    {
        if (name != null)
        {
            for (int index = 0; index < name.Length; ++index)
            {
                // The first character must be a letter or underscore; later characters may also be
                // digits or dots. Replace rewrites every occurrence, so a disallowed first
                // character such as '1' also turns later '1's into '_', e.g. "1a1" becomes "_a_".
                if (index == 0 ? !char.IsLetter(name[0]) && name[0] != '_' : !char.IsLetterOrDigit(name[index]) && name[index] != '_' && name[index] != '.')
                    name = name.Replace(name[index], '_');
            }
        }
        return name;
    }

    /// <summary>
    /// Writes a header cell for a visible field and records key to fieldName in the shared map. A
    /// field whose name starts with the hidden prefix writes nothing and uses up one field
    /// position.
    /// </summary>
    internal void MapField(string key, string fieldName)
    {
        if (!fieldName.StartsWith(StringLookup.gp(1335177967)))
        {
            this.fieldNames[key] = fieldName;
            this.WriteCell((object) fieldName, (string) null);
        }
        else
        {
            this.hiddenFields.Add(this.fieldIndex);
            ++this.fieldIndex;
        }
    }

    /// <summary>
    /// Writes one value at the current row and column. With headers A, hidden, B, a row of v0, v1,
    /// v2 puts v0 in column 0 and skips v1 because field position 1 is hidden. v2 goes to column 1.
    /// </summary>
    internal void WriteCell(object value, string hyperlink)
    {
        if (!this.hiddenFields.Contains(this.fieldIndex))
        {
            if (value is ImageBytes)
            {
                Cell cell = this.sheet.Cells[this.rowIndex, this.columnIndex];
                // An image is placed as a picture anchored to the cell and sized to the cell's
                // width and height; the cell value itself is not set.
                Picture picture = this.sheet.Pictures.AddPicture((value as ImageBytes).ToImage(), cell, true);
                picture.Width = (float) cell.ColumnWidth;
                picture.Height = (float) cell.RowHeight;
            }
            else if (!(value is string) || !string.IsNullOrEmpty(value as string))
            {
                Cell cell = this.sheet.Cells[this.rowIndex, this.columnIndex];
                // Only decimal values get the number format and, when one is given, a hyperlink; a
                // hyperlink passed with any other value is ignored.
                if (value is decimal)
                {
                    cell.NumberFormat = StringLookup.gp(1335177925);
                    if (hyperlink != null)
                        this.sheet.Hyperlinks.Add(cell, hyperlink, true);
                }
                cell.SetValue(value);
            }
            ++this.columnIndex;
        }
        ++this.fieldIndex;
    }

    /// <summary>
    /// Starts a new record: both the field position and the column go back to 0.
    /// </summary>
    internal void NextRow()
    {
        this.fieldIndex = 0;
        this.columnIndex = 0;
        ++this.rowIndex;
    }

    /// <summary>
    /// When the sheet holds no data it is removed from the workbook. Otherwise the used range
    /// becomes a table with a header row. The sheet takes sheetName only if no sheet already has
    /// that name, and the table is named after the sheet through SanitizeTableName.
    /// </summary>
    internal void ApplyTable(Workbook workbook)
    {
        if (this.sheet.GetDataRange().HasData)
        {
            if (this.sheetName != null && !workbook.Worksheets.Contains(this.sheetName))
                this.sheet.Name = this.sheetName;
            Table table = this.sheet.Tables.Add(this.sheet.GetDataRange(), true);
            table.Name = this.SanitizeTableName(this.sheet.Name);
            table.Comment = StringLookup.gp(1335177782);
            SheetExporter.TableSettings settings;
            // Settings are looked up by the sanitized table name. Column formats are matched by
            // header text and set on the whole worksheet column under that table column. Without
            // settings, a table style named by the lookup is used.
            if (this.tableSettings.TryGetValue(table.Name, out settings))
            {
                for (int index = 0; index < table.Columns.Count; ++index)
                {
                    SheetExporter.ColumnFormat columnFormat;
                    if (settings.columnFormats.TryGetValue(table.Columns[index].Name, out columnFormat))
                        this.sheet.Columns[table.Columns[index].Range.LeftColumnIndex].NumberFormat = columnFormat.NumberFormat;
                }
                table.ShowHeaders = settings.showHeaders;
                table.ShowTableStyleRowStripes = settings.showRowStripes;
                table.ShowTableStyleColumnStripes = settings.showColumnStripes;
                table.ShowTotals = settings.showTotals;
                table.ShowTableStyleFirstColumn = settings.showFirstColumn;
                table.ShowTableStyleLastColumn = settings.showLastColumn;
                table.Style = settings.style;
            }
            else
                table.Style = workbook.TableStyles[StringLookup.gp(1335177761)];
        }
        else
            workbook.Worksheets.Remove(this.sheet);
    }

    /// <summary>
    /// Group levels use keys built by formatting the level number into a looked-up pattern. A level
    /// with no key in the map is skipped.
    /// </summary>
    private void AddGroupRowField(PivotTable pivotTable, int level)
    {
        string fieldName;
        if (!this.fieldNames.TryGetValue(string.Format(StringLookup.gp(1335177754), (object) level), out fieldName))
            return;
        PivotFieldReference pivotFieldReference = pivotTable.RowFields.Add(pivotTable.Fields[fieldName]);
        // If the added row field has a single item and that item is empty, every row is blank at
        // this level, so the field is taken out again.
        if (pivotFieldReference.Field.Items.Count != 1 || !pivotFieldReference.Field.Items[0].Value.IsEmpty)
            return;
        pivotTable.RowFields.Remove(pivotFieldReference);
    }

    /// <summary>
    /// Adds a data field with the same number format that WriteCell gives decimals, but only when
    /// the key has been mapped to a header.
    /// </summary>
    private void AddDataField(PivotTable pivotTable, string key)
    {
        string fieldName;
        if (!this.fieldNames.TryGetValue(key, out fieldName))
            return;
        pivotTable.DataFields.Add(pivotTable.Fields[fieldName]).NumberFormat = StringLookup.gp(1335177925);
    }

    /// <summary>
    /// Reads this.sheet.Tables[0], so it needs ApplyTable to have built the table first. The new
    /// pivot sheet becomes the active sheet. It takes the looked-up name only when no other sheet
    /// already uses that name.
    /// </summary>
    internal void BuildPivotSheet()
    {
        Worksheet pivotSheet = this.sheet.Workbook.Worksheets.Add();
        this.sheet.Workbook.Worksheets.ActiveWorksheet = pivotSheet;
        if (!this.sheet.Workbook.Worksheets.Contains(StringLookup.gp(1335177743)))
            pivotSheet.Name = StringLookup.gp(1335177743);
        Table table = this.sheet.Tables[0];
        string periodField;
        if (this.fieldNames.TryGetValue(StringLookup.gp(1335177851), out periodField))
        {
            for (int columnIndex = 0; columnIndex < table.Columns.Count; ++columnIndex)
            {
                // Looks for the period column by comparing each header cell's text with the mapped
                // name. The loop stops after the first match.
                if ((this.sheet.Tables[0].HeaderRowRange[0, columnIndex].Value?.ToString()) == periodField)
                {
                    for (int rowIndex = 0; rowIndex < table.DataRange.RowCount; ++rowIndex)
                    {
                        Cell cell = table.DataRange[rowIndex, columnIndex];
                        if (cell.Value != (CellValue) null && cell.Value.IsNumeric)
                        {
                            // Each numeric period cell n becomes the date DATE(2020, n, 1), so 3
                            // becomes 1 March 2020, and the cell gets a date format. Cells that
                            // are not numeric are left as they are.
                            DateTime dateTimeValue = this.sheet.Workbook.Functions.DateAndTime.Date.Evaluate(2020, (int) cell.Value.NumericValue, 1).DateTimeValue;
                            cell.Value = (CellValue) dateTimeValue;
                            cell.NumberFormat = StringLookup.gp(1335177831);
                        }
                    }
                    break;
                }
            }
        }
        else
            periodField = (string) null;
        // The pivot reads the whole table range, headers included, and is placed at a looked-up
        // cell on the pivot sheet.
        PivotTable pivotTable = pivotSheet.PivotTables.Add(table.Range, pivotSheet[StringLookup.gp(1335177837)]);
        string firstRowField;
        // Row fields go in a fixed order: three fixed keys, then group levels 1 to 8, each added
        // only if mapped.
        if (this.fieldNames.TryGetValue(StringLookup.gp(1335171236), out firstRowField))
            pivotTable.RowFields.Add(pivotTable.Fields[firstRowField]);
        string secondRowField;
        if (this.fieldNames.TryGetValue(StringLookup.gp(1335177812), out secondRowField))
            pivotTable.RowFields.Add(pivotTable.Fields[secondRowField]);
        string thirdRowField;
        if (this.fieldNames.TryGetValue(StringLookup.gp(1335177802), out thirdRowField))
            pivotTable.RowFields.Add(pivotTable.Fields[thirdRowField]);
        for (int level = 1; level <= 8; ++level)
            this.AddGroupRowField(pivotTable, level);
        string columnField;
        if (this.fieldNames.TryGetValue(StringLookup.gp(1335177652), out columnField))
            pivotTable.ColumnFields.Add(pivotTable.Fields[columnField]);
        // The period field is added as a column after the mapped column field and shown with the
        // same date format as its cells.
        if (periodField != null)
        {
            pivotTable.ColumnFields.Add(pivotTable.Fields[periodField]);
            pivotTable.Fields[periodField].NumberFormat = StringLookup.gp(1335177831);
        }
        // Twelve possible data fields are added in this order; each key missing from the map is
        // skipped.
        this.AddDataField(pivotTable, StringLookup.gp(1335177633));
        this.AddDataField(pivotTable, StringLookup.gp(1335177644));
        this.AddDataField(pivotTable, StringLookup.gp(1335177611));
        this.AddDataField(pivotTable, StringLookup.gp(1335177696));
        this.AddDataField(pivotTable, StringLookup.gp(1335177690));
        this.AddDataField(pivotTable, StringLookup.gp(1335177522));
        this.AddDataField(pivotTable, StringLookup.gp(1335177517));
        this.AddDataField(pivotTable, StringLookup.gp(1335177483));
        this.AddDataField(pivotTable, StringLookup.gp(1335177572));
        this.AddDataField(pivotTable, StringLookup.gp(1335177536));
        this.AddDataField(pivotTable, StringLookup.gp(1335177376));
        this.AddDataField(pivotTable, StringLookup.gp(1335177372));
        pivotTable.Style = this.sheet.Workbook.TableStyles[StringLookup.gp(1335177761)];
    }

    /// <summary>
    /// Number format for one table column, keyed in TableSettings.columnFormats by the column's
    /// header text.
    /// </summary>
    private sealed class ColumnFormat
    {
        internal string NumberFormat;
    }

    private sealed partial class TableSettings
    {
        internal bool showHeaders;
        internal bool showRowStripes;
        internal bool showColumnStripes;
        internal bool showFirstColumn;
        internal bool showLastColumn;
        internal bool showTotals;
        internal TableStyle style;
        internal Dictionary<string, SheetExporter.ColumnFormat> columnFormats;
    }
}
