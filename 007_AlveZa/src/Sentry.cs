/*
 * Runs a tray-resident agent that prints job files one at a time. The command-line job, and
 * *.fornavprint files later created in or renamed into the same directory, go into a locked queue,
 * and each enqueue releases a one-slot semaphore. One background thread waits on that semaphore
 * and drains the queue through ProcessFile, which captures each file and shows a MainForm for it
 * or for each entry of a zip. That thread also sets the stop flag, which the UI-thread idle timer
 * turns into closing the form.
 */
using DirectPrintUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace AlveZa
{
    public class Sentry : Form
    {
        private ContextMenuStrip _TrayMenu;
        private System.Windows.Forms.Timer _IdleTimer;
        private DateTime _LastActivityTime;
        /// <summary>
        /// Holds FileInfo objects, and every access goes through _QueueLock because watcher
        /// callbacks enqueue from thread-pool threads while the processing thread dequeues.
        /// </summary>
        private Queue _PrintJobQueue = new Queue();
        private object _QueueLock = new object();
        private FileSystemWatcher _Watcher;
        private FileInfo _FirstJobFile;
        private bool _IsProcessingQueue;
        /// <summary>
        /// The maximum count is 1, so a release while a signal is pending throws
        /// SemaphoreFullException, which EnqueueJob swallows; a burst of enqueues collapses into
        /// one wake-up, and the drain loop then takes every queued file.
        /// </summary>
        private static SemaphoreSlim _Semaphore;
        private Thread _ProcessingThread;
        /// <summary>
        /// Set by the processing thread or ExitApplication and polled by both loops and the idle
        /// timer; nothing resets it to false.
        /// </summary>
        private bool _ShouldExit;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon;

        public Sentry(FileInfo jobFile)
        {
            _FirstJobFile = jobFile;

            // Create semaphore with 1 unit available
            _Semaphore = new SemaphoreSlim(1, 1);

            // Must run before InitializeTrayIcon, because notifyIcon is created here.
            InitializeComponent();
            var ico = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.Icon = ico;
            InitializeTrayIcon(ico);
        }

        private void Sentry_Load(object sender, EventArgs e)
        {
            // Mono raises Load a second time for a form hidden in its own Load; start only once.
            if (_ProcessingThread != null)
                return;

            MinimizeToTray();
            InitializeIdleTimer();
            InitializeWatcher();

            // Queue the first file
            EnqueueJob(_FirstJobFile);

            // Only ONE background thread
            _ProcessingThread = new Thread(ProcessQueueLoop)
            {
                IsBackground = true,
                Name = "Print Queue Processor"
            };
            // The semaphore starts with its one slot free, so the first Wait returns at once, even
            // though the Release in EnqueueJob overflowed and was ignored.
            _ProcessingThread.Start();
        }

        private void ProcessQueueLoop()
        {
            var config = Configuration.Instance;
            // Backslashes are replaced because a mutex name may not contain them after the Global\
            // namespace prefix, e.g. C:\Print\Jobs gives
            // Global\AlveZaDirectPrintClient_Mutex_C:_Print_Jobs.
            string mutexName = "Global\\AlveZaDirectPrintClient_Mutex_" + _FirstJobFile.DirectoryName.Replace("\\", "_");

            Mutex mutex = null;

            while (!_ShouldExit)
            {
                try
                {

                    bool gotLock = false;

                    bool createdNew;
                    // A new handle is opened on each pass; createdNew is false when another
                    // process already has a mutex of this name open, and this loop then stops.
                    mutex = new Mutex(false, mutexName, out createdNew);
                    if (!createdNew)
                        _ShouldExit = true;

                    // Wait up to 10 seconds for the lock
                    if (!_ShouldExit && _Semaphore.Wait(10000))
                    {
                        gotLock = true;
                    }

                    if (mutex != null)
                    {
                        mutex.Close();
                        mutex.Dispose();
                        mutex = null;
                    }

                    if (gotLock)
                    {
                        try
                        {
                            ProcessQueue();
                        }
                        catch
                        {
                        }
                    }

                    // Exit if idle timeout
                    if (!_ShouldExit)
                    {
                        // && binds tighter than ||, so with IdleTimeOut 300 the loop stops 300 s
                        // or more after the last job, and IdleTimeOut 0 disables the idle stop.
                        // StayInMemory false stops the loop after the first pass in any case.
                        if ((DateTime.Now - _LastActivityTime).TotalSeconds >= config.IdleTimeOut && config.IdleTimeOut > 0 ||
                            !config.StayInMemory)
                        {
                            _ShouldExit = true;
                        }
                    }
                }
                catch
                {
                    // Stop the background loop on an unexpected error, e.g. the mutex cannot be opened
                    _ShouldExit = true;
                    continue;
                }
                finally
                {
                    if (mutex != null)
                    {
                        mutex.Close();
                        mutex.Dispose();
                        mutex = null;
                    }
                }
            }
        }

        private void EnqueueJob(FileInfo jobFile)
        {
            // Add to queue
            lock (_QueueLock)
            {
                if (!_PrintJobQueue.Contains(jobFile))
                    _PrintJobQueue.Enqueue(jobFile);
            }

            // Signal that a job is available
            try
            {
                _Semaphore.Release();
            }
            catch
            {

            }
        }

        private void ProcessQueue()
        {
            lock (_QueueLock)
            {
                // The flag blocks a second drain from starting and tells IdleTimer_Tick to skip
                // its check while jobs run.
                if (_IsProcessingQueue)
                    return;
                _IsProcessingQueue = true;
            }

            // Drain the entire queue
            while (!_ShouldExit)
            {
                FileInfo jobFile = null;

                lock (_QueueLock)
                {
                    if (_PrintJobQueue.Count == 0)
                    {
                        _IsProcessingQueue = false;
                        break;
                    }
                    jobFile = (FileInfo)_PrintJobQueue.Dequeue();
                }

                // Files that are already gone are skipped without touching the idle clock, and
                // each processed file restarts the idle timeout.
                if (jobFile != null && jobFile.Exists)
                {
                    ProcessFile(jobFile);
                    ResetIdleTimeout();
                }
            }
        }

        private void InitializeWatcher()
        {
            // Only the first job's directory is watched; the filter limits both the Created and
            // the Renamed events to .fornavprint names.
            _Watcher = new FileSystemWatcher(_FirstJobFile.Directory.FullName, "*.fornavprint");
            _Watcher.EnableRaisingEvents = true;
            _Watcher.Renamed += WatcherEvent;
            _Watcher.Created += WatcherEvent;
        }

        private void WatcherEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Errors are swallowed because an exception escaping on the watcher's thread-pool
                // thread would end the process.
                EnqueueJob(new FileInfo(e.FullPath));
            }
            catch
            {

            }
        }

        private void InitializeTrayIcon(Icon ico)
        {
            notifyIcon.Icon = ico;
            notifyIcon.Text = "ALVEZA Direct Print Client - Waiting for a print job";
            notifyIcon.Visible = false;
            notifyIcon.DoubleClick += (s, e) =>
            {
                MessageBox.Show("Waiting for print jobs in '" + _FirstJobFile.DirectoryName + "'",
                                "ALVEZA Directe Print",
                                MessageBoxButtons.OK);
            };

            _TrayMenu = new ContextMenuStrip();
            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApplication();
            _TrayMenu.Items.Add(exitItem);
            notifyIcon.ContextMenuStrip = _TrayMenu;
        }

        private void InitializeIdleTimer()
        {
            ResetIdleTimeout();

            _IdleTimer = new System.Windows.Forms.Timer();
            _IdleTimer.Interval = 2000; // check every 2s
            _IdleTimer.Tick += IdleTimer_Tick;
            _IdleTimer.Start();
        }

        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // Dont handle idle timeout when processing queue
            if (_IsProcessingQueue)
                return;

            bool exiting = false;
            try
            {
                // This runs on the UI thread; the timer is paused during the check and restarted
                // in finally, unless ExitApplication has already disposed it.
                _IdleTimer.Stop();
                if (_ShouldExit)
                {
                    exiting = true;
                    ExitApplication();
                }
            }
            catch
            {

            }
            finally
            {
                if (!exiting)
                    _IdleTimer.Start();
            }
        }

        public void ResetIdleTimeout() => _LastActivityTime = DateTime.Now;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Minimized)
                MinimizeToTray();
        }

        public void MinimizeToTray()
        {
            Hide();
            ShowInTaskbar = false;
            notifyIcon.Visible = true;
        }

        public void RestoreFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            notifyIcon.Visible = false;
            this.Activate();
        }

        private void ExitApplication()
        {
            _ShouldExit = true;

            // Stop timer
            _IdleTimer?.Stop();
            _IdleTimer?.Dispose();

            notifyIcon.Visible = false;
            notifyIcon.Dispose();

            // Wait briefly for thread to exit
            if (_ProcessingThread != null && _ProcessingThread.IsAlive)
            {
                // The join can time out because the thread may sit in its 10-second semaphore
                // wait; as a background thread it does not keep the process alive after Close ends
                // Application.Run.
                _ProcessingThread.Join(2000); // Wait up to 2 seconds
            }

            Close();
        }

        public bool ProcessFile(FileInfo originalJobFile)
        {
            FileInfo jobFile = null;
            // step records the current stage so that the error box can say where a failure
            // happened.
            string step = "Initializing";
            try
            {
                step = "Capturing file";
                jobFile = PrintJobUtils.CaptureFile(originalJobFile);
                // null means the source vanished or stayed locked for 60 seconds; the finally
                // block still deletes any original that remains.
                if (jobFile == null)
                    return false;

                step = "Determining file type";

                step = "Determining file type of " + jobFile.FullName;
                var firstByte = AlveZa.MainForm.GetFirstByte(jobFile);
                // 80 is the byte value of 'P', the first letter of the PK signature that starts a
                // zip archive.
                if (firstByte == 80)
                {
                    step = "File is a zip archive, printing as zip";
                    PrintZip(jobFile, originalJobFile);
                }
                else
                {
                    step = "File is a single print job, printing file";
                    PrintFile(jobFile, originalJobFile);
                }
                step = "Completed";
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one from a zip entry, ends with a message box and false,
                // and the queue goes on to the next job.
                MessageBox.Show("Error in direct print job '" + originalJobFile.FullName + "' step '" + step + "'.\n\n" + ExceptionHelper.ExtractMessage(ex), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Both files are deleted whether the job succeeded, failed or could not be
                // captured, so no job is processed twice.
                if (originalJobFile != null && originalJobFile.Exists)
                    IO.FileHelper.TryDelete(originalJobFile);
                if (jobFile != null && jobFile.Exists)
                    IO.FileHelper.TryDelete(jobFile);
            }
        }

        private void PrintFile(FileInfo jobFile, FileInfo originalJobFile)
        {
            // ShowDialog blocks the processing thread until the MainForm closes, so jobs and zip
            // entries print one after another.
            var mainForm = new MainForm(jobFile, originalJobFile);
            mainForm.ShowDialog();
        }

        private void PrintZip(FileInfo fi, FileInfo originalJobFile)
        {
            using (var compressedFile = System.IO.Compression.ZipFile.OpenRead(fi.FullName))
            {
                var tempFolder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "AlveZa Client Print " + Guid.NewGuid().ToString("n")));
                try
                {
                    tempFolder.Create();
                    foreach (var entry in compressedFile.Entries)
                    {
                        // Directory entries have an empty Name and are skipped. Files are
                        // extracted flat by Name, so two same-named entries in different folders
                        // make ExtractToFile throw, because it does not overwrite.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;
                        var fileName = Path.Combine(tempFolder.FullName, entry.Name);
                        entry.ExtractToFile(fileName);
                        PrintFile(new FileInfo(fileName), originalJobFile);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // The length check keeps the recursive delete away from a short path such as a
                    // drive root; the folder name alone is 52 characters.
                    if (tempFolder.Exists && tempFolder.FullName.Length > 30)
                        IO.DirectoryHelper.TryDelete(tempFolder, true);
                }
            }

        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.Text = "notifyIcon";
            this.notifyIcon.Visible = true;
            // 
            // Sentry
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "Sentry";
            this.Text = "Sentry";
            this.Load += new System.EventHandler(this.Sentry_Load);
            this.ResumeLayout(false);
        }
    }
}
