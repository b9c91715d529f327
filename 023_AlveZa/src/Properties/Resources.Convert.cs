namespace AlveZa.Properties {
    /// <summary>
    /// The converter's texts in Resources.resx.
    /// </summary>
    internal partial class Resources {
        internal static string Hints => ResourceManager.GetString("Hints", resourceCulture);
        internal static string RequestPageOptionCaptionML => ResourceManager.GetString("RequestPageOptionCaptionML", resourceCulture);
        internal static string OnInitReport => ResourceManager.GetString("OnInitReport", resourceCulture);
        internal static string OnPreReport => ResourceManager.GetString("OnPreReport", resourceCulture);
        internal static string OnPostReport => ResourceManager.GetString("OnPostReport", resourceCulture);
        internal static string DataItem => ResourceManager.GetString("DataItem", resourceCulture);
        internal static string DatasetProcessingOnly => ResourceManager.GetString("DatasetProcessingOnly", resourceCulture);
        internal static string RequestPage => ResourceManager.GetString("RequestPage", resourceCulture);
        internal static string RequestPageContainer => ResourceManager.GetString("RequestPageContainer", resourceCulture);
        internal static string OpenDesigner => ResourceManager.GetString("OpenDesigner", resourceCulture);
        internal static string OnInit => ResourceManager.GetString("OnInit", resourceCulture);
        internal static string OnInit2013 => ResourceManager.GetString("OnInit2013", resourceCulture);
        internal static string OnSave => ResourceManager.GetString("OnSave", resourceCulture);
        internal static string OnParameters => ResourceManager.GetString("OnParameters", resourceCulture);
        internal static string OnPreview => ResourceManager.GetString("OnPreview", resourceCulture);
        internal static string OnPreview2013 => ResourceManager.GetString("OnPreview2013", resourceCulture);
        internal static string OnWrite => ResourceManager.GetString("OnWrite", resourceCulture);
        internal static string OnTotals => ResourceManager.GetString("OnTotals", resourceCulture);
        internal static string OnPrint => ResourceManager.GetString("OnPrint", resourceCulture);
        internal static string OnView => ResourceManager.GetString("OnView", resourceCulture);
        internal static string OnPrintPreview => ResourceManager.GetString("OnPrintPreview", resourceCulture);
    }
}
