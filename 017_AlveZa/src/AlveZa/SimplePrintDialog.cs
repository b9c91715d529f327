/*
 * Lists the installed printers in a sorted list box and preselects a default; when OK is clicked
 * or a printer is double-clicked, the dialog copies the page range, copies and collate choices
 * into its properties and sets DialogResult to OK. The caller reads SelectedPrinter, PrintRange,
 * FromPage, ToPage, Copies and Collate after the dialog closes with OK. If no printer is selected,
 * OK does nothing and the dialog stays open.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.RegularExpressions;


namespace AlveZa
{
    /// <summary>
    /// This class implements a simple Print Dialog
    /// </summary>
    public partial class SimplePrintDialog : Form
    {
#pragma warning disable
        string _selectedPrinter;
#pragma warning restore
        PrintRange _printRange;
        int _fromPage;
        int _toPage;
        int _copies;
        bool _collate;
        public SimplePrintDialog(string defaultPrinterName)
        {
            InitializeComponent();
            //fill list of printers with available Printers
            System.Drawing.Printing.PrinterSettings.StringCollection coll = PrinterSettings.InstalledPrinters;

            // An unrecognised name is replaced by PrinterHelper.DefaultPrinter before the list is
            // searched.
            if (!Report.IsInstalledPrinter(defaultPrinterName))
                defaultPrinterName = PrinterHelper.DefaultPrinter;

            foreach (string item in coll)
            {
                listBoxPrinters.Items.Add(item);
            }
            // The list box is sorted, so the index is found by searching the sorted items rather
            // than the order of InstalledPrinters. If no item matches, j ends equal to Count and
            // the first printer is selected instead.
            int j = 0;
            foreach (string item in listBoxPrinters.Items)
            {
                if (defaultPrinterName == item)
                {
                    break;
                }
                j++;
            }

            if (listBoxPrinters.Items.Count > 0)
                listBoxPrinters.SelectedIndex = j < listBoxPrinters.Items.Count ? j : 0;
        }

        public string SelectedPrinter
        {
            get
            {
                return _selectedPrinter;
            }
        }

        /// <summary>
        /// Both the list double-click and the OK button route to the same parameterless method.
        /// </summary>
        private void OnClickOK(object sender, EventArgs e)
        {
            OnClickOK();
        }

        private void OK_Click(object sender, EventArgs e)
        {
            OnClickOK();
        }

        private void OnClickOK()
        {
            // The dialog stays open when no printer is selected, because DialogResult is only set
            // inside this block.
            if (listBoxPrinters.SelectedItem != null)
            {
                _selectedPrinter = (string)listBoxPrinters.SelectedItem;
                // The second radio button maps to PrintRange.CurrentPage, and FromPage and ToPage
                // keep their earlier values in that case.
                if (radioButtonAll.Checked)
                {
                    // Print all pages.
                    this.PrintRange = PrintRange.AllPages;
                }
                else if (radioButtonRangePages.Checked)
                {
                    // Print the current page.
                    this.PrintRange = PrintRange.CurrentPage;
                }
                else if (radioButtonPageRange.Checked)
                {
                    //check page range syntax
                    Regex checkRange = new Regex("^[0-9]+(-[0-9]+){0,1}$");
                    string pageRange = textBoxPageRange.Text.Trim();
                    Match match = checkRange.Match(pageRange);

                    // Whitespace-only or empty input passes this check and is treated below as all
                    // pages. Anything else must be one number or two numbers joined by a single
                    // dash, with no inner spaces; otherwise a warning is shown and the dialog
                    // stays open.
                    if (!string.IsNullOrEmpty(pageRange) && string.IsNullOrEmpty(match.Value))
                    {
                        MessageBox.Show(this, "Feil syntax på sideområde.", "Utskriftsområde", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        return;
                    }

                    // Print a range of pages.
                    this.PrintRange = PrintRange.SomePages;
                    string text = textBoxPageRange.Text;

                    // Remove spaces so that "1 -  5" works.  
                    text = text.Replace(" ", string.Empty);
                    if (text.Length == 0)
                        this.PrintRange = PrintRange.AllPages;
                    else
                    {
                        string[] pages = text.Split('-');
                        // A number too large for int makes int.Parse throw OverflowException out
                        // of this method.
                        int from = int.Parse(pages[0], CultureInfo.InvariantCulture);
                        // A single number such as "7" gives from = to = 7.
                        int to = from;

                        if (pages.Length == 2)
                            to = int.Parse(pages[1], CultureInfo.InvariantCulture);
                        // Page numbers are clamped to at least 1, so "0" becomes page 1 to page 1.
                        if (from < 1)
                            from = 1;
                        if (to < 1)
                            to = 1;
                        // A reversed range such as "5-2" is swapped, giving pages 2 to 5.
                        if (from > to)
                        {
                            // Swap the two numbers  
                            int tmp = from;
                            from = to;
                            to = tmp;
                        }

                        this.FromPage = from;
                        this.ToPage = to;
                    }
                }

                // NumericUpDown limits this to 1 through 9999.
                Copies = (int)numericCopies.Value;
                Collate = checkBoxCollate.Checked;
                // Setting DialogResult on a modal form closes it; Cancel closes through the
                // button's own DialogResult.
                DialogResult = DialogResult.OK;
            }
        }

        private void SimplePrintDialog_Load(object sender, EventArgs e)
        {

        }

        private void textBoxPageRange_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Utskriftsområde
        /// </summary>
        public PrintRange PrintRange
        {
            get
            {
                return _printRange;
            }

            set
            {
                _printRange = value;
            }
        }

        /// <summary>
        /// Utskriftsområde fra side
        /// </summary>
        public int FromPage
        {
            get
            {
                return _fromPage;
            }

            set
            {
                _fromPage = value;
            }
        }

        /// <summary>
        /// Utskriftsområde til side
        /// </summary>
        public int ToPage
        {
            get
            {
                return _toPage;
            }

            set
            {
                _toPage = value;
            }
        }

        /// <summary>
        /// Antall eksemplarer
        /// </summary>
        public int Copies
        {
            get
            {
                return _copies;
            }

            set
            {
                _copies = value;
            }
        }

        /// <summary>
        /// Sortert
        /// </summary>
        public bool Collate
        {
            get
            {
                return _collate;
            }

            set
            {
                _collate = value;
            }
        }

        /// <summary>
        /// The range text box is editable only while its radio button is checked.
        /// </summary>
        private void radioButtonPageRange_CheckedChanged(object sender, EventArgs e)
        {
            textBoxPageRange.Enabled = radioButtonPageRange.Checked;
        }

        private void SimplePrintDialog_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
