using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// Business Central connections: a report's layout package and the parts of a service URL.
    /// Cloud URLs read .../v2.0/&lt;tenant&gt;/&lt;environment&gt;/ODataV4/...
    /// </summary>
    public static class BCHelper
    {
        private static readonly Regex CloudUrl = new Regex(@"/v2\.0/(?<tenant>[^/]+)/(?<environment>[^/]+)/", RegexOptions.IgnoreCase);

        public static string GetTenantId(string url)
        {
            var m = CloudUrl.Match(url ?? "");
            return m.Success ? m.Groups["tenant"].Value : null;
        }

        public static string GetEnvironmentName(string url)
        {
            var m = CloudUrl.Match(url ?? "");
            return m.Success ? m.Groups["environment"].Value : null;
        }

        /// <summary>The layout of one report as Business Central hands it to the designer.</summary>
        public class BCPackage
        {
            public enum PackageTypeEnum { Rdlc, Word }

            public PackageTypeEnum PackageType { get; set; }

            public int ReportNo { get; set; }

            /// <summary>The custom layout's code.</summary>
            public string Code { get; set; }

            public string ServiceUrl { get; set; }

            public string WebServiceUrl { get; set; }

            /// <summary>The layout: RDLC text, or a Word document in base64.</summary>
            public string Layout { get; set; }

            /// <summary>Since version 24 the package leaves out the web service URL; it is the OData URL the package came from.</summary>
            public void FixBC24(string url)
            {
                if (string.IsNullOrEmpty(WebServiceUrl))
                    WebServiceUrl = url;
            }
        }
    }
}
