using System;
using System.IO;

namespace AlveZa {
    /// <summary>
    /// Manages local log files.
    /// </summary>
    public sealed class ExtraLog : IDisposable {
        private StreamWriter _LogStream;
        private readonly object _lock = new object();
        private DateTime _logDate;
        /// <summary>
        /// Instance of the singleton object.
        /// </summary>
        public static ExtraLog Instance {
            get {
                return ExtraLog.instance;
            }
        }

        /// <summary>
        /// Log folder information,
        /// </summary>
        private static DirectoryInfo LogFolder {
            get {
                // create folder for log files if needed and return in to consumer class.
                var path = Path.Combine(DataDirectory.FullName, "Logs");
                if(!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                return new DirectoryInfo(path);
            }
        }

        private static DirectoryInfo LogFolderFiles {
            get {
                // create folder for log files if needed and return in to consumer class.
                var path = Path.Combine(LogFolder.FullName, "Files");
                if(!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                return new DirectoryInfo(path);
            }
        }

        /// <summary>
        /// Gets or sets config.
        /// </summary>
        public Configuration Configuration { get; set; }

        /// <summary>
        /// Gets log file name we should be writing to.
        /// </summary>
        private string LogFileName => Path.Combine(LogFolder.FullName, string.Format("Log_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));

        /// <summary>
        /// Gets log stream.
        /// </summary>
        private StreamWriter LogStream {
            get {
                // Rolls to a new file when the calendar day changes; the name carries the time of
                // the roll, so a restart on the same day starts a separate file instead of
                // appending.
                if(_LogStream == null || _logDate != DateTime.Today) {
                    // Disposing flushes and closes the previous day's file before the handle is
                    // replaced.
                    _LogStream?.Dispose();
                    _LogStream = File.CreateText(LogFileName);
                    _logDate = DateTime.Today;
                }

                return _LogStream;
            }
        }
        /// <summary>
        /// Private so the only instance is the static one created at type initialisation.
        /// </summary>
        private ExtraLog() {
        }

        public void Dispose() {
            // Takes the same lock as WriteLine so a line cannot be written to a stream that is
            // being closed.
            lock(_lock) {
                _LogStream?.Dispose();
                _LogStream = null;
            }
        }

        /// <summary>
        /// Write request file to the log.
        /// </summary>
        /// <param name="request">Request content</param>
        /// <param name="requestId">Unique id of the request</param>
        public void WriteRequest(byte[] request, string requestId) {
            // The request id is placed in the file name, so it must not contain characters that
            // are invalid in a path.
            WriteFile(request, "Request_" + requestId, "bin");
        }

        /// <summary>
        /// Write response file to the log.
        /// </summary>
        /// <param name="response">Response content</param>
        /// <param name="requestId">Unique id of the request</param>
        public void WriteResponse(byte[] response, string requestId) {
            string ext = string.Empty;

            // check if response starts with % because it probably is a PDF then.
            if(response.Length > 0 && response[0] == 37 /*%*/) {
                ext = "pdf";
            } else {
                ext = "bin";
            }

            WriteFile(response, "Response_" + requestId, ext);

        }
        public void WriteFile(byte[] data, string prefix, string extension) {
            // Millisecond timestamps keep files in time order; two writes with the same prefix in
            // the same millisecond would overwrite each other.
            string fileName = string.Format("{0:yyyyMMdd_HHmmss_fff} {1}.{2}", DateTime.Now, prefix, extension);
            // No lock here, so concurrent requests write separate files directly.
            File.WriteAllBytes(Path.Combine(LogFolderFiles.FullName, fileName), data);
        }

        /// <summary>
        /// Write line to the log.
        /// </summary>
        /// <param name="message">Message to write</param>
        public void WriteLine(string message) {
            lock(_lock) {
                LogStream.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.Now, message));
                LogStream.Flush();
            }
        }

        /// <summary>
        /// Clean log files.
        /// </summary>
        /// <param name="keepDuration">Keep log files younger than this duration (for example TimeSpan.FromDays(30))</param>
        public void CleanLogFiles(TimeSpan keepDuration) {
            // With a keepDuration of 30 days, a run at noon on the 31st removes files created
            // before noon on the 1st.
            var deleteBy = DateTime.Now - keepDuration;

            DeleteOldFiles(LogFolderFiles, "*", deleteBy);
            // The pattern limits deletion to this class's own log files, leaving other files in
            // the folder alone.
            DeleteOldFiles(LogFolder, "Log_*.txt", deleteBy);
        }

        private static void DeleteOldFiles(DirectoryInfo dir, string pattern, DateTime deleteBy) {
            if(!dir.Exists)
                return;

            foreach(var file in dir.GetFiles(pattern)) {
                try {
                    // Files are judged by their creation time, not by when they were last written.
                    if(file.CreationTime < deleteBy) {
                        file.Delete();
                    }
                } catch { }
            }
        }

        private static DirectoryInfo DataDirectory {
            get {
                var apppath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // create instance folder if needed and return
                var path = new DirectoryInfo(Path.Combine(apppath, "AlveZa", "Report Service"));
                if(!path.Exists) {
                    path.Create();
                    // Refresh updates the cached Exists state after the folder is created.
                    path.Refresh();
                }

                return path;
            }
        }

        private static readonly ExtraLog instance = new ExtraLog();
    }
}
