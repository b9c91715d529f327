using Newtonsoft.Json;

namespace DirectPrintUtils
{
    public enum JobContentType
    {
        Pdf,
        Zebra,
        Package,
        FileAccess,
        Collection
    }

    /// <summary>
    /// One job from the Business Central print queue, or from a job file, as JSON. The document
    /// travels as base64.
    /// </summary>
    public class PrintJob
    {
        public long Id { get; set; }
        public string CloudPrinterName { get; set; }
        public string ReportId { get; set; }
        public string DocumentName { get; set; }
        public string LocalPrinterName { get; set; }
        public string Company { get; set; }
        public string Owner { get; set; }
        public string AadTenantId { get; set; }
        public string EnvironmentName { get; set; }
        public int InstanceNo { get; set; }
        public bool LicenseValid { get; set; }
        public string LicenseMessage { get; set; }
        public byte[] Document { get; set; }
        public JobContentType ContentType { get; set; }
        /// <summary>The local printer settings as JSON (DirectPrinterSettings.LocalPrinterSettings).</summary>
        public string Settings { get; set; }
        public long DocumentSize { get; set; }
        public long MaxResponseSize { get; set; }
        public bool ProcessIsolation { get; set; }
        /// <summary>Seconds a print may take.</summary>
        public int TimeOut { get; set; }
        public int IdleTimeOut { get; set; }
        /// <summary>In a collection: print this PDF together with the next mergeable PDFs.</summary>
        public bool MergeCollection { get; set; }

        public static PrintJob ParseJsonJob(string json)
        {
            return JsonConvert.DeserializeObject<PrintJob>(json);
        }
    }
}
