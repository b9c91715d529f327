/*
 * Finds local printers through a WMI query and runs print jobs, sending each job to a PDF, Zebra,
 * package or file-access handler by its content type and writing an event log entry for the
 * outcome. ProcessJob is the central path: it copies isolation and timeout settings from the local
 * config onto the job, dispatches it, and on failure throws a new exception carrying the job's
 * details with the original as inner exception. A collection job holds a zip of JSON-encoded jobs.
 * ProcessCollection gathers mergeable PDF entries into one document and sends each merged run and
 * each other entry back through ProcessJob, returning a JSON map from job Id to result bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using DevExpress.Pdf;
using DirectPrint;
using DirectPrintUtils;
using Newtonsoft.Json;

public sealed class PrinterDiscovery
{
    public PrinterDiscovery()
    {
    }

    private static string GetValueString(PropertyData property)
    {
        // The null-conditional chain yields null when either the property or its value is missing,
        // so callers never dereference a null here.
        return property?.Value?.ToString();
    }

    /// <summary>
    /// Returns 0 when the value is missing or does not parse as an int, so a real 0 cannot be told
    /// apart from an absent value; for example "abc" gives 0.
    /// </summary>
    private static int GetValueInt(PropertyData property)
    {
        int value;
        if (int.TryParse(GetValueString(property), out value))
        {
            return value;
        }
        return 0;
    }

    /// <summary>
    /// Returns the printers keyed by name. A printer whose properties fail is skipped by the inner
    /// catch. A failure of the query itself leaves whatever was collected so far, which may be an
    /// empty dictionary.
    /// </summary>
    public static Dictionary<string, PrinterInfo> GetPrinters()
    {
        Dictionary<string, PrinterInfo> printers = new Dictionary<string, PrinterInfo>();
        try
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringDecoder.Decode(2053876036));
            foreach (ManagementObject printer in searcher.Get())
            {
                try
                {
                    PrinterInfo info = new PrinterInfo();
                    // Unlike the other fields, the name is read directly, so a missing name throws
                    // and that printer is dropped by the inner catch.
                    info.Name = printer.Properties[StringDecoder.Decode(2053876002)].Value.ToString();
                    info.DriverName = GetValueString(printer.Properties[StringDecoder.Decode(2053876009)]);
                    info.PortName = GetValueString(printer.Properties[StringDecoder.Decode(2053875974)]);
                    info.Status = GetValueInt(printer.Properties[StringDecoder.Decode(2053875977)]);
                    info.State = GetValueInt(printer.Properties[StringDecoder.Decode(2053876204)]);
                    // Add throws on a name already present, so with duplicates the first printer
                    // seen is kept and later ones are silently dropped.
                    printers.Add(info.Name, info);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return printers;
    }

    /// <summary>
    /// Plain holder for one printer. Status and State are 0 when the source value was missing or
    /// not an integer.
    /// </summary>
    public sealed class PrinterInfo
    {
        private string name;
        private string driverName;
        private string portName;
        private int status;
        private int state;

        public PrinterInfo()
        {
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string DriverName
        {
            get { return driverName; }
            set { driverName = value; }
        }

        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public int State
        {
            get { return state; }
            set { state = value; }
        }
    }
}

public sealed class PrintJobRunner
{
    public PrintJobRunner()
    {
    }

    /// <summary>
    /// Prints a PDF job directly and logs before and after. The page, copy and message outputs of
    /// the print helper are discarded. On failure it logs the exception as an error and rethrows it
    /// unchanged with "throw;", which keeps the original stack trace.
    /// </summary>
    public static void Print(PrintJob printJob)
    {
        string jobInfo;
        int processId = Process.GetCurrentProcess().Id;
        // The same identifying text is reused in the start, success and failure entries, so the
        // entries for one job can be matched.
        jobInfo = string.Format(StringDecoder.Decode(2053878879), processId)
            + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
            + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
            + StringDecoder.Decode(2053878812) + printJob.LocalPrinterName
            + StringDecoder.Decode(2053879031) + Environment.UserName;
        ServiceLog.AddEventLogEntry(StringDecoder.Decode(2053879033) + jobInfo, StringDecoder.Decode(2053878981), EventLogEntryType.Information);
        try
        {
            string printMessage;
            int numberOfPages;
            int copyCount;
            PrintHelperPdf.Print(printJob, out printMessage, out numberOfPages, out copyCount);
            ServiceLog.AddEventLogEntry(StringDecoder.Decode(2053878946) + jobInfo, StringDecoder.Decode(2053878981), EventLogEntryType.Information);
        }
        catch (Exception ex)
        {
            ServiceLog.AddEventLogEntry(StringDecoder.Decode(2053878643) + jobInfo, ex, StringDecoder.Decode(2053878981), EventLogEntryType.Error);
            throw;
        }
    }

    /// <summary>
    /// printResult is set only by the collection, package and file-access branches and stays null
    /// otherwise. numberOfPages is set only by the collection and PDF branches and is 0 otherwise.
    /// The PDF branch leaves printMessage null, because its message goes only into the log.
    /// </summary>
    public static void ProcessJob(PrintJob printJob, EnvironmentHandlerConfig localConfig, out byte[] printResult, out string printMessage, bool insertJobsFailed, out int numberOfPages, out TimeSpan duration)
    {
        printMessage = null;
        numberOfPages = 0;
        string errorMessage;
        DateTime startTime = DateTime.Now;
        try
        {
            // Assigned inside the try because every non-throwing path must set the out value. The
            // catch path always throws, so it needs no assignment.
            printResult = null;
            // Unlicensed jobs are still processed, except in the file-access check below. They are
            // logged as warnings and get an extra note.
            EventLogEntryType entryType = printJob.LicenseValid ? EventLogEntryType.Information : EventLogEntryType.Warning;
            string licenseNote = printJob.LicenseValid ? string.Empty : StringDecoder.Decode(2053878594);
            // These config values overwrite whatever the job carried, before dispatch, so the
            // handlers see the local settings. Entries of a collection get them again when they
            // pass back through this method.
            printJob.ProcessIsolation = localConfig.ProcessIsolation;
            printJob.TimeOut = localConfig.TimeOut;
            printJob.IdleTimeOut = localConfig.IdleTimeOut;
            JobContentType contentType = printJob.ContentType;
            switch (contentType)
            {
                case JobContentType.Collection:
                    // Recursive. The duration measured next includes every entry processed inside
                    // the collection.
                    ProcessCollection(printJob, localConfig, out printResult, insertJobsFailed, out numberOfPages);
                    printMessage = StringDecoder.Decode(2053878591);
                    duration = DateTime.Now - startTime;
                    ServiceLog.AddEventLogEntry(
                        StringDecoder.Decode(2053878559) + printJob.LocalPrinterName + licenseNote + StringDecoder.Decode(2053868331)
                        + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
                        + string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds)
                        + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
                        + string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length)
                        + StringDecoder.Decode(2053878695) + (printJob.LicenseValid ? StringDecoder.Decode(2053878680) : StringDecoder.Decode(2053878676))
                        + StringDecoder.Decode(2053878668) + printJob.LicenseMessage
                        + StringDecoder.Decode(2053878373) + printJob.Settings,
                        StringDecoder.Decode(2053878981), entryType);
                    break;
                // The Zebra branch leaves printResult null and numberOfPages at 0.
                case JobContentType.Zebra:
                    printMessage = StringDecoder.Decode(2053878355);
                    string zebraMessage;
                    PrintHelperZebra.Print(printJob, out zebraMessage);
                    duration = DateTime.Now - startTime;
                    ServiceLog.AddEventLogEntry(
                        StringDecoder.Decode(2053878559) + printJob.LocalPrinterName + licenseNote + StringDecoder.Decode(2053868331)
                        + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
                        + string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds)
                        + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
                        + StringDecoder.Decode(2053878812) + printJob.LocalPrinterName
                        + StringDecoder.Decode(2053878348) + zebraMessage + StringDecoder.Decode(2053878325)
                        + string.Format(StringDecoder.Decode(2053878333), printJob.ReportId, printJob.DocumentName)
                        + string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length)
                        + StringDecoder.Decode(2053878695) + (printJob.LicenseValid ? StringDecoder.Decode(2053878680) : StringDecoder.Decode(2053878676))
                        + StringDecoder.Decode(2053878668) + printJob.LicenseMessage
                        + StringDecoder.Decode(2053878373) + printJob.Settings,
                        StringDecoder.Decode(2053878981), entryType);
                    break;
                case JobContentType.Package:
                    PackageHandler.HandlePackage(printJob, out printResult, out printMessage);
                    duration = DateTime.Now - startTime;
                    ServiceLog.AddEventLogEntry(
                        StringDecoder.Decode(2053878290) + printJob.LocalPrinterName + StringDecoder.Decode(2053867062) + licenseNote + StringDecoder.Decode(2053868331)
                        + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
                        + string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds)
                        + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
                        + string.Format(StringDecoder.Decode(2053878333), printJob.ReportId, printJob.DocumentName)
                        + string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length)
                        + StringDecoder.Decode(2053878695) + (printJob.LicenseValid ? StringDecoder.Decode(2053878680) : StringDecoder.Decode(2053878676))
                        + StringDecoder.Decode(2053878668) + printJob.LicenseMessage
                        + StringDecoder.Decode(2053878373) + printJob.Settings,
                        StringDecoder.Decode(2053878981), entryType);
                    break;
                case JobContentType.FileAccess:
                    // The non-short-circuit & evaluates both booleans but gives the same result as
                    // &&. The exception thrown here is caught below and wrapped like any other
                    // failure.
                    if (!printJob.LicenseValid & insertJobsFailed)
                    {
                        throw new Exception(StringDecoder.Decode(2053878502));
                    }
                    FileAccessHandler.HandlePackage(printJob, localConfig, out printResult, out printMessage);
                    duration = DateTime.Now - startTime;
                    ServiceLog.AddEventLogEntry(
                        StringDecoder.Decode(2053878405) + printJob.LocalPrinterName + StringDecoder.Decode(2053867062) + licenseNote + StringDecoder.Decode(2053868331)
                        + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
                        + string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds)
                        + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
                        + string.Format(StringDecoder.Decode(2053878333), printJob.ReportId, printJob.DocumentName)
                        + string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length)
                        + StringDecoder.Decode(2053878695) + (printJob.LicenseValid ? StringDecoder.Decode(2053878680) : StringDecoder.Decode(2053878676))
                        + StringDecoder.Decode(2053878668) + printJob.LicenseMessage
                        + StringDecoder.Decode(2053878373) + printJob.Settings,
                        StringDecoder.Decode(2053878981), entryType);
                    break;
                case JobContentType.Pdf:
                // Any content type without its own case is printed as a PDF.
                default:
                    string pdfMessage;
                    int copyCount;
                    PrintHelperPdf.Print(printJob, out pdfMessage, out numberOfPages, out copyCount);
                    duration = DateTime.Now - startTime;
                    ServiceLog.AddEventLogEntry(
                        StringDecoder.Decode(2053878559) + printJob.LocalPrinterName + licenseNote + StringDecoder.Decode(2053868331)
                        + string.Format(StringDecoder.Decode(2053878857), printJob.Id)
                        + string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds)
                        + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName
                        + StringDecoder.Decode(2053878812) + printJob.LocalPrinterName
                        + StringDecoder.Decode(2053878348) + pdfMessage + StringDecoder.Decode(2053878325)
                        + string.Format(StringDecoder.Decode(2053878333), printJob.ReportId, printJob.DocumentName)
                        + string.Format(StringDecoder.Decode(2053878100), numberOfPages)
                        + string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length)
                        + string.Format(StringDecoder.Decode(2053878092), copyCount)
                        + StringDecoder.Decode(2053878695) + (printJob.LicenseValid ? StringDecoder.Decode(2053878680) : StringDecoder.Decode(2053878676))
                        + StringDecoder.Decode(2053878668) + printJob.LicenseMessage
                        + StringDecoder.Decode(2053878373) + printJob.Settings,
                        StringDecoder.Decode(2053878981), entryType);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Duration is measured here too, so the error text shows how long the job ran before
            // failing.
            duration = DateTime.Now - startTime;
            errorMessage = StringDecoder.Decode(2053878055);
            // The details are built in their own try because reading them can throw, for example
            // when Document is null. That error is appended to the message instead of replacing
            // the original exception.
            try
            {
                // printJob can be null here because the first access of LicenseValid throws a
                // NullReferenceException, which lands in this catch.
                if (printJob != null)
                {
                    errorMessage += string.Format(StringDecoder.Decode(2053878857), printJob.Id);
                    errorMessage += string.Format(StringDecoder.Decode(2053878757), duration.TotalMilliseconds);
                    errorMessage = errorMessage + StringDecoder.Decode(2053878820) + printJob.CloudPrinterName;
                    errorMessage = errorMessage + StringDecoder.Decode(2053878812) + printJob.LocalPrinterName;
                    errorMessage += string.Format(StringDecoder.Decode(2053878333), printJob.ReportId, printJob.DocumentName);
                    errorMessage += string.Format(StringDecoder.Decode(2053878722), printJob.Document.Length);
                    errorMessage = errorMessage + StringDecoder.Decode(2053878373) + printJob.Settings;
                    errorMessage += string.Format(StringDecoder.Decode(2053878040), printJob.ContentType);
                }
                else
                {
                    errorMessage += StringDecoder.Decode(2053878256);
                }
            }
            catch (Exception detailEx)
            {
                errorMessage = errorMessage + StringDecoder.Decode(2053878249) + detailEx.Message;
            }
            // Callers always receive a plain Exception, so they must look at InnerException for
            // the original type.
            throw new Exception(errorMessage, ex);
        }
    }

    /// <summary>
    /// Document must be a non-empty zip archive. Each entry is UTF-8 JSON for one job. For example,
    /// take entries A (PDF, merge, Id 1), B (PDF, merge, Id 2), C (Zebra, merge, Id 3) and D (PDF,
    /// no merge, Id 4). A opens a run and B is appended. C closes the run, so the merged document
    /// is printed and stored under key 2, then C is printed under key 3 and D under key 4.
    /// </summary>
    public static void ProcessCollection(PrintJob printJob, EnvironmentHandlerConfig localConfig, out byte[] printResult, bool insertJobsFailed, out int numberOfPages)
    {
        PrintJob entryJob;
        PdfDocumentProcessor mergeProcessor;
        PrintJob mergeJob;
        long lastMergedId = 0;
        int totalPages = 0;
        if (printJob.Document == null)
        {
            throw new Exception(StringDecoder.Decode(2053878200));
        }
        if (printJob.Document.Length == 0)
        {
            throw new Exception(StringDecoder.Decode(2053878161));
        }
        MemoryStream mergeStream;
        Dictionary<long, byte[]> results = new Dictionary<long, byte[]>();
        ZipArchive archive = new ZipArchive(new MemoryStream(printJob.Document), ZipArchiveMode.Read);
        mergeProcessor = null;
        mergeJob = null;
        mergeStream = null;
        // With an empty archive nothing is processed, the result is an empty JSON object and the
        // page count is 0.
        if (archive.Entries.Count > 0)
        {
            int entryIndex = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                entryIndex++;
                // The entry is copied fully into memory, decoded as UTF-8 text and parsed as a
                // job.
                Stream entryStream = entry.Open();
                MemoryStream jsonStream = new MemoryStream();
                entryStream.CopyTo(jsonStream);
                entryJob = PrintJob.ParseJsonJob(Encoding.UTF8.GetString(jsonStream.ToArray()));
                HandlerLog.Instance.Write(string.Format(StringDecoder.Decode(2053877878), entryJob.Id, entryJob.DocumentName), 1, false);
                if (entryJob.MergeCollection)
                {
                    if (entryJob.ContentType == JobContentType.Pdf)
                    {
                        // The first PDF of a run creates the merge document, and its job becomes
                        // the template for the merged print, supplying printer names and settings.
                        if (mergeProcessor == null)
                        {
                            mergeProcessor = new PdfDocumentProcessor();
                            mergeStream = new MemoryStream();
                            mergeProcessor.CreateEmptyDocument(mergeStream);
                            mergeJob = entryJob;
                        }
                        HandlerLog.Instance.Write(StringDecoder.Decode(2053877858), 1, false);
                        mergeProcessor.AppendDocument(new MemoryStream(entryJob.Document));
                        // Tracks the most recent PDF Id so the merged result is keyed by, and
                        // named with, the end of the run.
                        lastMergedId = entryJob.Id;
                    }
                    // A run closes when a mergeable entry is not a PDF, or when the last entry is
                    // reached while mergeable.
                    if (entryJob.ContentType != JobContentType.Pdf || entryIndex == archive.Entries.Count)
                    {
                        if (mergeProcessor != null && mergeProcessor.Document.Pages.Count > 0)
                        {
                            mergeProcessor.CloseDocument();
                            // The stream holds the combined bytes only after CloseDocument, so
                            // this read must follow that call.
                            mergeJob.Document = mergeStream.ToArray();
                            mergeJob.DocumentName = string.Format(StringDecoder.Decode(2053877844), mergeJob.Id, lastMergedId);
                            // The merged print is reported under the collection's Id, and its name
                            // combines the first and last Ids of the run. Its result is stored
                            // under the Id of the last PDF of the run.
                            mergeJob.Id = printJob.Id;
                            byte[] mergedResult;
                            string mergedMessage;
                            int mergedPages;
                            TimeSpan mergedDuration;
                            // The merged job still has a PDF content type, so ProcessJob prints it
                            // through the PDF branch.
                            ProcessJob(mergeJob, localConfig, out mergedResult, out mergedMessage, insertJobsFailed, out mergedPages, out mergedDuration);
                            // Add throws if an Id is already in the results. That exception
                            // propagates to ProcessJob's catch, which wraps it, and aborts the
                            // rest of the collection.
                            results.Add(lastMergedId, mergedResult);
                            totalPages += mergedPages;
                        }
                        // Clearing these three fields lets the next mergeable PDF start a new run
                        // with a fresh document and template job.
                        mergeProcessor = null;
                        mergeStream = null;
                        mergeJob = null;
                    }
                }
                // A mergeable non-PDF entry both closes the run above and is printed on its own
                // here, after the merged run.
                if (!entryJob.MergeCollection || entryJob.ContentType != JobContentType.Pdf)
                {
                    byte[] jobResult;
                    string jobMessage;
                    int jobPages;
                    TimeSpan jobDuration;
                    // An entry that is itself a collection recurses again through ProcessJob.
                    ProcessJob(entryJob, localConfig, out jobResult, out jobMessage, insertJobsFailed, out jobPages, out jobDuration);
                    results.Add(entryJob.Id, jobResult);
                    totalPages += jobPages;
                }
            }
        }
        // Newtonsoft writes the long keys as strings and each byte array as a base64 string, and a
        // null result as null.
        printResult = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(results));
        numberOfPages = totalPages;
    }
}
