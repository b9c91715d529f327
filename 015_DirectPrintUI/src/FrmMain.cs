/*
 * Runs a tray-capable window that imports environment configuration files, lists the configured
 * environments with a colored live status, lists local printers, and starts, stops, installs or
 * uninstalls a companion print executable, either as a Windows service or as a child process. Two
 * FileSystemWatchers only set flags; the one-second timer reads those flags on the UI thread,
 * reloads configuration and repaints status, so watcher threads never touch controls. Arguments
 * come from the constructor or, for an instance that is already running, through a custom window
 * message handled in WndProc. The _AllowVisible and _AllowClose flags, SetVisibleCore, FormClosing
 * and Resize together decide whether hiding or closing sends the form to the tray or really ends
 * it.
 */
using DirectPrint;
using DirectPrintUtils;
using AlveZa;
using AlveZa.IO;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace DirectPrintUI
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Holds the environment configurations shown in lvEnvironments; Timer1_Tick replaces it
        /// with a new instance whenever the configuration watcher has fired.
        /// </summary>
        private ServiceConfig _ServiceConfig;
        /// <summary>
        /// Child process launched by StartService in interactive mode; StopService signals that
        /// process through ServiceCommunicaiton rather than through this handle.
        /// </summary>
        private Process _ServiceProcess;
        /// <summary>
        /// Set only by the tray Exit item; while it is false, a user close becomes a minimize to
        /// the tray.
        /// </summary>
        private bool _AllowClose = false;
        /// <summary>
        /// Read by SetVisibleCore, which keeps the form hidden while this is false; OpenFromTray
        /// sets it to true so that later Show calls take effect.
        /// </summary>
        private bool _AllowVisible;
        /// <summary>
        /// Cache behind the ServiceExecutable property, filled on first use.
        /// </summary>
        private FileInfo _ServiceExecutable;
        /// <summary>
        /// Set by the /TRAY switch inside ProcessCommandLine, which the constructor calls before it
        /// reads this value to choose between the tray icon and a visible window.
        /// </summary>
        private bool _StartInTray;
        private FileSystemWatcher _ConfigurationWatcher;
        /// <summary>
        /// Set from the watcher callback and cleared by Timer1_Tick just before it reloads the
        /// configuration.
        /// </summary>
        private bool _ConfigurationChanged;
        private FileSystemWatcher _StatusWatcher;
        /// <summary>
        /// Starts true so that the first status paint happens even if no status file changes;
        /// UpdateEnvironmentStatus sets it back to true while the form is hidden, so the update
        /// runs again once the form is visible.
        /// </summary>
        private bool _StatusChanged = true;
        /// <summary>
        /// True from construction until FrmMain_Shown completes, so chkStartService_CheckedChanged
        /// skips its service dialogs while the constructor loads the checkbox from settings.
        /// </summary>
        private bool _IsLoading;

        /// <summary>
        /// Arguments are processed before InitializeComponent, so every control is still null at
        /// that point. A silent run asks the application to exit and returns before any control is
        /// created.
        /// </summary>
        public FrmMain(string[] args)
        {
            _IsLoading = true;
            if (ProcessCommandLine(args))
            {
                Application.Exit();
                return;
            }

            InitializeComponent();

            // The icon embedded in the entry executable is used for both the window and the tray
            // icon.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            notifyIcon1.Text = Application.ProductName;
            notifyIcon1.Icon = Icon;

            // Fallback text for when the entry assembly carries no AssemblyCopyrightAttribute.
            string copyright = "Copyright (c)";
            var asmCopyright = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if (asmCopyright.Length > 0)
            {
                copyright = ((AssemblyCopyrightAttribute)asmCopyright[0]).Copyright;
            }
            lblCopyright.Text = copyright;

            // FrmMain_Shown calls LoadAllEnvironments on this instance before the environment list
            // is first filled.
            _ServiceConfig = new ServiceConfig("Direct Print - UI");

            // With /TRAY the form stays hidden, because SetVisibleCore forces visibility off, and
            // only the tray icon shows; otherwise the tray icon stays hidden until the window is
            // minimized or a user close is cancelled.
            if (_StartInTray)
            {
                _AllowVisible = false;
                notifyIcon1.Visible = true;
            }
            else
            {
                _AllowVisible = true;
                notifyIcon1.Visible = false;
            }

            lblProductName.Text = Application.ProductName;
            lblProductVersion.Text = Application.ProductVersion;

            // Setting Checked raises CheckedChanged when the value changes from the default false.
            // _IsLoading stops chkStartService from showing dialogs, but
            // ChkRunOnStartup_CheckedChanged has no such guard and calls SetStartup with the value
            // just read.
            chkRunAsService.Checked = Properties.Settings.Default.RunAsService;
            chkStartService.Checked = Properties.Settings.Default.RunInteractiveServiceOnStart;
            chkShowCommunicationWindows.Checked = Properties.Settings.Default.ShowCommunication;

            chkRunOnStartup.Checked = RunOnStartup.GetStartup();

            // Starts the handler executable as an interactive child process; the communication
            // checkbox is loaded just above, so its saved value is passed on.
            if (Properties.Settings.Default.RunInteractiveServiceOnStart)
            {
                StartServiceAsInteractive();
            }
        }

        /// <summary>
        /// Runs after the constructor has finished, so the watchers exist only for a form that
        /// actually goes on to load.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e)
        {
            Text = Application.ProductName + " " + Application.ProductVersion;
            lblLocalPrinters.Text = "Local printer for Windows user " + Environment.UserName + ". Your AlveZa Direct Print service may see other printers depending on the service user.";

            CreateConfigurationWatcher();
            CreateStatusWatcher();
        }

        /// <summary>
        /// Handles the custom message that another launched instance sends, passing WParam as the
        /// package id to GrabLauncherPackage. That message is consumed and never forwarded, and a
        /// failed import shows an error box. Every other message goes to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_ALVEZA_DIRECT_PRINT_UI)
            {
                try
                {
                    Cursor = Cursors.WaitCursor;

                    GrabLauncherPackage(m.WParam);
                }
                catch (Exception e)
                {
                    // The cursor is reset before the error box, so the box does not appear under a
                    // wait cursor; the finally block resets it again on the success path.
                    Cursor = Cursors.Default;
                    MessageBox.Show(this, "Error importing configuration.\n\n" + ExceptionHelper.ExtractMessage(e), "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Hide followed by OpenFromTray enables visibility and restores the form, and
        /// ActivateWindow brings it to the front before the arguments are processed, so any
        /// confirmation box appears over a visible window. The return value is ignored here, so
        /// /SILENT only suppresses the message boxes and never causes an exit.
        /// </summary>
        internal void GrabLauncherPackage(IntPtr id)
        {
            var package = SingleInstanceApp.GetLauncherPackage(id);

            Hide();
            OpenFromTray();
            ActivateWindow();
            ProcessCommandLine(package.args);
        }

        /// <summary>
        /// Switches are matched without regard to case, through ToUpper. Any other argument is
        /// taken as a file only if it ends with ".fornavprintconfig" (case-sensitive) and exists;
        /// all other arguments are dropped without a message. Example: "/tray
        /// C:\x.fornavprintconfig" sets _StartInTray, imports the file and then deletes it, because
        /// /KEEP is absent. The return value is the final silent flag, which the constructor treats
        /// as a request to exit.
        /// </summary>
        public bool ProcessCommandLine(string[] args)
        {
            bool silent = false;
            bool remove = false;
            bool keep = false;

            var files = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                var cmd = args[i].ToUpper();
                switch (cmd)
                {
                    case "/TRAY":
                        _StartInTray = true;
                        break;
                    case "/SILENT":
                        silent = true;
                        break;
                    case "/REMOVE":
                        remove = true;
                        break;
                    case "/KEEP":
                        keep = true;
                        break;
                    default:
                        var file = args[i];
                        if (file.EndsWith(".fornavprintconfig") && File.Exists(file))
                        {
                            files.Add(file);
                        }
                        break;
                }
            }

            // A process that is not user-interactive, such as one started under the service
            // control manager, can show no message box, so it is always treated as silent. Mono
            // reports every process as not interactive; there an X display counts as interactive.
            silent = silent || !(Environment.UserInteractive || Environment.GetEnvironmentVariable("DISPLAY") != null);

            if (files.Count > 0)
            {
                // /KEEP leaves the imported files on disk, and /REMOVE makes every listed file
                // remove its environment instead of saving it.
                var deleteFilesAfterImport = !keep;
                Import(files, deleteFilesAfterImport, remove);
                // tabControl1 is still null when this runs from the constructor, before
                // InitializeComponent.
                if (tabControl1 != null)
                {
                    tabControl1.SelectedTab = tabEnvironments;
                }

                // One message covers the whole batch of files, not each file separately.
                if (!silent)
                {
                    if (remove)
                    {
                        MessageBox.Show(this, "Your configuration was removed.", "Configuration Removed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(this, "Your configuration was imported. The service will connect to this environment automatically. It may take a minute to connect.", "Configuration Imported", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            return silent;
        }

        /// <summary>
        /// Setting TopMost briefly lifts the window to the top of the z-order before Activate gives
        /// it focus.
        /// </summary>
        private void ActivateWindow()
        {
            TopMost = true;
            TopMost = false;
            Activate();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The timer is stopped for the length of the tick, so a slow update or an open message box
        /// cannot start a second tick; finally restarts it. RefreshEnvironments already repaints
        /// the status, so the later status branch mainly handles changes to status files alone. An
        /// IOException is ignored and the next tick tries again, except that _ConfigurationChanged
        /// has already been cleared by that point.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                timer1.Stop();
                UpdateEnvironmentRunningStatus();
                if (_ConfigurationChanged)
                {
                    // Cleared before the reload, so a watcher event that arrives during the reload
                    // sets it again and causes another reload on a later tick.
                    _ConfigurationChanged = false;
                    _ServiceConfig = new ServiceConfig("Direct Print - UI");
                    RefreshEnvironments();
                }
                if (_StatusChanged)
                {
                    UpdateEnvironmentStatus();
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Problem in timer event.\n\n" + ExceptionHelper.ExtractMessage(ex), "Timer event", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                timer1.Start();
            }
        }

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The close goes through when Ctrl is held, after the tray Exit item, or for any
            // reason other than a user close, such as Windows shutdown or Application.Exit.
            // Otherwise the close is cancelled and the window is minimized, which FrmMain_Resize
            // turns into hiding to the tray.
            if (ModifierKeys == Keys.Control || _AllowClose || e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }

            WindowState = FormWindowState.Minimized;
            e.Cancel = true;
            notifyIcon1.Visible = true;
        }

        /// <summary>
        /// Shown fires only when the form is first displayed, so with /TRAY the printer and
        /// environment lists, and the clearing of _IsLoading, wait until OpenFromTray shows the
        /// form.
        /// </summary>
        private void FrmMain_Shown(object sender, EventArgs e)
        {
            ListPrinters();

            _ServiceConfig.LoadAllEnvironments();
            RefreshEnvironments();
            _IsLoading = false;
        }

        string GetPrinterSettings()
        {
            return PrinterProfiles.GetSettings(this);
        }

        /// <summary>
        /// An interactive start always ignores the run-as-service checkbox and keeps its messages
        /// enabled.
        /// </summary>
        private void StartServiceAsInteractive()
        {
            StartService(false, chkShowCommunicationWindows.Checked, false);
        }

        /// <summary>
        /// The checkbox states are saved only here, when the form really closes; hiding to the tray
        /// writes nothing.
        /// </summary>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            Properties.Settings.Default.RunAsService = chkRunAsService.Checked;
            Properties.Settings.Default.RunInteractiveServiceOnStart = chkStartService.Checked;
            Properties.Settings.Default.ShowCommunication = chkShowCommunicationWindows.Checked;
            Properties.Settings.Default.Save();
        }

        private void ChkRunOnStartup_CheckedChanged(object sender, EventArgs e)
        {
            // Takes effect at once, unlike the other checkboxes, which are saved only when the
            // form closes.
            RunOnStartup.SetStartup(chkRunOnStartup.Checked);
        }

        private void FrmMain_Resize(object sender, EventArgs e)
        {
            // A minimized form is removed from view and the tray icon shown; OpenFromTray reverses
            // both steps.
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                notifyIcon1.Visible = true;
            }
        }

        private void btnRefreshPrinters_Click(object sender, EventArgs e)
        {
            ListPrinters();
        }

        private void authenticationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetAuthentication();
        }

        private void Import(string fileName, bool deleteAfterImport, bool remove)
        {
            // Wraps the single file in a list so that both overloads go through ImportInternal.
            var list = new List<string>();
            list.Add(fileName);
            Import(list, deleteAfterImport, remove);
        }

        private void Import(List<string> fileNames, bool deleteAfterImport, bool remove)
        {
            foreach (var fileName in fileNames)
            {
                ImportInternal(fileName, deleteAfterImport, remove);
            }
        }

        /// <summary>
        /// The extension and existence check is repeated because files chosen in the dialog never
        /// pass through ProcessCommandLine's filter; files that fail it are skipped without a
        /// message. The file is deleted only after the save or remove has returned, so an exception
        /// from Import, SaveConfiguration or RemoveConfiguration leaves it on disk.
        /// </summary>
        private void ImportInternal(string fileName, bool deleteAfterImport, bool remove)
        {
            if (fileName.EndsWith(".fornavprintconfig") && File.Exists(fileName))
            {
                // Nothing here refreshes the list directly; lvEnvironments is reloaded only when
                // the configuration watcher sees a change to a .json file.
                var config = ServiceConfig.EnvironmentConfiguration.Import(fileName);
                if (remove)
                {
                    config.RemoveConfiguration();
                }
                else
                {
                    config.SaveConfiguration();
                }

                if (deleteAfterImport)
                {
                    FileHelper.TryDelete(fileName);
                }
            }
        }

        private void btnLoadEnvironment_Click(object sender, EventArgs e)
        {
            // The initial folder is the last folder used or, if none is stored, a shell folder
            // path read from the current user's registry; a path that does not exist leaves the
            // dialog's default in place.
            var path = Properties.Settings.Default.LastConfigFolder;
            if (string.IsNullOrEmpty(path))
            {
                // The empty default is returned when the value is missing, and Directory.Exists
                // below rejects it.
                path = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", string.Empty).ToString();
            }
            if (Directory.Exists(path))
            {
                openFileDialog1.InitialDirectory = path;
            }
            openFileDialog1.Filter = "Direct Print Configuration (*.fornavprintconfig)|*.fornavprintconfig";
            openFileDialog1.Title = "Add Configurations";
            openFileDialog1.CheckFileExists = true;
            // RestoreDirectory makes the dialog put back the process's current directory when it
            // closes.
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.Multiselect = true;
            // Clearing this stops the designer's default text "openFileDialog1" from appearing in
            // the name box.
            openFileDialog1.FileName = string.Empty;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The folder of the first chosen file is remembered; if reading it throws,
                    // null is stored, and the next click treats null as empty.
                    if (openFileDialog1.FileNames.Length > 0)
                    {
                        path = Path.GetDirectoryName(openFileDialog1.FileNames[0]);
                    }
                }
                catch
                {
                    path = null;
                }
                Properties.Settings.Default.LastConfigFolder = path;
                Properties.Settings.Default.Save();

                foreach (var fileName in openFileDialog1.FileNames)
                {
                    // Files picked here are always kept on disk, always saved rather than removed,
                    // and no confirmation is shown.
                    Import(fileName, false, false);
                }
            }
        }

        private void RemoveEnvironment()
        {
            try
            {
                // MultiSelect is off, so the first selected item is the only one; of the
                // Yes/No/Cancel answers only Yes removes the environment, and the list is not
                // refreshed directly here.
                var items = lvEnvironments.SelectedItems;
                if (items.Count > 0)
                {
                    var config = ((ListItemTag)items[0].Tag).Configuration;
                    if (MessageBox.Show(this, "Do you want to remove the connection to " + config.EnvironmentName + " on " + config.AadTenantId + "?", "Remove Connection", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        ServiceConfig.EnvironmentConfiguration.Remove(config);
                    }
                }
                else
                {
                    MessageBox.Show(this, "Please select an environment in the list first.", "Select Environment", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Problem occurred when removing the environment.\n\n" + ExceptionHelper.ExtractMessage(ex), "Remove Environment", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void RefreshEnvironments()
        {
            // The columns are rebuilt on every refresh. UpdateEnvironmentStatus reads sub-items 1
            // (environment) and 2 (tenant) and writes sub-item 5 (status) by index, so any added
            // or reordered column must keep those positions.
            lvEnvironments.View = View.Details;

            lvEnvironments.Columns.Clear();
            lvEnvironments.Columns.Add("Service");
            lvEnvironments.Columns.Add("Environment");
            lvEnvironments.Columns.Add("Tenant");
            lvEnvironments.Columns.Add("Key Description");
            lvEnvironments.Columns.Add("Authentication");
            lvEnvironments.Columns.Add("Status");

            lvEnvironments.MultiSelect = false;
            lvEnvironments.FullRowSelect = true;

            ListEnvironments();
            ResizeEnvironmentColumns();

            UpdateEnvironmentStatus();
        }

        private void ListEnvironments()
        {
            lvEnvironments.Items.Clear();

            foreach (var ec in _ServiceConfig.EnvironmentConfigurations)
            {
                // Each row carries its configuration in a ListItemTag, which SetAuthentication,
                // RemoveEnvironment and OpenPrintQueue read back. The status cell starts empty and
                // the tag's status stays null until UpdateEnvironmentStatus runs.
                var item = lvEnvironments.Items.Add(ec.ServiceName);
                item.SubItems.Add(ec.EnvironmentName);
                item.SubItems.Add(ec.AadTenantId);
                item.SubItems.Add(ec.Description);
                item.SubItems.Add(ec.Authentication.ToString());
                item.SubItems.Add(string.Empty);
                item.Tag = new ListItemTag(ec, null);
                // Without this setting, sub-items would take the row's style and the status cell
                // could not show its own background color.
                item.UseItemStyleForSubItems = false;
            }

            if (lvEnvironments.Items.Count > 0)
            {
                // Selecting the first row raises SelectedIndexChanged, which fills the extended
                // status box for that row.
                lvEnvironments.Items[0].Selected = true;
            }
        }

        private void SetAuthentication()
        {
            var items = lvEnvironments.SelectedItems;
            if (items.Count > 0)
            {
                // FrmAuth is shown modally for the selected configuration, and the list is not
                // refreshed afterwards.
                var config = ((ListItemTag)items[0].Tag).Configuration;

                var auth = new FrmAuth();
                auth.Config = config;
                auth.ShowDialog();
            }
            else
            {
                MessageBox.Show(this, "Please select an environment in the list first.", "Select Environment", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void UpdateEnvironmentStatus()
        {
            // Runs only while the form is visible; when the form is hidden, _StatusChanged stays
            // true so the timer paints the status once the form can be seen.
            if (Visible)
            {
                // Cleared before the loop, so a watcher event during the loop sets it again.
                _StatusChanged = false;

                foreach (ListViewItem item in lvEnvironments.Items)
                {
                    var environmentName = item.SubItems[1].Text;
                    var tenantId = item.SubItems[2].Text;
                    var serviceName = item.Text;

                    // The status is looked up from the text in the row, not from the tag, using
                    // tenant, environment and service name.
                    var status = HandlerStatus.GetStatus(tenantId, environmentName, serviceName);

                    Color color;

                    // A null status is handled as Undefined. Example: a Green status paints the
                    // cell LightGreen and shows its Message, while an unknown or null status
                    // leaves the cell transparent with empty text.
                    switch (status == null ? HandlerStatus.HandlerStatusType.Undefined : status.StatusType)
                    {
                        case HandlerStatus.HandlerStatusType.Red:
                            color = Color.PaleVioletRed;
                            break;
                        case HandlerStatus.HandlerStatusType.Green:
                            color = Color.LightGreen;
                            break;
                        case HandlerStatus.HandlerStatusType.Yellow:
                            color = Color.LightYellow;
                            break;
                        default:
                            color = Color.Transparent;
                            break;
                    }

                    item.SubItems[5].Text = (status == null) ? null : status.Message;
                    item.SubItems[5].BackColor = color;
                    ((ListItemTag)item.Tag).Status = status;
                }

                UpdateExtendedEnvironmentStatus();
            }
            else
            {
                _StatusChanged = true;
            }
        }

        private void lvEnvironments_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateExtendedEnvironmentStatus();
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RemoveEnvironment();
        }

        private void openPrintQueueToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenPrintQueue();
        }

        private void UpdateExtendedEnvironmentStatus()
        {
            // Acts only when exactly one row is selected and its status is known; otherwise the
            // box keeps whatever it showed before. The text is the status time in 24-hour format,
            // the extended information, and the client URL with ":48900" replaced by ":8080". A
            // null WebUrl gives an empty URL.
            if (lvEnvironments.SelectedItems.Count == 1)
            {
                var tag = lvEnvironments.SelectedItems[0].Tag as ListItemTag;
                if (tag != null && tag.Status != null)
                {
                    if (string.IsNullOrEmpty(tag.Status.ExtendedInformation))
                    {
                        txtExtendedInformation.Text = string.Empty;
                    }
                    else
                    {
                        txtExtendedInformation.Text = tag.Status.Time.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                                                      tag.Status.ExtendedInformation + Environment.NewLine +
                                                      "Client URL: " + (tag.Configuration.WebUrl ?? string.Empty).Replace(":48900", ":8080");
                    }
                }
            }
        }

        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Opens the log file named in the selected row's status with its associated program.
            // Nothing happens, without any message, if no single row is selected, the status is
            // unknown, or the file does not exist.
            if (lvEnvironments.SelectedItems.Count == 1)
            {
                var tag = lvEnvironments.SelectedItems[0].Tag as ListItemTag;
                if (tag != null && tag.Status != null)
                {
                    if (!string.IsNullOrEmpty(tag.Status.LogFile) && File.Exists(tag.Status.LogFile))
                    {
                        Process.Start(tag.Status.LogFile);
                    }
                }
            }
        }

        private void ResizeEnvironmentColumns()
        {
            var rc = lvEnvironments.ClientRectangle;
            foreach (ColumnHeader ch in lvEnvironments.Columns)
            {
                // The width is split evenly by integer division; for example, a client width of
                // 664 across 6 columns gives 110 each and leaves 4 pixels unused.
                ch.Width = rc.Width / lvEnvironments.Columns.Count;
            }
        }

        /// <summary>
        /// Posts the message as JSON of the form {"analyze": message} to a fixed help endpoint and
        /// blocks on .Result. On a non-success code it shows the status, reason and response body,
        /// then returns. On success it reads "id" from the JSON reply and opens the same endpoint
        /// with "?id=" appended through the shell. Any exception is rethrown, wrapped in one that
        /// mentions the Internet connection, with the original as the inner exception.
        /// </summary>
        private static void SendForHelp(string message)
        {
            try
            {
                var httpClient = new System.Net.Http.HttpClient();
                var uri = "https://www.printhelp.example/ext/help/analyze.php";
                var content = new System.Net.Http.StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { analyze = message }),
                    Encoding.UTF8,
                    "application/json");
                var result = httpClient.PostAsync(uri, content).Result;
                var resultContent = result.Content.ReadAsStringAsync().Result;
                if (!result.IsSuccessStatusCode)
                {
                    MessageBox.Show(string.Format("Unable to get help!\n\nStatus Code {0} {1}\nResponse: {2}", (int)result.StatusCode, result.ReasonPhrase, resultContent), "Get Help", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string id = ((dynamic)Newtonsoft.Json.JsonConvert.DeserializeObject(resultContent)).id;
                Process.Start(uri + "?id=" + id);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to show help. There may be a problem with your Internet connection.", ex);
            }
        }

        private void GetStatusHelp()
        {
            // The report holds the program name and version, the text currently in the extended
            // status box, and the count and values of all environment variables.
            var builder = new StringBuilder();

            builder.AppendLine("PROGRAM INFORMATION");
            builder.AppendLine("Program: " + Application.ProductName);
            builder.AppendLine(string.Format("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version));
            builder.AppendLine();
            builder.AppendLine();

            builder.AppendLine("STATUS");
            builder.AppendLine(txtExtendedInformation.Text);
            builder.AppendLine();
            builder.AppendLine();

            builder.AppendLine("ENVIRONMENT VARIABLES");
            builder.AppendLine(string.Format("Environment variables: {0}", Environment.GetEnvironmentVariables().Count));
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                builder.AppendLine(string.Format("  {0}={1}", entry.Key.ToString(), entry.Value.ToString()));
            }
            builder.AppendLine();
            builder.AppendLine();

            SendForHelp(builder.ToString());
        }

        private void lnkGetStatusHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // A failure is shown as a warning; ExceptionHelper.ShowError receives the
                // wrapper's message together with the original exception.
                GetStatusHelp();
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(this, ex.Message, Application.ProductName, MessageBoxIcon.Warning, ex.InnerException);
            }
        }

        private void lvPrinters_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // HitTest finds the printer under the cursor, so a double click on empty space does
            // nothing.
            var item = lvPrinters.HitTest(e.X, e.Y).Item;
            if (item != null)
            {
                var printerName = item.Text;
                OpenPrintQueue(printerName);
            }
        }

        private void btnOpenPrintQueue_Click(object sender, EventArgs e)
        {
            if (lvPrinters.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select a printer in the list.", "Open Print Queue", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // One queue window is opened for each selected printer.
                foreach (ListViewItem item in lvPrinters.SelectedItems)
                {
                    var printerName = item.Text;
                    OpenPrintQueue(printerName);
                }
            }
        }

        private void OpenPrintQueue(string printerName)
        {
            if (!string.IsNullOrEmpty(printerName))
            {
                // The FileName set on the next line replaces the name given to this constructor.
                ProcessStartInfo si = new ProcessStartInfo(printerName);

                si.FileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
                // Runs rundll32 from the system directory and asks printui to open the queue
                // window (/o) for the named printer (/n); the name is encoded by
                // CommandLine.EncodeParameterArgument. A failure to start is ignored without a
                // message.
                si.Arguments = "printui.dll,PrintUIEntry /o /n " + CommandLine.EncodeParameterArgument(printerName, true);
                si.UseShellExecute = false;
                si.WindowStyle = ProcessWindowStyle.Hidden;

                try
                {
                    Process.Start(si);
                }
                catch
                {
                }
            }
        }

        private void OpenPrintQueue()
        {
            var items = lvEnvironments.SelectedItems;
            if (items.Count > 0)
            {
                // The address is the environment's WebUrl when one is set; otherwise it is the
                // public web client address built from tenant id and environment name. In both
                // cases "?page=6189102" is appended and the result is opened through the shell.
                var config = ((ListItemTag)items[0].Tag).Configuration;

                Process.Start(
                    (string.IsNullOrEmpty(config.WebUrl) ? @"https://businesscentral.dynamics.com/" + config.AadTenantId + "/" + config.EnvironmentName : config.WebUrl) + "?page=6189102"
                );
            }
            else
            {
                MessageBox.Show(this, "Please select an environment in the list first.", "Select Environment", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BtnCopyPrinterList_Click(object sender, EventArgs e)
        {
            if (lvPrinters.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select a printer in the list.", "Copy to Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The selected names are joined with line breaks and no trailing break; for
                // example, selecting "A" and "B" gives "A" + NewLine + "B".
                var builder = new StringBuilder();
                foreach (ListViewItem item in lvPrinters.SelectedItems)
				{
                    if (builder.Length > 0)
    		        {
                        builder.AppendLine();
                    }
                    builder.Append(item.Text);
                }

                // The clipboard is emptied before the new text is placed on it.
                Clipboard.Clear();
                Clipboard.SetText(builder.ToString());

                MessageBox.Show(this, "The selected printer names are now on the clipboard.", "Copy to Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ListPrinters()
        {
            try
            {
                UseWaitCursor = true;
                // DoEvents lets the wait cursor paint before the printer query, which may be slow.
                Application.DoEvents();

                lvPrinters.Columns.Clear();
                lvPrinters.Columns.Add("Name");

                lvPrinters.Items.Clear();
                var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters;
                // A SortedDictionary with the default string comparer orders the names. A
                // duplicate name would make Add throw, and that exception lands in the catch below
                // with the spooler hint.
                var printers = new SortedDictionary<string, string>();
                foreach (string printer in installedPrinters)
                {
                    printers.Add(printer, printer);
                }
                foreach (var printer in printers.Values)
                {
                    // Every printer gets image 0 of ilLargeIcons.
                    lvPrinters.Items.Add(printer, 0);
                }
                // A width of -1 sizes the column to fit its longest item.
                lvPrinters.Columns[0].Width = -1;

                UseWaitCursor = false;
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error getting a list of installed printers:\n\n" + ex.Message + "\n\nPlease check that the Printer Spooler service is running.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Clears the wait cursor on the error path too.
                this.UseWaitCursor = false;
            }
        }

        private void BtnStopService_Click(object sender, EventArgs e)
        {
            StopService();
        }

        private void BtnStartService_Click(object sender, EventArgs e)
        {
            // Records StartService = true before starting; StopService records false. The start
            // mode follows the live run-as-service checkbox.
            Properties.Settings.Default.StartService = true;
            Properties.Settings.Default.Save();
            StartService();
        }

        private void UpdateEnvironmentRunningStatus()
        {
            // Shows "Running as" followed by the context, or "Stopped"; when no status is
            // available the box is emptied.
            var serviceStatus = ServiceCommunicaiton.GetStatus();

            var status = string.Empty;

            if (serviceStatus != null)
            {
                status = serviceStatus.Status == ServiceSemaphore.Status.Running ? string.Format("Running as {0}", serviceStatus.Context) : "Stopped";
            }

            txtStatus.Text = status;
        }

        private void CreateConfigurationWatcher()
        {
            // Only top-level *.json files in the configuration directory are watched. Change,
            // create, delete and rename all just set _ConfigurationChanged, because watcher
            // callbacks run on thread-pool threads and the reload must happen on the UI thread in
            // Timer1_Tick.
            this._ConfigurationWatcher = new FileSystemWatcher(ServiceConfig.EnvironmentConfigurationDirectory.FullName);

            // The broad filter, including LastAccess, can flag a reload even when a file is only
            // read.
            this._ConfigurationWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;

            this._ConfigurationWatcher.Changed += new FileSystemEventHandler(OnConfigurationChanged);
            this._ConfigurationWatcher.Created += new FileSystemEventHandler(OnConfigurationChanged);
            this._ConfigurationWatcher.Deleted += new FileSystemEventHandler(OnConfigurationChanged);
            this._ConfigurationWatcher.Renamed += new RenamedEventHandler(OnConfigurationChanged);

            this._ConfigurationWatcher.Filter = "*.json";
            this._ConfigurationWatcher.IncludeSubdirectories = false;
            // Events are enabled last, after the handlers and filter are in place, so no event
            // arrives while the watcher is only partly set up.
            this._ConfigurationWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigurationChanged(object sender, FileSystemEventArgs e)
        {
            _ConfigurationChanged = true;
        }

        private void CreateStatusWatcher()
        {
            // Same pattern as the configuration watcher, applied to the status *.json files in
            // HandlerStatus.StatusDirectory and setting _StatusChanged.
            this._StatusWatcher = new FileSystemWatcher(HandlerStatus.StatusDirectory.FullName);

            this._StatusWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;

            this._StatusWatcher.Changed += new FileSystemEventHandler(OnStatusChanged);
            this._StatusWatcher.Created += new FileSystemEventHandler(OnStatusChanged);
            this._StatusWatcher.Deleted += new FileSystemEventHandler(OnStatusChanged);
            this._StatusWatcher.Renamed += new RenamedEventHandler(OnStatusChanged);

            this._StatusWatcher.Filter = "*.json";
            this._StatusWatcher.IncludeSubdirectories = false;
            this._StatusWatcher.EnableRaisingEvents = true;
        }

        private void OnStatusChanged(object sender, FileSystemEventArgs e)
        {
            _StatusChanged = true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // While _AllowVisible is false, every request to show the form is turned into a hide.
            if (!_AllowVisible)
            {
                value = false;
                if (!IsHandleCreated)
                {
                    // The handle is still created, so the hidden form's WndProc can receive the
                    // custom message from another instance.
                    CreateHandle();
                }
            }
            base.SetVisibleCore(value);
        }

        private void OpenFromTray()
        {
            // Must be set before Show; otherwise SetVisibleCore would keep the form hidden.
            _AllowVisible = true;
            Show();
            WindowState = FormWindowState.Normal;
            notifyIcon1.Visible = false;
            Activate();
        }

        private void itmOpen_Click(object sender, EventArgs e)
        {
            OpenFromTray();
        }

        private void ItmQuit_Click(object sender, EventArgs e)
        {
            // Lets FrmMain_FormClosing allow the close instead of minimizing to the tray.
            _AllowClose = true;
            Close();
        }

        private void NotifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            OpenFromTray();
        }

        private void chkStartService_CheckedChanged(object sender, EventArgs e)
        {
            // This handler only gives advice and never changes the service itself. When the
            // service does not exist, it warns and stops there.
            if (_IsLoading)
            {
                return;
            }

            var serviceController = new ServiceController("AlveZaDirectPrintService");
            if (serviceController == null || !ServiceHelper.DoesServiceExist())
            {
                MessageBox.Show(this, "Unable to check the status of the service.", "Check Service Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (chkStartService.Checked)
            {
                // For interactive mode, the installed service should be Manual or Disabled and
                // stopped. Example: checking the box while the service is Automatic and Running
                // gives a message with both bullet points and an offer to open the Services
                // console.
                bool startTypeOk = serviceController.StartType == ServiceStartMode.Disabled || serviceController.StartType == ServiceStartMode.Manual;
                if (!startTypeOk || serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    var msg = "If you want to run the AlveZa Direct Print Service in interactive mode, then you should do the following:\n\n";
                    if (!startTypeOk)
                    {
                        msg += "* Change the service startup type to Manual or Disabled. Otherwise, Windows will start it automatically and block you from running it in interactive mode.\n\n";
                    }

                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        msg += "* Stop the service\n\n";
                    }
                    msg += "Do you want to open the service control panel to change this?";

                    if (MessageBox.Show(this, msg, "Change Service Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        ServiceHelper.OpenServices();
                    }
                }

                var status = ServiceCommunicaiton.GetStatus();
                // Refresh re-reads the service state before the final check; when both the Windows
                // service and the handler process are stopped, the user is pointed to the Control
                // tab.
                serviceController.Refresh();
                if (serviceController.Status == ServiceControllerStatus.Stopped && status.Status == ServiceSemaphore.Status.Stopped)
                {
                    MessageBox.Show(this, "You can start the AlveZa Direct Print Service from the Control tab of this dialog.", "Service is stopped");
                }
            }
            else
            {
                // For service mode the reverse applies: the service should be Automatic and
                // running.
                bool startTypeOk = serviceController.StartType == ServiceStartMode.Automatic;
                if (!startTypeOk || serviceController.Status != ServiceControllerStatus.Running)
                {
                    var msg = "If you want to run the service as a Windows service, then you should do the following:\n\n";
                    if (!startTypeOk)
                    {
                        msg += "* Change the service startup type to Automatic or Automatic (Delayed Start). Otherwise, Windows will not start it automatically.\n\n";
                    }

                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        msg += "* Start the service\n\n";
                    }
                    msg += "Do you want to open the service control panel to change this?";

                    if (MessageBox.Show(this, msg, "Change Service Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        ServiceHelper.OpenServices();
                    }
                }
            }
        }

        private FileInfo ServiceExecutable
        {
            get
            {
                if (_ServiceExecutable == null)
                {
                    // The executable is resolved in the same folder as the entry executable;
                    // install, uninstall and interactive start all use it, and its folder is their
                    // working directory.
                    _ServiceExecutable = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "AlveZa.DirectPrintService.exe"));
                }
                return _ServiceExecutable;
            }
        }

        private void InstallAsService()
        {
            Process process;
            try
            {
                // The runas verb asks for elevation, so the install runs with administrator
                // rights.
                process = Process.Start(new ProcessStartInfo
                {
                    FileName = ServiceExecutable.FullName,
                    Arguments = "/INSTALL",
                    WorkingDirectory = ServiceExecutable.DirectoryName,
                    Verb = "runas"
                });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    // The operation was canceled by the user.
                    return;
                }
                else
                {
                    // Win32 errors other than the cancellation are passed on to the caller.
                    throw;
                }
            }

            // A wait of at most 60 s blocks the UI thread. The install runs elevated through
            // runas; a declined prompt returns above without a message.
            if (process.WaitForExit(60000))
            {
                // Exit code 0 counts as success; on a non-zero code or a timeout only a message is
                // shown, and the child process is left running.
                if (process.ExitCode == 0)
                {
                    MessageBox.Show(this, "The service was successfully installed and started.", "Install Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "There was a problem installing the service. Please see the Windows Event Log for more information.", "Install Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                MessageBox.Show(this, "Installing the service timed out. You may find more information in the Windows Event Log.", "Install Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private bool StartAsService
        {
            // Reads the checkbox live, so StartService follows its current state rather than the
            // saved setting.
            get { return chkRunAsService.Checked; }
        }

        private void btnInstallService_Click(object sender, EventArgs e)
        {
            InstallAsService();
        }

        private void BtnUninstallService_Click(object sender, EventArgs e)
        {
            Process process;
            try
            {
                // Mirrors InstallAsService with /UNINSTALL: an elevated run, a wait of up to 60 s
                // on the UI thread, exit code 0 as success, and a silent return when the user
                // declines elevation.
                process = Process.Start(new ProcessStartInfo
                {
                    FileName = ServiceExecutable.FullName,
                    Arguments = "/UNINSTALL",
                    WorkingDirectory = ServiceExecutable.DirectoryName,
                    Verb = "runas"
                });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    // The operation was canceled by the user.
                    return;
                }
                else
                {
                    throw;
                }
            }

            if (process.WaitForExit(60000))
            {
                if (process.ExitCode == 0)
                {
                    MessageBox.Show(this, "The service was successfully uninstalled.", "Uninstall Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "There was a problem uninstalling the service. Please see the Windows Event Log for more information.", "Uninstall Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                MessageBox.Show(this, "Uninstalling timed out. You may find more information in the Windows Event Log.", "Uninstall Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BtnServices_Click(object sender, EventArgs e)
        {
            ServiceHelper.OpenServices();
        }

        private void StopService()
        {
            // StartService = false is recorded even when nothing turns out to be running.
            Properties.Settings.Default.StartService = false;
            Properties.Settings.Default.Save();

            // The semaphore status decides the path: not running gives a warning, the service
            // context is stopped through an elevated "net stop", and any other context is
            // signalled through ServiceCommunicaiton.
            var status = ServiceSemaphore.GetStatus();
            if (status.Status != ServiceSemaphore.Status.Running)
            {
                MessageBox.Show("The process is not running.", "Stop Process", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (status.Context == ServiceSemaphore.ContextValue.Service)
            {
                if (!ServiceHelper.DoesServiceExist())
                {
                    MessageBox.Show(this, "The service is not installed.", "Check Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var serviceControl = new ServiceController("AlveZaDirectPrintService");
                ServiceControllerPermission controllerPermission = new ServiceControllerPermission(ServiceControllerPermissionAccess.Control, Environment.MachineName, "AlveZaDirectPrintService");
                controllerPermission.Demand();

                // "net stop" runs only when the controller reports Running; in any other state,
                // and on a timeout, no message is shown.
                if (serviceControl.Status == ServiceControllerStatus.Running)
                {
                    var startInfo = new ProcessStartInfo();
                    startInfo.FileName = Path.Combine(Environment.SystemDirectory, "net.exe");
                    startInfo.Arguments = "stop AlveZaDirectPrintService";
                    startInfo.Verb = "runas";

                    Process process;
                    try
                    {
                        process = Process.Start(startInfo);
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        if (ex.NativeErrorCode == 1223)
                        {
                            // The operation was canceled by the user.
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    if (process.WaitForExit(60000))
                    {
                        if (process.ExitCode == 0)
                        {
                            MessageBox.Show(this, "The service was successfully stopped.", "Stop Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show(this, "There was a problem stopping the service. Please see the Windows Event Log for more information.", "Stop Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
            else
            {
                // Stop the process running interactively
                ServiceCommunicaiton.SignalServiceStop(true);
            }
        }

        private void StartService()
        {
            // Messages are enabled, and both flags are read from the live checkboxes.
            StartService(false, chkShowCommunicationWindows.Checked, StartAsService);
        }

        private void StartService(bool hideMessages, bool showCommunicationWindows, bool startAsService)
        {
            // Any status other than Stopped blocks the start, and unless hideMessages is set the
            // warning names the current context; hideMessages has no effect on any other message.
            var status = ServiceSemaphore.GetStatus();
            if (status.Status != ServiceSemaphore.Status.Stopped)
            {
                if (!hideMessages)
                {
                    var info = ServiceCommunicaiton.GetStatus();
                    MessageBox.Show($"The process for handling direct print jobs is already running as {info.Context}. " +
                                    "You must stop it first if you want to restart it.", "Direct Print Process is running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            if (startAsService)
            {
                if (!ServiceHelper.DoesServiceExist())
                {
                    if (MessageBox.Show(this, "The direct print service is not installed.\n\nDo you want to install the service?", "Install Service", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        InstallAsService();
                    }

                    // Checked again after the offer, because the user may have declined the
                    // install or the install may have failed.
                    if (!ServiceHelper.DoesServiceExist())
                    {
                        // The service is not installed
                        return;
                    }
                }

                // Start the service if needed
                var serviceControl = new ServiceController("AlveZaDirectPrintService");
                ServiceControllerPermission controllerPermission = new ServiceControllerPermission(ServiceControllerPermissionAccess.Control, Environment.MachineName, "AlveZaDirectPrintService");
                controllerPermission.Demand();

                // The service is started only when the controller reports Stopped; in any other
                // state, and on a timeout, nothing is shown.
                if (serviceControl.Status == ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        var startInfo = new ProcessStartInfo();
                        startInfo.FileName = Path.Combine(Environment.SystemDirectory, "net.exe");
                        startInfo.Arguments = "start AlveZaDirectPrintService";
                        startInfo.Verb = "runas";

                        var process = Process.Start(startInfo);
                        if (process.WaitForExit(60000))
                        {
                            if (process.ExitCode == 0)
                            {
                                MessageBox.Show(this, "The service was successfully started.", "Start Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                MessageBox.Show(this, "There was a problem starting the service. Please see the Windows Event Log for more information.", "Start Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        if (ex.NativeErrorCode == 1223)
                        {
                            // The operation was canceled by the user.
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = ServiceExecutable.FullName;
                // Example: with a process id of 4242 and communication windows turned on, the
                // arguments are "/RUN /PARENT 4242 /VISIBLE".
                startInfo.Arguments = string.Format("/RUN /PARENT {0}", Process.GetCurrentProcess().Id) + (showCommunicationWindows ? " /VISIBLE" : "");
                startInfo.WorkingDirectory = ServiceExecutable.DirectoryName;
                _ServiceProcess = Process.Start(startInfo);
            }
        }

        private void btnLogFolder_Click(object sender, EventArgs e)
        {
            // The log folder opens in the shell's file browser.
            Process.Start(HandlerLog.LogFolder.FullName);
        }

        private void btnLog_Click(object sender, EventArgs e)
        {
            // Event Viewer is passed the /c: argument with the log name.
            Process.Start("eventvwr.exe", "/c:AlveZa");
        }

        /// <summary>
        /// State kept per row of lvEnvironments: Configuration is set when the row is built, while
        /// Status is replaced on each UpdateEnvironmentStatus and stays null until the first one.
        /// </summary>
        class ListItemTag
        {
            public ServiceConfig.EnvironmentConfiguration Configuration { get; set; }
            public HandlerStatus.Status Status { get; set; }

            public ListItemTag(ServiceConfig.EnvironmentConfiguration configuration, HandlerStatus.Status status)
            {
                this.Configuration = configuration;
                this.Status = status;
            }
        }

        enum ColumnScaleMode
        {
            Equal,
            Proportional
        }

    }
}
