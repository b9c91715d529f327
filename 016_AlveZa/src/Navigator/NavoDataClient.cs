using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// Reads the designer's OData pages of a Business Central company: each record type has the
    /// page (entity set) of its name plus "s", e.g. Extension at &lt;Url&gt;/Extensions.
    /// Filters are applied to the records read.
    /// </summary>
    public class NavoDataClient
    {
        private ApiSetup setup;

        public NavoDataClient(string url)
        {
            Url = url.TrimEnd('/');
            var m = Regex.Match(Url, @"Company\('(?<company>[^']*)'\)");
            Company = m.Success ? Uri.UnescapeDataString(m.Groups["company"].Value) : null;
        }

        public string Url { get; }

        public string Company { get; }

        public ICredentials Credentials { get; set; }

        public bool IsCloud { get { return new Uri(Url).Host.EndsWith("businesscentral.dynamics.com", StringComparison.OrdinalIgnoreCase); } }

        public bool IsCloudProduction { get { return IsCloud && string.Equals(BCHelper.GetEnvironmentName(Url), "Production", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>The version of the designer's pages in Business Central.</summary>
        public int ApiVersion { get { return Setup.ApiVersion; } }

        public bool HasExcelSupport { get { return Setup.HasExcelSupport; } }

        private ApiSetup Setup
        {
            get { return setup ?? (setup = GetData<ApiSetup>(null).FirstOrDefault() ?? new ApiSetup { ApiVersion = 1 }); }
        }

        public IEnumerable<T> GetData<T>(Func<T, bool> filter)
        {
            using (var client = new WebClient { Credentials = Credentials ?? CredentialCache.DefaultCredentials })
            using (var stream = new MemoryStream(client.DownloadData(Url + "/" + typeof(T).Name + "s")))
            {
                var records = ((Page<T>)new DataContractJsonSerializer(typeof(Page<T>)).ReadObject(stream)).Value ?? new List<T>();
                return filter == null ? records : records.Where(filter).ToList();
            }
        }

        public T GetRecord<T>(Func<T, bool> filter)
        {
            return GetData(filter).First();
        }

        public T TryGetRecord<T>(Func<T, bool> filter)
        {
            return GetData(filter).FirstOrDefault();
        }

        /// <summary>Runs the report in the Business Central web client.</summary>
        public void RunApp(int reportNo)
        {
            Process.Start(new Uri(new Uri(Url), "/?report=" + reportNo).ToString());
        }

        [DataContract]
        private class Page<T>
        {
            [DataMember(Name = "value")]
            public List<T> Value { get; set; }
        }

        public class ApiSetup
        {
            public int ApiVersion { get; set; }

            public bool HasExcelSupport { get; set; }
        }
    }
}
