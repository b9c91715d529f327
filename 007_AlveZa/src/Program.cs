/*
 * Entry point that checks the single command-line argument and then runs the Sentry form on the
 * Windows Forms message loop to handle the job. Without arguments it only shows an information
 * box. A wrong argument count, a .fornavprintconfig file or any other non-.fornavprint extension
 * ends in an exception. A path that does not exist exits silently.
 */
using DirectPrintUtils;
using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Runtime.Remoting.Messaging;

namespace AlveZa
{
    class Program
    {
        private static Sentry sentry;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 0)
            {
                MessageBox.Show("This is the AlveZa Direct Print agent. It is used to open files with the extension .fornavprint. These files are print jobs from Business Central.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (args.Length != 1)
                throw new Exception(string.Format("Invalid number of command line arguments. Expected 1 but found {0}.\n\n{1}", args.Length, Environment.CommandLine));

            var jobFile = new FileInfo(args[0]);
            if (!jobFile.Exists)
                return;

            // The extension is lower-cased before each comparison, so a name ending in
            // .FORNAVPRINT is accepted as well.
            if (jobFile.Extension.ToLower() == ".fornavprintconfig")
                throw new Exception("You are trying to open a .fornavprintconfig file '" + jobFile.FullName + "'. Those file types should be opened by the AlveZa Direct Print program that controls the print and file service.\n\nThis program handles files with the extension .fornavprint. These files contains print jobs or handler actions from Business Central.");

            if (jobFile.Extension.ToLower() != ".fornavprint")
                throw new Exception("This program only handles files with the .fornavprint extension.\n\nIt cannot open the file '" + jobFile.FullName + "'.");

            // Application.Run blocks until the Sentry form closes, which ExitApplication does
            // after the idle stop or after Exit is chosen from the tray menu.
            sentry = new Sentry(jobFile);
            Application.Run(sentry);
        }
    }
}
