using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DevExpress.Skins;
using DevExpress.XtraReports.Design;
using DevExpress.XtraReports.UI;
using Microsoft.Win32;
using DevExpress.XtraReports.Properties;
using AlveZa.ReportConvert;

namespace AlveZa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// 
        /// Command line arguments
        /// 
        /// Open RDlc file:
        /// -open -f="c:\path\myreport.RDLC"
        /// 
        /// Open and create vTables for RDLC file
        /// -open -create-vtables -f="\path\f 21979.rdlc" -i="c:\path\include.frep"
        /// 
        /// Open and convert RDLC file to a Word template
        /// -open -export-wordml -f="\path\f 21979.rdlc" -o="c:\path\myreport.docx"
        /// 
        /// See docs for more arguments!
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            SetUICulture(); //Set the culture of the user interface
            // Must precede the next line: this passes on the OS user's formatting culture, not the
            // registry UI culture, before it is replaced by invariant.
            NavReportConvert.CurrentCulture = Thread.CurrentThread.CurrentCulture; //Tell ReportConvert what is the actual user culture
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; //Set to invariant cuture for the default culture
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Opened before the designer is built so the splash covers its construction.
            Splash.Open();

            var designer = new ReportDesigner(args);

            XRControlStyle.Default.Font = new System.Drawing.Font("Arial", 7);

            //This must be set up to provide correct fields for subreports in filter parameters in options dialog
            AlveZaReportDesigner.FieldList = designer.FieldList();


            Application.Run(designer);

            // Runs only after the designer window closes; an exception from Run skips saving.
            Settings.Default.Save(); //This gives Resharper a hit but is needed"
        }

        /// <summary>
        /// Determine the culture to run this application on. 
        /// Read culture from registry. Overrides OS settings
        /// </summary>
        private static void SetUICulture()
        {
            try
            {
                // A missing key or value yields null and keeps the OS UI culture.
                var cultureRegistryKey = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa\Design", "Culture", null);
                if (cultureRegistryKey == null)
                    return;
                var culture = cultureRegistryKey.ToString();
                // An unknown culture name throws and falls through to the catch.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(culture);
            }
            catch
            {
                //Continue with curren OS user culture
            }
        }
    }
}
