/*
 * Prints one job file as soon as the form loads and falls back to an interactive printer picker
 * only when that attempt fails. Print reads the job file's first byte and sends PDF jobs to
 * PrintPdf and JSON jobs to PrintJson. Both paths resolve the printer through
 * GetDialogPrinterName, which reads the printer list and a shared replacement map. On success the
 * still-minimized form closes at once. On failure it is restored so the user can pick a printer
 * and press Retry, which runs the same path again; closing the form deletes the job file and any
 * temporary view copy.
 */
namespace AlveZa
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using DevExpress.Pdf;
    using DirectPrintUtils;
    using Newtonsoft.Json;

    public class MainForm : Form
    {
        /// <summary>
        /// Appended to the invalid-file error raised in PrintPdf when no printer name can be found
        /// in the job.
        /// </summary>
        private const string Contact = "please contact your Microsoft Business Central partner";
        /// <summary>
        /// The job actually read and printed; FormClosing deletes it, so a job can only be retried
        /// while this form is open.
        /// </summary>
        private FileInfo JobFile;
        /// <summary>
        /// Used only to name the job in error messages and the event log, never read for content.
        /// </summary>
        private FileInfo OriginalJobFile;
        /// <summary>
        /// Temporary copy opened by View; it is created on the first click, reused afterwards and
        /// deleted on close.
        /// </summary>
        private string JobViewFileName;
        private IContainer components;
        private Button btnPrint;
        private TabControl tabControl1;
        private TabPage tabJob;
        private Button btnCancel;
        private Button bntView;
        private GroupBox groupBox2;
        private ListView lvPrinters;
        private GroupBox groupBox1;
        private TabPage tabAbout;
        private ImageList ilLargeIcons;
        private TextBox txtJobInfo;
        private LinkLabel linkWebsite;
        private Label lblAbout;

        /// <summary>
        /// Shape of the single JSON line that newer PDF jobs carry as the file's last text line;
        /// Settings holds Base64-encoded UTF-8 text.
        /// </summary>
        private class PrintJobInfo
        {
            public string LocalPrinter { get; set; }
            public bool LicenseValid { get; set; }
            public string LicenseMessage { get; set; }
            public string Settings { get; set; }
        }

        /// <summary>
        /// Both files must be non-null: Print reads jobFile, and errors and the log read
        /// originalJobFile.Name and FullName.
        /// </summary>
        public MainForm(FileInfo jobFile, FileInfo originalJobFile)
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
            this.JobFile = jobFile;
            this.OriginalJobFile = originalJobFile;
        }

        private string DialogTitle
        {
            get
            {
                return Application.ProductName + " (" + Application.ProductVersion + ")";
            }
        }

        /// <summary>
        /// Load runs before Shown, so this first attempt happens while the printer list is still
        /// empty and GetDialogPrinterName cannot take a selection from it.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                this.Text = Application.ProductName + " (" + Application.ProductVersion + ")";
                this.lblAbout.Text = Application.ProductName + "\n\n" + Application.ProductVersion + "\n\nCopyright AlveZa ApS";
                this.ClickPrint();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error in direct print.\n\n" + ex.Message, this.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Shared by the automatic first attempt and the Retry button; any exception from Print is
        /// shown and logged here rather than propagated.
        /// </summary>
        private void ClickPrint()
        {
            try
            {
                this.Print();
                this.Close();
            }
            catch (Exception ex)
            {
                string fileName = this.OriginalJobFile.Name;
                // Strips stacked extensions one at a time, case-insensitively, so "Order
                // 42.fornavprint.json" becomes "Order 42.fornavprint" and then "Order 42".
                while (fileName.ToLower().EndsWith(".json") || fileName.ToLower().EndsWith(".fornavprint"))
                {
                    fileName = Path.GetFileNameWithoutExtension(fileName);
                }

                MessageBox.Show(this, "Error in the following direct print job:\n\n" + fileName + "\n\n" + ex.Message, this.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Log(ex.Message, EventLogEntryType.Error);
                // The form starts minimized and hidden from the taskbar, so it has to be restored
                // and centered for the user to see the picker.
                this.WindowState = FormWindowState.Normal;
                this.CenterToScreen();

            }
        }

        /// <summary>
        /// DoEvents before and after lets the wait cursor appear and clear while the installed
        /// printers are enumerated.
        /// </summary>
        private void ListPrinters()
        {
            this.UseWaitCursor = true;
            Application.DoEvents();

            this.lvPrinters.Columns.Clear();
            this.lvPrinters.Columns.Add("Name");

            this.lvPrinters.Items.Clear();
            var printers = PrinterSettings.InstalledPrinters; // This one can be slow

            // Sorts names with the default string comparer; Add throws if the same name is
            // enumerated twice.
            var sortedPrinters = new System.Collections.Generic.SortedDictionary<string, string>();
            foreach (string name in printers)
            {
                sortedPrinters.Add(name, name);
            }

            foreach (var name in sortedPrinters.Values)
            {
                this.lvPrinters.Items.Add(name, 0);
            }

            // A width of -1 sizes the column to its longest item.
            this.lvPrinters.Columns[0].Width = -1;

            // Half the list width per tile lays the printers out in two columns.
            this.lvPrinters.TileSize = new Size(this.lvPrinters.Width / 2, this.lvPrinters.TileSize.Height);

            this.UseWaitCursor = false;
            Application.DoEvents();
        }

        /// <summary>
        /// Returns the first paper size of the given kind on the named printer, or on the default
        /// printer when the name is null or empty, and null when the printer offers no such kind.
        /// </summary>
        public static PaperSize GetPaperSize(PaperKind paperKind, string printerName)
        {
            var settings = new PrinterSettings();

            if (!string.IsNullOrEmpty(printerName))
                settings.PrinterName = printerName;

            foreach (PaperSize size in settings.PaperSizes)
            {
                if (size.Kind == paperKind)
                {
                    return size;
                }
            }
            return null;
        }

        /// <summary>
        /// ReadByte returns -1 for an empty file, and Print then reports -1 as the format
        /// indicator.
        /// </summary>
        public static int GetFirstByte(FileInfo file)
        {
            using (var inputStream = File.OpenRead(file.FullName))
            {
                return inputStream.ReadByte();
            }
        }

        /// <summary>
        /// An empty file yields 0, which no caller treats as a JSON ending.
        /// </summary>
        public static int GetLastByte(FileInfo file)
        {
            using (var inputStream = File.OpenRead(file.FullName))
            {
                if (inputStream.Length == 0)
                    return 0;

                inputStream.Position = inputStream.Length - 1;
                return inputStream.ReadByte();
            }
        }

        /// <summary>
        /// Chooses the handler from the first byte alone: 0x25 is the "%" that starts a PDF header
        /// and 0x7B is the "{" that opens a JSON object.
        /// </summary>
        public void Print()
        {
            var format = GetFirstByte(JobFile);

            switch (format)
            {
                case 0x25: // Pdf
                    PrintPdf(JobFile);
                    break;
                case 0x7B: // Json
                    PrintJson(JobFile);
                    break;
                default:
                    throw new Exception(string.Format("Unable to determine the content type of the fornavprint file '{0}'. The format indicator was {1}.", this.JobFile.FullName, format));
            }
        }

        /// <summary>
        /// Resolves the printer, shows the job's own printer name, then dispatches on the parsed
        /// content type; any other type throws and ends up in ClickPrint's error dialog.
        /// </summary>
        void PrintJson(FileInfo fi)
        {
            var jobData = File.ReadAllText(fi.FullName);
            PrintJob job = PrintJob.ParseJsonJob(jobData);

            var localPrinterName = job.LocalPrinterName;
            // A missing name or the literal "DEFAULT" means the Windows default printer; unlike
            // GetDefaultPrinter, an empty default is not rejected here.
            if (localPrinterName == null || localPrinterName == "DEFAULT")
            {
                var printerSettings = new PrinterSettings();
                localPrinterName = printerSettings.PrinterName;
            }

            localPrinterName = this.GetDialogPrinterName(localPrinterName);

            var jobInfo = new StringBuilder();
            // Shows the name as written in the job, before default resolution and replacement.
            jobInfo.AppendLine("Printer Name: " + job.LocalPrinterName);
            this.txtJobInfo.Text = jobInfo.ToString();

            job.LocalPrinterName = localPrinterName;

            switch (job.ContentType)
            {
                case JobContentType.Zebra:
                    job.ContentType = JobContentType.Zebra;
                    // Only the Zebra path checks that the resolved printer exists before sending
                    // data.
                    this.ValidatePrinter(localPrinterName);
                    this.PrintZebra(job);
                    break;

                case JobContentType.Package:
                    job.ContentType = JobContentType.Package;
                    this.HandlePackage(job);
                    break;
                default:
                    throw new Exception(string.Format("Error printing JSON job. Unknown content type '{0}'.", job.ContentType));
            }
        }

        void PrintZebra(PrintJob job)
        {
            string warnings;
            PrintHelperZebra.Print(job, out warnings);
        }

        void HandlePackage(PrintJob job)
        {
            // The license notice is modal, so the package is processed only after the user
            // dismisses it.
            if (!job.LicenseValid)
            {
                MessageBox.Show(this, "This message is shown because you do not have a valid AlveZa license.\n\n" + job.LicenseMessage, "Trial Version", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            byte[] data;
            string message;
            PackageHandler.HandlePackage(job, out data, out message);
        }

        /// <summary>
        /// On the first attempt the list is empty, so only a stored replacement or the job's name
        /// can apply. On Retry, Shown has already selected a printer, so that selection is always
        /// used and stored for this job printer name.
        /// </summary>
        private string GetDialogPrinterName(string jobPrinterName)
        {
            string localPrinterName = string.Empty;
            // Choosing a printer in the list records (or replaces) the mapping for this job printer.
            // With no single selection a remembered replacement is used, so once a job printer is
            // mapped, later jobs for it go to the same local printer without asking; else the
            // job's own name is used unchanged and nothing is stored.
            if (this.lvPrinters.SelectedItems.Count == 1)
            {
                localPrinterName = this.lvPrinters.SelectedItems[0].Text;
                PrinterReplacement.Instance[jobPrinterName] = localPrinterName;
            }
            else if (!PrinterReplacement.Instance.TryGetValue(jobPrinterName, out localPrinterName))
            {
                localPrinterName = jobPrinterName;
            }

            return localPrinterName;
        }

        /// <summary>
        /// Throws rather than returning an empty name, so a PDF job marked DEFAULT fails with a
        /// clear message when Windows has no default printer.
        /// </summary>
        private string GetDefaultPrinter()
        {
            var printerSettings = new PrinterSettings();
            var printerName = printerSettings.PrinterName;
            if (string.IsNullOrEmpty(printerName))
                throw new Exception("Unable to get the default printer. Please select a default printer under Windows printer settings.");
            return printerName;
        }

        /// <summary>
        /// Reads the target printer and optional settings from either a trailing JSON line or an
        /// embedded print.ini attachment. It then resolves, maps and validates the printer, applies
        /// the settings, may add a paper-source diagnostic page and a trial notice, and prints at
        /// actual size.
        /// </summary>
        void PrintPdf(FileInfo pdfFile)
        {
            using (var printerPdfDocumentProcessor = new PdfDocumentProcessor())
            {
                string settings = null;
                string localPrinterName = null;
                printerPdfDocumentProcessor.LoadDocument(pdfFile.FullName);
                var licenseIsExpired = false;
                string licenseMessage = null;
                // A PDF normally ends with its end-of-file marker, so a final "}" (0x7D) marks a
                // job with a JSON line appended after the PDF data.
                bool isNewPackage = GetLastByte(pdfFile) == 0x7d;
                if (isNewPackage)
                {
                    string bothString = string.Empty;
                    try
                    {
                        // ReadLines decodes the whole file as text just to reach the last line;
                        // any parse or Base64 failure is rethrown with that line included.
                        bothString = File.ReadLines(pdfFile.FullName).Last();
                        PrintJobInfo printJobInfo = JsonConvert.DeserializeObject<PrintJobInfo>(bothString);
                        licenseIsExpired = !printJobInfo.LicenseValid;
                        licenseMessage = printJobInfo.LicenseMessage;
                        settings = Encoding.UTF8.GetString(Convert.FromBase64String(printJobInfo.Settings));
                        localPrinterName = printJobInfo.LocalPrinter;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to read settings from PDF.\nSettings: " + bothString + "\nError: " + ex.Message);
                    }
                }
                else
                {
                    foreach (var attachment in printerPdfDocumentProcessor.Document.FileAttachments)
                    {
                        if (attachment.FileName == "print.ini")
                        {
                            using (var stream = new MemoryStream(attachment.Data))
                            {
                                var reader = new StreamReader(stream);
                                var jsonVersion = reader.ReadLine();
                                localPrinterName = reader.ReadLine();
                                if (int.Parse(jsonVersion) > 1)
                                {
                                    settings = reader.ReadLine();
                                }
                                break;
                            }
                        }
                    }
                }

                // Also reached when an older PDF has no print.ini attachment, since the loop then
                // leaves the name null.
                if (localPrinterName == null)
                    throw new Exception("The file '" + pdfFile.FullName + "' is not a valid ReportAlveZa file - " + Contact);

                // Print document silently without Print dialog
                var settingsIsValid = false;

                var printerSettings = new PdfPrinterSettings();
                var printerName = "";
                if (localPrinterName == "DEFAULT")
                {
                    printerName = this.GetDefaultPrinter();
                }
                else
                {
                    printerName = localPrinterName;
                }

                // The default is resolved first, so a replacement for a DEFAULT job is keyed on
                // the actual default printer's name.
                printerName = this.GetDialogPrinterName(printerName);

                printerSettings.Settings.PrinterName = printerName;
                // ActualSize prints pages unscaled rather than fitting them to the paper.
                printerSettings.ScaleMode = PdfPrintScaleMode.ActualSize;

                var jobInfo = new StringBuilder();
                jobInfo.AppendLine("Printer Name: " + printerName);
                this.txtJobInfo.Text = jobInfo.ToString();
                // Validating after the job info is shown lets the user see which printer name
                // failed.
                this.ValidatePrinter(printerName);

                if (!string.IsNullOrEmpty(settings))
                {
                    DirectPrinterSettings.LocalPrinterSettings localPrinterSettings;
                    // Applies the settings text to printerSettings, which is passed by reference,
                    // and reports whether the requested paper source exists on the printer.
                    DirectPrinterSettings.SetPdfPrinterSettings(settings, ref printerSettings, out settingsIsValid, out localPrinterSettings, printerPdfDocumentProcessor);
                    // Has paper bins therefor we handle it differently
                    if (localPrinterSettings.PaperBins != null)
                    {
                        // Bins are chosen per page as the processor queries page settings during
                        // printing.
                        printerPdfDocumentProcessor.QueryPageSettings += localPrinterSettings.PrintUsingBins;
                    }
                    // A settings mismatch, or a job file named as the local printer test, adds a
                    // page listing the printer's paper sources so the right value can be
                    // configured.
                    if (!settingsIsValid || Path.GetFileNameWithoutExtension(pdfFile.FullName) == "AlveZa Local Printer Test")
                    {
                        using (var graphics = printerPdfDocumentProcessor.CreateGraphics())
                        {
                            using (var font = new Font("Arial", 10.0f))
                            {
                                // Rows are 18 units apart from a top of 100: with invalid settings
                                // the red warning sits at 100, the header at 118 and the first
                                // source at 136.
                                int y = 0;
                                if (!settingsIsValid)
                                {
                                    graphics.DrawString(
                                        String.Format("PaperSource {0} is not supported by {1} please use one of the following:", localPrinterSettings.PaperSourceKind, printerSettings.Settings.PrinterName),
                                        font, new SolidBrush(Color.Red),
                                        100,
                                        100 + y);
                                    y += 18;
                                }
                                graphics.DrawString("Paper Source Kind", font, new SolidBrush(Color.Black), 100, 100 + y);
                                graphics.DrawString("Custom Paper Source Name", font, new SolidBrush(Color.Black), 300, 100 + y);
                                foreach (PaperSource source in printerSettings.Settings.PaperSources)
                                {
                                    y += 18;
                                    graphics.DrawString(String.Format("{0}", source.Kind), font, new SolidBrush(Color.Black), 100, 100 + y);
                                    if (source.Kind == PaperSourceKind.Custom)
                                    {
                                        graphics.DrawString(source.SourceName ?? "", font, new SolidBrush(Color.Black), 300, 100 + y);
                                    }
                                }
                            }
                            // Adds a page sized by the first page's MediaBox and draws the table
                            // onto it.
                            printerPdfDocumentProcessor.RenderNewPage(printerPdfDocumentProcessor.Document.Pages[0].MediaBox, graphics);
                        }
                    }
                }

                if (licenseIsExpired)
                {
                    PrintHelperPdf.AddTrialMessage(printerPdfDocumentProcessor, licenseMessage);
                }

                // Falls back to the job file name when the PDF has no title.
                if (string.IsNullOrEmpty(printerPdfDocumentProcessor.Document.Title))
                    printerPdfDocumentProcessor.Document.Title = Path.GetFileNameWithoutExtension(pdfFile.Name);

                printerPdfDocumentProcessor.Print(printerSettings);
                // The log records the original job path, page count, byte size and any license
                // message.
                Log(string.Format("Print job was successfully sent to {0}.\nJob: {1}\nPages: {2}\nSize: {3}\nFile: {4}\nMessage: {5}",
                    printerName, this.OriginalJobFile.FullName, printerPdfDocumentProcessor.Document.Pages.Count, pdfFile.Length, pdfFile.FullName, licenseMessage), EventLogEntryType.Information);

                printerPdfDocumentProcessor.CloseDocument();
            }

        }

        /// <summary>
        /// PrinterSettings.IsValid is false when no installed printer has this name.
        /// </summary>
        void ValidatePrinter(string printerName)
        {
            // check valid printerName
            var printerSettings = new PrinterSettings
            { PrinterName = printerName };
            if (!printerSettings.IsValid)
                throw new Exception("Invalid printer name '" + printerName + "'.");
        }

        /// <summary>
        /// Every exception, including failure to register the event source, is swallowed, so
        /// logging never replaces the error being reported. Entries use event ID 1 and category 1
        /// and carry the process ID.
        /// </summary>
        private static void Log(string message, EventLogEntryType eventType)
        {
            try
            {
                using (var log = new EventLog("Application"))
                {
                    log.Source = "Reports AlveZa";
                    log.WriteEntry(string.Format("AlveZa Local Print ({0}):\n\n{1}", Process.GetCurrentProcess().Id, message), eventType, 0x1, 1);
                }
            }
            catch { }
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Re-runs the whole print path, so the currently selected printer is used and stored as
        /// the replacement.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            this.ClickPrint();
        }

        private void tabJob_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Unlike GetDefaultPrinter, returns the name unchecked; an empty default simply matches no
        /// list item in Shown.
        /// </summary>
        private string DefaultPrinter
        {
            get
            {
                var printerSettings = new PrinterSettings();
                return printerSettings.PrinterName;
            }
        }

        /// <summary>
        /// Selects the default printer by case-insensitive name, or the first item when none
        /// matches. This is the selection that a later Retry picks up.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            this.ListPrinters();
            this.lvPrinters.MultiSelect = false;

            if (lvPrinters.Items.Count > 0)
            {
                var defaultPrinter = this.DefaultPrinter.ToLower();
                foreach (ListViewItem item in this.lvPrinters.Items)
                {
                    if (item.Text.ToLower() == defaultPrinter)
                    {
                        item.Selected = true;
                    }
                }

                if (lvPrinters.SelectedItems.Count == 0)
                {
                    lvPrinters.Items[0].Selected = true;
                }
            }

            this.lvPrinters.Focus();
        }

        private void linkWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("https://www.alveza.com/directprint");
        }

        /// <summary>
        /// Copies the job under an extension that matches its first byte, so Process.Start opens it
        /// in the program associated with that extension; unknown formats open as text.
        /// </summary>
        private void bntView_Click(object sender, EventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(this.JobViewFileName))
                {
                    string ext;
                    var format = GetFirstByte(JobFile);
                    switch (format)
                    {
                        case 0x25:
                            ext = "pdf"; // Pdf
                            break;
                        case 0x7B:
                            ext = "json"; // Json
                            break;
                        default:
                            ext = "txt"; // Unknown format
                            break;
                    }

                    // Tick count keeps each copy's name distinct from earlier copies in the temp
                    // folder.
                    this.JobViewFileName = Path.Combine(Path.GetTempPath(), String.Format("AlveZa Print Job {0}.{1}", DateTime.Now.Ticks, ext));
                    File.Copy(this.JobFile.FullName, this.JobViewFileName, true);
                }

                Process.Start(this.JobViewFileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error viewing print job.\n\n" + ex.Message);

            }
        }

        /// <summary>
        /// Runs on every close, including after a successful print, so the job file does not
        /// outlive the form. Errors from the deletions are ignored so that closing always proceeds.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(this.JobViewFileName) && File.Exists(this.JobViewFileName))
                {
                    IO.FileHelper.TryDelete(this.JobViewFileName);
                }
                // Delete job file
                if (JobFile.Exists)
                {
                    IO.FileHelper.TryDelete(JobFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposes components, which owns the image list, then the form's controls through the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the Print Job and About tabs. Enter triggers Retry and Esc closes the form. The
        /// form starts minimized and out of the taskbar, so it only appears when ClickPrint
        /// restores it after an error.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new ComponentResourceManager(typeof(MainForm));
            this.btnPrint = new Button();
            this.tabControl1 = new TabControl();
            this.tabJob = new TabPage();
            this.btnCancel = new Button();
            this.bntView = new Button();
            this.groupBox2 = new GroupBox();
            this.lvPrinters = new ListView();
            this.ilLargeIcons = new ImageList(this.components);
            this.groupBox1 = new GroupBox();
            this.txtJobInfo = new TextBox();
            this.tabAbout = new TabPage();
            this.linkWebsite = new LinkLabel();
            this.lblAbout = new Label();
            this.tabControl1.SuspendLayout();
            this.tabJob.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabAbout.SuspendLayout();
            this.SuspendLayout();
            //
            // btnPrint
            //
            this.btnPrint.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnPrint.Location = new Point(409, 382);
            this.btnPrint.Margin = new Padding(4);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new Size(100, 38);
            this.btnPrint.TabIndex = 0;
            this.btnPrint.Text = "&Retry";
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Click += new EventHandler(this.btnPrint_Click);
            //
            // tabControl1
            //
            this.tabControl1.Controls.Add(this.tabJob);
            this.tabControl1.Controls.Add(this.tabAbout);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Margin = new Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Padding = new Point(12, 6);
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(747, 469);
            this.tabControl1.TabIndex = 19;
            //
            // tabJob
            //
            this.tabJob.Controls.Add(this.btnCancel);
            this.tabJob.Controls.Add(this.bntView);
            this.tabJob.Controls.Add(this.groupBox2);
            this.tabJob.Controls.Add(this.groupBox1);
            this.tabJob.Controls.Add(this.btnPrint);
            this.tabJob.Location = new Point(4, 31);
            this.tabJob.Margin = new Padding(4);
            this.tabJob.Name = "tabJob";
            this.tabJob.Padding = new Padding(4);
            this.tabJob.Size = new Size(739, 434);
            this.tabJob.TabIndex = 0;
            this.tabJob.Text = "Print Job";
            this.tabJob.UseVisualStyleBackColor = true;
            this.tabJob.Click += new EventHandler(this.tabJob_Click);
            //
            // btnCancel
            //
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(625, 382);
            this.btnCancel.Margin = new Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 38);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "&Close";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            //
            // bntView
            //
            this.bntView.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.bntView.Location = new Point(517, 382);
            this.bntView.Margin = new Padding(4);
            this.bntView.Name = "bntView";
            this.bntView.Size = new Size(100, 38);
            this.bntView.TabIndex = 1;
            this.bntView.Text = "&View";
            this.bntView.UseVisualStyleBackColor = true;
            this.bntView.Click += new EventHandler(this.bntView_Click);
            //
            // groupBox2
            //
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.lvPrinters);
            this.groupBox2.Location = new Point(8, 138);
            this.groupBox2.Margin = new Padding(4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new Padding(4);
            this.groupBox2.Size = new Size(720, 232);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Select Printer";
            //
            // lvPrinters
            //
            this.lvPrinters.BorderStyle = BorderStyle.None;
            this.lvPrinters.Dock = DockStyle.Fill;
            this.lvPrinters.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lvPrinters.HideSelection = false;
            this.lvPrinters.LargeImageList = this.ilLargeIcons;
            this.lvPrinters.Location = new Point(4, 20);
            this.lvPrinters.Margin = new Padding(1);
            this.lvPrinters.Name = "lvPrinters";
            this.lvPrinters.Size = new Size(712, 208);
            this.lvPrinters.TabIndex = 0;
            this.lvPrinters.TileSize = new Size(284, 30);
            this.lvPrinters.UseCompatibleStateImageBehavior = false;
            this.lvPrinters.View = View.Tile;
            //
            // ilLargeIcons
            //
            this.ilLargeIcons.ImageStream = (ImageListStreamer)resources.GetObject("ilLargeIcons.ImageStream");
            this.ilLargeIcons.TransparentColor = Color.Transparent;
            this.ilLargeIcons.Images.SetKeyName(0, "localprinter.ico");
            this.ilLargeIcons.Images.SetKeyName(1, "networkprinter.ico");
            //
            // groupBox1
            //
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.txtJobInfo);
            this.groupBox1.Location = new Point(8, 7);
            this.groupBox1.Margin = new Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(4);
            this.groupBox1.Size = new Size(720, 123);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Job Information";
            //
            // txtJobInfo
            //
            this.txtJobInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtJobInfo.BackColor = SystemColors.Window;
            this.txtJobInfo.BorderStyle = BorderStyle.None;
            this.txtJobInfo.Location = new Point(8, 23);
            this.txtJobInfo.Margin = new Padding(4);
            this.txtJobInfo.Multiline = true;
            this.txtJobInfo.Name = "txtJobInfo";
            this.txtJobInfo.ReadOnly = true;
            this.txtJobInfo.Size = new Size(704, 92);
            this.txtJobInfo.TabIndex = 0;
            this.txtJobInfo.TabStop = false;
            //
            // tabAbout
            //
            this.tabAbout.Controls.Add(this.linkWebsite);
            this.tabAbout.Controls.Add(this.lblAbout);
            this.tabAbout.Location = new Point(4, 31);
            this.tabAbout.Margin = new Padding(4);
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.Padding = new Padding(4);
            this.tabAbout.Size = new Size(739, 434);
            this.tabAbout.TabIndex = 1;
            this.tabAbout.Text = "About";
            this.tabAbout.UseVisualStyleBackColor = true;
            //
            // linkWebsite
            //
            this.linkWebsite.AutoSize = true;
            this.linkWebsite.Location = new Point(29, 32);
            this.linkWebsite.Name = "linkWebsite";
            this.linkWebsite.Size = new Size(108, 17);
            this.linkWebsite.TabIndex = 1;
            this.linkWebsite.TabStop = true;
            this.linkWebsite.Text = "Visit alveza.com";
            this.linkWebsite.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkWebsite_LinkClicked);
            //
            // lblAbout
            //
            this.lblAbout.AutoSize = true;
            this.lblAbout.Location = new Point(29, 114);
            this.lblAbout.Name = "lblAbout";
            this.lblAbout.Size = new Size(45, 17);
            this.lblAbout.TabIndex = 0;
            this.lblAbout.Text = "About";
            //
            // MainForm
            //
            this.AcceptButton = this.btnPrint;
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(747, 469);
            this.Controls.Add(this.tabControl1);
            this.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4);
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AlveZa Direct Print";
            this.WindowState = FormWindowState.Minimized;
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new EventHandler(this.MainForm_Load);
            this.Shown += new EventHandler(this.MainForm_Shown);
            this.tabControl1.ResumeLayout(false);
            this.tabJob.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabAbout.ResumeLayout(false);
            this.tabAbout.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
