/*
 * Starts the report designer desktop application. It fixes the UI and formatting cultures, checks
 * the installed .NET Framework, shows a splash, plugs field-table factories into TableUtils, then
 * runs the ReportDesigner form until it closes and saves DevExpress settings. The order matters:
 * cultures are set before any form is created, and the FieldTable delegates are assigned before
 * the designer is constructed. Unhandled UI-thread exceptions go to a handler that drops some
 * exception types and otherwise offers to copy details to the clipboard.
 */
using DevExpress.XtraReports.Design;
using DevExpress.XtraReports.UI;
using AlveZa;
using AlveZa.Gallery;
using AlveZa.Report.Objects;
using AlveZa.ReportConvert;
using AlveZa.ReportConvert.FSharp;
using AlveZa.ServerHelpers;
using AlveZa.Header;
using Microsoft.Win32;
using Navigator.Dal;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using AlveZa.Designer.McpContracts;

namespace AlveZa
{
    static class ProgramDesigner
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread()]
        static void Main(string[] args)
        {
            //Reset culture/language of app. otherwise this can sometimes be set to local 
            //language and DevExpress doesn't allows for Invariant Culture at run time.
            SetUICulture();

            //Default the invariant culture to same as current, to prevent F# from changing formatting settings
            NavReportConvert.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            // The thread's original culture has already been stored in
            // NavReportConvert.CurrentCulture before formatting switches to invariant. Swapping
            // these two lines would store the invariant culture instead.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // Visual styles and the text rendering default must be set before any window exists,
            // so both run ahead of Splash.Open and the designer form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppDomain.CurrentDomain.AssemblyLoad += MyAssemblyLoadEventHandler;

            //Test minimum version of .NET Framework
            const string minimumFramework = "4.7.2";
            // The check compares Version objects. For example, 4.8 passes and 4.7.1 fails. On
            // failure the application exits before the splash or any DevExpress setup.
            if (DotNetFrameworkHelper.GetVersion() < new Version(minimumFramework))
            {
                MessageBox.Show("This application needs Microsoft.NET framework " + minimumFramework +
                                " or later to run.\n\nPlease download and install a new Microsoft.NET framework before you continue.",
                                "Microsoft.NET " + minimumFramework + " is required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Splash.Open();

            LoadNavAssembly.Register();

            // These three delegates route field-table creation, JSON deserialization and app-file
            // decoding to this assembly's implementations. They are assigned before the designer
            // is constructed.
            TableUtils.FieldTable.GetInstance = NewFieldTable.NewFieldTableFactory;
            TableUtils.FieldTable.DeserializeJson = NewFieldTable.DeserializeJson;
            TableUtils.FieldTable.DecodeAppFile = AppFile.Decode;

            var rd = new ReportDesigner(Environment.GetCommandLineArgs());

            // Default font for report control styles, Arial at 7 points.
            XRControlStyle.Default.Font = new Font("Arial", 7);
            // Hands the designer's field list to the DevExpress designer class through a static
            // property.
            DevExpress.XtraReports.Design.AlveZaReportDesigner.FieldList = rd.FieldList();

            // This handler only sees exceptions raised while the message loop started by
            // Application.Run is processing. Exceptions from the constructor above propagate
            // normally.
            Application.ThreadException += Application_ThreadException;
            //Accept only SSL connections with a valid certificate
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            Application.Run(rd);

            // Reached only after the main form closes and Application.Run returns.
            DevExpress.XtraReports.Properties.Settings.Default.Save();
        }

        private static void MyAssemblyLoadEventHandler(object sender, AssemblyLoadEventArgs args)
        {
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Ignore invalid cast exceptions
            if (e.Exception is System.InvalidCastException)
            {
                return;
            }
            
            // Ignore argument out of range exception from DevExpress.XtraBars.Docking module
            if (e.Exception is ArgumentOutOfRangeException && (e.Exception.StackTrace ?? "").Contains("DevExpress.XtraBars.Docking"))
            {
                return;
            }


            // The dialog uses the one-argument form of ExtractMessage. The clipboard text passes a
            // second argument, true.
            if (MessageBox.Show("An unhandled exception occured.\n\nDo you want to copy detailed information to the clipboard?\n\nException: " +
                ExceptionHelper.ExtractMessage(e.Exception), "Error in " + Application.ProductName + " " + Application.ProductVersion, 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                Clipboard.Clear();
                Clipboard.SetText("Error in the AlveZa designer version " + Application.ProductVersion + "\n\n" +
                                    "Exception: " + ExceptionHelper.ExtractMessage(e.Exception, true));
            }
        }

        /// <summary>
        /// Reads an optional machine-wide "Culture" registry value and falls back to "en" when it
        /// is absent. Any exception, such as an unknown culture name or a registry access failure,
        /// is swallowed and leaves the UI culture unchanged.
        /// </summary>
        private static void SetUICulture()
        {
            try
            {
                // Check registry if specific culture is set
                var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlveZa\Reports AlveZa\Design", "Culture", null);

                if (value == null)
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("en");
                else
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(value.ToString());
            }
            catch
            {
            }
        }
    }
}
