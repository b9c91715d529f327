/*
 * Hosts a PreviewControl that displays a PrintDocument's pages, with a toolbar for page
 * navigation, zoom, printing, save-as choices and a message dialog. The Document setter hooks the
 * document's BeginPrint and EndPrint events so output buttons are disabled while it prints, but
 * the document reaches the preview control only once the form is visible. Page numbers shown to
 * the user are 1-based while the preview control's StartPage is 0-based, so every handler converts
 * by one. Save-as choices mostly just record a string in the public Action field. On close, window
 * state, zoom and the normal-state bounds are written to application settings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AlveZa
{
    /// <summary>
    /// Represents a Dialog box form that contains a PrintPreviewControl.
    /// </summary>
    public partial class AlveZaPrintPreviewDialog : Form
    {
        /// <summary>
        /// Passed to SimplePrintDialog as its starting printer each time Print runs.
        /// </summary>
        public string defaultPrinterName;

        /// <summary>Initializes a new instance of the <see
        /// cref="AlveZaPrintPreviewDialog"/>
        /// class.</summary>
        /// <param name="PreviewCanPrint">if set to <c>true</c> [preview can
        /// print].</param> 
        public AlveZaPrintPreviewDialog(bool PreviewCanPrint, string defaultPrinterName)
            : this(null)
        {

            this.defaultPrinterName = defaultPrinterName;

            // Subscribed only here, not in the Control constructor, so only dialogs built through
            // this constructor save their window settings when closed.
            FormClosed += OnFormClosed;

            // Hiding m_tbPrint also disables Ctrl+P, because the KeyDown handler checks the
            // button's Available flag.
            if (!PreviewCanPrint)
            {
                m_tbPrint.Visible = false;
                m_saveAs.Visible = false;
            }
        }

        /// <summary>The engine's preview of a report's pages (the report renders them into Document).</summary>
        public AlveZaPrintPreviewDialog(bool PreviewCanPrint, string defaultPrinterName, Report report)
            : this(PreviewCanPrint, defaultPrinterName)
        {
        }

        /// <summary>
        /// Set by the Save As Word and Excel items, and by Save As PDF when PDF is not printer
        /// output; OnFormClosed overwrites it with a value from StringLookup.
        /// </summary>
        public string Action = string.Empty;
        /// <summary>
        /// Determines if Pdf export is enabled for this report.
        /// </summary>
        public bool CanSaveAsPdf = true;
        /// <summary>
        /// Determines if word export is enabled for this report.
        /// </summary>
        public bool CanSaveAsWord = true;
        /// <summary>
        /// Determines if excel export is enabled for this report.
        /// </summary>
        public bool CanSaveAsExcel = true;

        /// <summary>
        /// Used with null by the other constructors; runs the designer setup and, when a parent is
        /// given, takes the parent's size.
        /// </summary>
        public AlveZaPrintPreviewDialog(Control parentForm)
        {
            InitializeComponent();
            if (parentForm != null)
            {
                Size = parentForm.Size;
            }
        }

        private string TrialMessageBase;
        /// <summary>
        /// Handed unchanged to TrialDialog by OnReportLicenseUtility, and is null if never
        /// assigned.
        /// </summary>
        public string TrialMessage
        {
            get { return TrialMessageBase; }
            set { TrialMessageBase = value; }
        }

        /// <summary>
        /// Remember window size preference.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="c"></param>
        void OnFormClosed(object b, FormClosedEventArgs c)
        {

            Action = StringLookup.gp(1335179041);

            Properties.Settings.Default.PreviewWindowState = WindowState.ToString();
            Properties.Settings.Default.PreviewZoomMode = ZoomMode.ToString();
            Properties.Settings.Default.PreviewZoom = Zoom;

            // The window is briefly switched to Normal so that Top, Left, Height and Width record
            // the restored bounds rather than the maximized or minimized ones; the original state
            // is put back afterwards, with layout suspended around the switch.
            SuspendLayout();
            FormWindowState windowState = WindowState;
            WindowState = FormWindowState.Normal;


            Properties.Settings.Default.PreviewTop = Top;
            Properties.Settings.Default.PreviewLeft = Left;
            Properties.Settings.Default.PreviewHeight = Height;
            Properties.Settings.Default.PreviewWidth = Width;

            WindowState = windowState;

            ResumeLayout();
          
            // The assignments above are not persisted until Save is called.
            Properties.Settings.Default.Save();

        }


        private PrintDocument _doc;
        /// <summary>
        /// Gets or sets the <see cref="T:System.Drawing.Printing.PrintDocument"/> to be previewed
        /// by the print preview dialog box.
        /// </summary>
        /// <value></value>
        /// <returns>The <see cref="T:System.Drawing.Printing.PrintDocument"/> to be previewed by
        /// this dialog.</returns>
        public PrintDocument Document
        {
            get { return _doc; }
            set
            {
                // Unhooking the old document first means it no longer toggles this dialog's
                // buttons when it prints; assigning the same document again unhooks and rehooks
                // it, so handlers are never doubled.
                if (_doc != null)
                {
                    _doc.BeginPrint -= OnBeginPrint;
                    _doc.EndPrint -= OnEndPrint;
                }

                _doc = value;

                if (_doc != null)
                {
                    _doc.BeginPrint += OnBeginPrint;
                    _doc.EndPrint += OnEndPrint;
                }

                // Before the form is shown, the document is only stored; OnShown hands it to the
                // preview control.
                if (Visible)
                    m_prevControl.Document = Document;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_prevControl.Document = Document;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            // When the preview control reports IsUsedInPages and no handler cancelled the close,
            // its rendering is cancelled as the form closes.
            if (m_prevControl.IsUsedInPages && !e.Cancel)
            {
                m_prevControl.CancelRendering();
                return;
            }
        }


        void OnPrint(object b, EventArgs c)
        {
            Print();
        }

        /// <summary>
        /// Printer settings are changed only when the user presses OK and a printer was selected;
        /// otherwise the document is left untouched.
        /// </summary>
        private void Print()
        {
            SimplePrintDialog dlg = new SimplePrintDialog(this.defaultPrinterName);

            try
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedPrinter != null)
                {
                    Document.PrinterSettings.PrinterName = dlg.SelectedPrinter;
                    Document.PrinterSettings.PrintRange = dlg.PrintRange;
                    // The dialog's 1-based page numbers become 0-based and are clamped at 0. For
                    // example, pages 3 to 5 give FromPage 2 and ToPage 4, and an entry of 0 gives
                    // -1, which is clamped to 0. For CurrentPage, both ends become the preview's
                    // StartPage.
                    Document.PrinterSettings.FromPage = Math.Max(0, dlg.PrintRange == PrintRange.CurrentPage ? m_prevControl.StartPage : dlg.FromPage - 1);
                    Document.PrinterSettings.ToPage = Math.Max(0, dlg.PrintRange == PrintRange.CurrentPage ? m_prevControl.StartPage : dlg.ToPage - 1);
                    Document.PrinterSettings.Copies = (short)dlg.Copies;
                    Document.PrinterSettings.Collate = dlg.Collate;
                    Document.DocumentName = ReportName;
                    // Mono's preview leaves its own controller on the document, which would print
                    // into the preview.
                    Document.PrintController = new StandardPrintController();
                    Document.Print();
                }
            }
            finally
            {
                // Disposed in finally, so the dialog is released even if printing throws.
                dlg.Dispose();
            }
        }

        void OnPageSetup(object b, EventArgs c)
        {
            using (PageSetupDialog dlg = new PageSetupDialog())
            {
                dlg.Document = Document;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // After a confirmed page setup, the preview recomputes its fit so that changed
                    // page settings are reflected.
                    m_prevControl.ResetBestFit();
                }
            }
        }


        /// <summary>
        /// Gets or sets how the document is displayed when it is previewed.
        /// </summary>
        public ZoomMode ZoomMode
        {
            get { return m_prevControl.ZoomMode; }
            set
            {
                m_prevControl.ZoomMode = value;
            }

        }

        public double Zoom
        {
            get { return m_prevControl.Zoom; }
            set
            {
                m_prevControl.Zoom = value;
            }

        }


        /// <summary>
        /// Clicking the split button's face toggles between ActualSize and FullPage; any other
        /// mode, such as PageWidth, switches to ActualSize.
        /// </summary>
        void OnDefaultZoom(object b, EventArgs c)
        {
            m_prevControl.ZoomMode = (m_prevControl.ZoomMode == ZoomMode.ActualSize) ? ZoomMode.FullPage : ZoomMode.ActualSize;
        }


        /// <summary>
        /// Mode items and percentage items are checked in two separate chains, and a click matches
        /// at most one item. Percentages are set as fractions, so 150% becomes 1.5. The separator
        /// and any unmatched item change nothing.
        /// </summary>
        void OnZoomChoice(object b, ToolStripItemClickedEventArgs c)
        {
            if (c.ClickedItem == m_tbActualSize)
                m_prevControl.ZoomMode = ZoomMode.ActualSize;
            else if (c.ClickedItem == m_tbFullPage)
                m_prevControl.ZoomMode = ZoomMode.FullPage;
            else if (c.ClickedItem == m_tbPageWidth)
                m_prevControl.ZoomMode = ZoomMode.PageWidth;
            else if (c.ClickedItem == m_tbTwoPages)
                m_prevControl.ZoomMode = ZoomMode.TwoPages;

            if (c.ClickedItem == m_tbZoom10)
                m_prevControl.Zoom = 0.10;
            else if (c.ClickedItem == m_tbZoom100)
                m_prevControl.Zoom = 1;
            else if (c.ClickedItem == m_tbZoom150)
                m_prevControl.Zoom = 1.5;
            else if (c.ClickedItem == m_tbZoom200)
                m_prevControl.Zoom = 2;
            else if (c.ClickedItem == m_tbZoom25)
                m_prevControl.Zoom = 0.25;
            else if (c.ClickedItem == m_tbZoom50)
                m_prevControl.Zoom = 0.5;
            else if (c.ClickedItem == m_tbZoom500)
                m_prevControl.Zoom = 5;
            else if (c.ClickedItem == m_tbZoom75)
                m_prevControl.Zoom = 0.75;

        }

        /// <summary>
        /// StartPage counts from 0, so the last page is NumPages - 1. The previous and next
        /// handlers pass StartPage minus or plus one without range checks in this class.
        /// </summary>
        void OnFirstPage(object b, EventArgs c)
        {
            m_prevControl.StartPage = 0;
        }


        void OnPrevPage(object b, EventArgs c)
        {
            m_prevControl.StartPage = m_prevControl.StartPage - 1;
        }

        void OnNextPage(object b, EventArgs c)
        {
            m_prevControl.StartPage = m_prevControl.StartPage + 1;
        }

        void OnLastPage(object b, EventArgs c)
        {
            m_prevControl.StartPage = m_prevControl.NumPages - 1;
        }

        void OnSelectCurPage(object b, EventArgs c)
        {
            m_tbCurPage.SelectAll();
        }

        private void OnValidatingCurPage(object sender, CancelEventArgs e)
        {
            ValidateCurPage();
        }

        /// <summary>
        /// Check user input, don't let inavlid things through
        /// </summary>
        /// <param name="b"></param>
        /// <param name="c"></param>
        private void OnCurCharEntered(object b, KeyPressEventArgs c)
        {
            char ch = c.KeyChar;

            // Enter validates at once and is marked handled. Any other printable non-digit is
            // swallowed, while characters at or below space pass through: '7' is kept, 'a' is
            // dropped, and backspace (8) still works.
            if (ch == '\r')  // process return now to avoid default beep
            {
                ValidateCurPage();
                c.Handled = true;
            }
            else if ((ch > ' ') && !Char.IsDigit(ch))
                c.Handled = true;
        }

        /// <summary>
        /// Goto the selected page, if possible.
        /// </summary>
        void ValidateCurPage()
        {
            int n;

            // The box holds a 1-based number, so typing 4 sets StartPage to 3. Empty or unparsable
            // text leaves the page unchanged and the box is not reset.
            if (int.TryParse(m_tbCurPage.Text, out n))
            {
                m_prevControl.StartPage = n - 1;
            }
        }

        /// <summary>
        /// Runs on StartPageChanged and shows the page as 1-based, so StartPage 0 displays as "1".
        /// </summary>
        void OnMorePressed(object b, EventArgs c)
        {
            int n = m_prevControl.StartPage + 1;
            m_tbCurPage.Text = n.ToString();
        }

        void OnPageChanged(object b, EventArgs c)
        {
            // The form is repainted and pending messages are processed before the total is
            // written, for example "/ 12".
            Update();
            Application.DoEvents();
            m_tbNumPages.Text = $"/ {m_prevControl.NumPages}";
        }



        void OnClose(object b, EventArgs c)
        {
            CloseWindow();
        }

        private void CloseWindow()
        {
            // While IsUsedInPages holds, a close request only cancels rendering and the window
            // stays open; a later request closes it. Both the Close button and Escape take this
            // path.
            if (m_prevControl.IsUsedInPages)
            {
                m_prevControl.CancelRendering();
                return;
            }

            Close();
        }

        void OnBeginPrint(object b, PrintEventArgs c)
        {
            // OnEndPrint re-enables print and page setup and restores the save items from the
            // CanSaveAs flags, so choices made through EnableSaveAs survive a print.
            m_tbPrint.Enabled = m_tbPageSetup.Enabled = false;
            m_savePDF.Enabled = false;
            m_saveWord.Enabled = false;
            m_saveExcel.Enabled = false;

        }

        void OnEndPrint(object b, PrintEventArgs c)
        {
            m_tbPrint.Enabled = m_tbPageSetup.Enabled = true;
            m_savePDF.Enabled = CanSaveAsPdf;
            m_saveWord.Enabled = CanSaveAsWord;
            m_saveExcel.Enabled = CanSaveAsExcel;

        }

        private void AlveZaPrintPreviewDialog_Load(object sender, EventArgs e)
        {

        }

        private void m_prevControl_Load(object sender, EventArgs e)
        {

        }

        private void m_tbActualSize_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Check for other special keystrokes
        /// </summary>
        /// <param name="b"></param>
        /// <param name="c"></param>
        void OnPreviewKeyDown(object b, KeyPressEventArgs c)
        {
            char ch = c.KeyChar;
            // 27 is the Escape character. Because KeyPreview is on, it reaches this handler
            // whichever control has focus.
            if (ch == 27)
            {
                CloseWindow();
            }
        }

        string m_reportName = string.Empty;
        /// <summary>
        /// This name is used as the printed document name.
        /// </summary>
        public string ReportName
        {
            // Also shown in the label above the preview panel.
            set { m_reportName = value; m_label.Text = m_reportName; }
            get { return m_reportName; }
        }

        private void OnSavePDF(object sender, EventArgs e)
        {
            // save as pdf
            if (Report.AlveZaPrinterSettings.IsPrinterOutput(Report.OutputFormat.PDF))
            {
                // When the settings treat PDF as printer output, a PDF printer name is applied and
                // all pages are printed immediately; otherwise only Action is recorded.
                Report.AlveZaPrinterSettings.ApplyPrinterName(Document, Report.OutputFormat.PDF, false);

                Document.PrinterSettings.PrintRange = PrintRange.AllPages;
                Document.Print();
            }
            else
            {
                Action = "Save As PDF";
            }
        }
        private void OnSaveWord(object sender, EventArgs e)
        {
            // save as word
            Action = "Save As Word";
        }

        private void OnSaveExcel(object sender, EventArgs e)
        {
            // save as excel
            Action = "Save As Excel";

        }

        private void m_tbZoom500_Click(object sender, EventArgs e)
        {

        }

        private void AlveZaPrintPreviewDialog_KeyDown(object b, KeyEventArgs c)
        {
            var code = c.KeyCode;

            // Ctrl+P reaches this handler through KeyPreview, whichever control has focus; it
            // prints only where the print button is offered.
            if (code == Keys.P && c.Control && m_tbPrint.Available)
            {
                Print();
            }
        }

        /// <summary>
        /// The flags are stored so OnEndPrint can restore the items after printing, and they are
        /// applied to the menu items now.
        /// </summary>
        public void EnableSaveAs(bool PDF, bool Word, bool Excel)
        {
            CanSaveAsPdf = PDF;
            CanSaveAsWord = Word;
            CanSaveAsExcel = Excel;

            m_savePDF.Enabled = PDF;
            m_saveWord.Enabled = Word;
            m_saveExcel.Enabled = Excel;
        }

        private void OnReportLicenseUtility(object sender, EventArgs e)
        {
            // Shown modally over this dialog with the current TrialMessage.
            TrialDialog reportLicenseUtility = new TrialDialog();

            reportLicenseUtility.SetMessage(TrialMessage);

            reportLicenseUtility.ShowDialog(this);
        }
    }
}
