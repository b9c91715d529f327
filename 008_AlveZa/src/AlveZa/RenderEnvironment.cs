using System;
using System.IO;

namespace AlveZa
{
    /// <summary>Settings of the process that renders BC reports (013 passes its temp folder to BcReport.Run).</summary>
    internal sealed class RenderEnvironment
    {
        internal static readonly RenderEnvironment Instance = new RenderEnvironment();

        private string tempPath;

        /// <summary>Folder for temporary and log files; the user's temp folder until the host sets one.</summary>
        internal string TempPath
        {
            get => string.IsNullOrEmpty(tempPath) ? Path.GetTempPath() : tempPath;
            set => tempPath = value;
        }
    }

    /// <summary>Appends the engine's request log entries to AlveZa.Reports.log in the render temp folder.</summary>
    internal sealed class LogHelper
    {
        internal static readonly LogHelper Instance = new LogHelper();

        private readonly object writeLock = new object();

        internal void Log(string entry)
        {
            try
            {
                lock (writeLock)
                    File.AppendAllText(Path.Combine(RenderEnvironment.Instance.TempPath, "AlveZa.Reports.log"), entry + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log that cannot be written never stops a report.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
