using System;

namespace AlveZa
{
    /// <summary>Records of the designer's OData pages in Business Central.</summary>
    public static class NavoDataTypes
    {
        /// <summary>An object of the application (page "AlObjects").</summary>
        public class AlObject
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>"Report", "Table", ...</summary>
            public string Type { get; set; }
            public Guid AppPackageId { get; set; }
        }
    }

    /// <summary>A custom report layout (page "Layouts").</summary>
    public class Layout
    {
        public int ReportId { get; set; }
        public string ReportName { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string LayoutType { get; set; }
        /// <summary>The layout file in base64.</summary>
        public string Base64Layout { get; set; }
    }

    /// <summary>The app file of an installed extension (page "ExtensionApps").</summary>
    public class ExtensionApp
    {
        public Guid AppId { get; set; }
        public string Version { get; set; }
        /// <summary>The app file in base64; empty when its source may not be shown.</summary>
        public string Content { get; set; }
    }
}
