using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace MineLix
{
    /// <summary>
    /// Windows service that runs the listener on a thread-pool task and cancels it through a shared
    /// token on stop.
    /// </summary>
    public class ReportService : ServiceBase
    {
        /// <summary>
        /// One source per service instance. OnStop cancels it, and that is how the running Listen
        /// call is told to end.
        /// </summary>
        System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource();

        public ReportService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This will start the Report Service in a non-service mode which is useful for debugging the service.
        /// </summary>
        public void MyStart(string[] args)
        {
            // Debug entry point. It calls the same OnStart the service control manager would call,
            // then never returns.
            ServiceLog.AddEventLogEntry("Service is running in non service mode.");
            OnStart(args);

            // OnStart returns as soon as the listener task is queued, so this loop is what keeps
            // the process alive.
            while (true)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// This will Start the report service
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                
                ServiceLog.AddEventLogEntry("The service is starting.");


                string dllPath;
                // The render DLL path is checked before the listener is queued. An exception here
                // goes to the catch below and fails the start.
                Listerner.ValidateRenderDllPath(out dllPath);

                var listerner = new Listerner();

                // The listener runs off the calling thread so OnStart can return promptly to the
                // service control manager.
                Task.Run(() => listerner.Listen(cancellationTokenSource.Token));

                ServiceLog.AddEventLogEntry("The service was started.");
            }
            catch (Exception ex)
            {
                ServiceLog.AddEventLogEntry("Failed to start the service.", ex, EventLogEntryType.Error);
                // Rethrown after logging, so the control manager sees the start as failed.
                throw new Exception("Failed to start the service.", ex);
            }
        }

        

        /// <summary>
        /// This will Stop the service.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                ServiceLog.AddEventLogEntry("The service is stopping.");

                // The listener is signalled before ExtraLog is disposed.
                cancellationTokenSource.Cancel();

                // Dispose of Logging the resources used to track the report.
                AlveZa.ExtraLog.Instance.Dispose();

                ServiceLog.AddEventLogEntry("The service is stopped.");
            }

            catch (Exception ex)
            {
                // Stop errors are only logged and never rethrown.
                ServiceLog.AddEventLogEntry("Failed to stop the service.", ex, EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            //This name should NOT be changed.  The overall system depends on the service name.
            this.ServiceName = "MineLix";
        }

        #endregion
    }
}
