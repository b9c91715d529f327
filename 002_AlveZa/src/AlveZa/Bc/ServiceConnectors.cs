using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace AlveZa.BCConnector
{
    /// <summary>Hands a layout to Business Central.</summary>
    public static class ServiceConnector
    {
        /// <summary>
        /// Posts the layout of the package's report to the package's web service: an RDLC layout
        /// as its text, a Word layout as the base64 of the document (as the caller hands it
        /// over); the record carries the layout file in base64.
        /// </summary>
        public static void SaveLayout(string layout, BCHelper.BCPackage package, string company, bool isPreview, ICredentials credentials, bool activate)
        {
            var rdlc = package.PackageType == BCHelper.BCPackage.PackageTypeEnum.Rdlc;
            using (var client = new WebClient { Credentials = credentials ?? CredentialCache.DefaultCredentials })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(package.WebServiceUrl.TrimEnd('/') + "/CustomLayouts", string.Format(
                    "{{\"ReportId\":{0},\"Code\":\"{1}\",\"Company\":\"{2}\",\"IsPreview\":{3},\"Activate\":{4},\"LayoutType\":\"{5}\",\"Layout\":\"{6}\"}}",
                    package.ReportNo, package.Code, company, isPreview ? "true" : "false", activate ? "true" : "false", package.PackageType,
                    rdlc ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(layout)) : layout));
            }
        }
    }
}

namespace AlveZa.DesignerBackup
{
    /// <summary>Keeps a copy of each layout and app handed to Business Central, per service.</summary>
    public class BackupHelper
    {
        public static BackupHelper Instance { get; } = new BackupHelper();

        public void SaveBackup(byte[] content, string serviceUrl, string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveZa", "Designer Backup",
                Regex.Replace(serviceUrl ?? "", @"[^\w.-]+", "_"), DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), content);
        }
    }
}
