using System;

namespace AlveZa
{
    /// <summary>
    /// An extension (app) installed in Business Central, as its OData page lists it.
    /// </summary>
    public class Extension
    {
        public Extension() { }

        public Extension(string appName, Guid appId, string publisher, string version)
        {
            AppName = appName;
            AppId = appId;
            Publisher = publisher;
            Version = version;
        }

        public Guid AppId { get; set; }

        public string AppName { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        /// <summary>The installed package; the objects of the extension name it.</summary>
        public Guid AppPackageId { get; set; }
    }
}
