using DevExpress.XtraReports.UI;
using AlveZa.ServerHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Windows.Forms;
using AlveZa;

namespace AlveZa
{
    class DebugBinFiles
    {
        /// <summary>
        /// Get the json content from the BIN content or created from XML content.
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        internal static string GetBinDocument(XtraReport report)
        {
            try
            {
                // The current designer layout is encoded and swapped into the stored BIN JSON, so
                // every other setting in the original definition is kept.
                var base64Def = EncodedReportDefinition.Encode(XtraReportHelper.GetXmlString(report)).Base64Value;
                var root = JsonConvert.DeserializeObject<JObject>(report.OriginalBinDefinition);
                // Only the first match of the recursive path is replaced; if none exists,
                // SelectToken returns null and the call throws, surfacing as the wrapping
                // exception.
                root.SelectToken("$..CurrReport$Definition").Replace(JToken.FromObject(base64Def));
                return JsonConvert.SerializeObject(root, Formatting.Indented);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get the bin document from the report.", ex);
            }
        }

        /// <summary>
        /// Set the json report action on the original bin definition based on the current report action. 
        /// </summary>
        /// <param name="json"></param>
        /// <param name="reportAction"></param>
        /// <returns></returns>
        internal static string SetReportAction(string json, string reportAction)
        {
            try
            {
                // Dynamic access means a missing CurrReport or ReportAction only fails at run
                // time, as a binder or null reference error caught below.
                dynamic root = JsonConvert.DeserializeObject(json);
                root.CurrReport.ReportAction.Value = reportAction;
                return JsonConvert.SerializeObject(root);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to set the report action for bin layout.", ex);
            }
        }

        /// <summary>
        /// Get the ReportAction from the json object
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        internal static string GetReportAction(string json)
        {
            try
            {
                dynamic root = JsonConvert.DeserializeObject(json);
                // Value yields the JValue's underlying object, and the dynamic return converts it
                // to string; a non-string value fails here.
                return root.CurrReport.ReportAction.Value;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get the report action from bin layout.", ex);
            }
        }

        /// <summary>
        /// Get the url for the reporting service.
        /// We read the value from the configuration file.
        /// </summary>
        /// <returns></returns>
        internal static string GetLocalReportServiceUrl()
        {
            // The machine-wide data folder is used, so the service config is shared by all users.
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"AlveZa\Report Service\Configuration\Report Service.json");
            if (!File.Exists(config))
            {
                throw new Exception("The AlveZa Report Service config file '" + config + "' was not found.");
            }

            string jsonContent = File.ReadAllText(config);
            try
            {
                var url = JsonConvert.DeserializeObject<JObject>(jsonContent).Value<string>("Url");
                if (string.IsNullOrEmpty(url))
                {
                    throw new Exception("Unable to find the Url in AlveZa Report Service configuration file '" + config + "'. Content: " + jsonContent);
                }

                return url;
            }
            catch (Exception ex)
            {
                // This also wraps the missing-Url exception thrown just above, so that message
                // appears as the inner exception.
                throw new Exception("Error parsing the AlveZa Report Service configuration file '" + config + "'.", ex);
            }
        }

        /// <summary>
        /// Call the local report service and get the output file from the report service.
        /// If the response is not 200, we throw an exception with the http status code
        /// and the response body for debugging.
        /// </summary>
        /// <param name="byteArray"></param>
        internal static byte[] CallLocalReportService(byte[] byteArray)
        {
            try
            {
                var url = GetLocalReportServiceUrl();
                url = url.TrimEnd('/');
                // A fresh GUID in "n" format (32 hex digits, no dashes) makes every URL unique,
                // which keeps intermediaries from serving a cached response.
                var request = WebRequest.Create(string.Format("{0}?r={1:n}", url, Guid.NewGuid()));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = byteArray.Length;
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                // GetResponse throws WebException for most error status codes, so the non-OK
                // branch below is reached only for statuses it does not throw on.
                WebResponse response = request.GetResponse();
                HttpStatusCode statusCode = ((HttpWebResponse)response).StatusCode;
                dataStream = response.GetResponseStream();
                using (var responseStream = new MemoryStream())
                {
                    dataStream.CopyTo(responseStream);
                    dataStream.Close();
                    response.Close();
                    byte[] responseBytes = responseStream.ToArray();
                    if (statusCode == HttpStatusCode.OK)
                    {
                        return responseBytes;
                    }
                    else
                    {
                        // Non-200 response: throw an exception with the http status code and the response body.
                        var responseBody = Encoding.UTF8.GetString(responseBytes);
                        throw new Exception(string.Format("The server returned status {0}. {1}",
                                            statusCode, responseBody));
                    }
                }
            }
            catch(Exception ex)
            {
                // Every failure, including the status error below, is wrapped once more, so the
                // detail lies in the inner exception.
                throw new Exception("Unable to call local report service.", ex);
            }
        }

        /// <summary>
        /// Return the file extension for the ReportAction
        /// </summary>
        /// <param name="reportAction"></param>
        /// <returns></returns>
        static string GetExtensionFromAction(string reportAction)
        {
            string extension = null;
            // Matching is case-sensitive; an unknown or null action falls back to "txt".
            switch (reportAction)
            {
                case "Print":
                case "SaveAsPdf":
                case "Preview":
                    extension = "pdf";
                    break;
                case "SaveAsHtml":
                    extension = "htm";
                    break;
                case "SaveAsExcel":
                    extension = "xlsx";
                    break;
                case "SaveAsWord":
                    extension = "docx";
                    break;
                case "GetLayout":
                    extension = "json";
                    break;
                default:
                    extension = "txt";
                    break;
            }

            return extension;
        }

        /// <summary>
        /// Preview the file by the shell command based on the extension
        /// </summary>
        /// <param name="content"></param>
        /// <param name="reportAction"></param>
        static internal void PreviewFile(byte[] content, string reportAction)
        {
            string filename = string.Empty;
            try
            {
                // A GUID name avoids clashes between previews; the files stay in the temp folder
                // afterwards.
                filename = Path.Combine(Path.GetTempPath(), string.Format("Preview {0:n}.{1}", Guid.NewGuid(), GetExtensionFromAction(reportAction)));
                File.WriteAllBytes(filename, content);
                // Process.Start on a file path opens it with the program associated with its
                // extension, so the extension must match the output format.
                Process.Start(filename);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to preview the bin file layout '" + filename + "'.", ex);
            }
        }

        /// <summary>
        /// Preview the bin file layout
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        static internal void PreviewBinLayout(XtraReport report)
        {
            if (report == null)
            {
                return;
            }

            // The action is read from the stored definition before GetBinDocument, and the same
            // value is written back, so the service output and the chosen file type match.
            var reportAction = GetReportAction(report.OriginalBinDefinition);
            var json = SetReportAction(DebugBinFiles.GetBinDocument(report), reportAction);
            var bytes = Encoding.UTF8.GetBytes(json);
            var content = CallLocalReportService(bytes);

            PreviewFile(content, reportAction);
        }
    }
}
