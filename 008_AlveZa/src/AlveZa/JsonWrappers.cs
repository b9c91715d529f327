namespace AlveZa
{
    // Replies of BcReport.Run that are JSON instead of a document: each holds its value under one
    // property named after it, and Newtonsoft.Json writes them as {"Name": value}.

    /// <summary>Reply of IsServerPrinter and PrintPdfOnServer.</summary>
    internal sealed class ServerPrinterWrapper<T>
    {
        internal ServerPrinterWrapper(T serverPrinter)
        {
            ServerPrinter = serverPrinter;
        }

        public T ServerPrinter { get; }
    }

    /// <summary>Reply of GetLayout.</summary>
    internal sealed class LayoutHolder<T>
    {
        internal LayoutHolder(T layout)
        {
            Layout = layout;
        }

        public T Layout { get; }
    }

    /// <summary>Reply of Json2Xml.</summary>
    internal sealed class XmlWrapper<T>
    {
        internal XmlWrapper(T xml)
        {
            Xml = xml;
        }

        public T Xml { get; }
    }

    /// <summary>Reply of AddAttachment2Pdf (the PDF in Base64).</summary>
    internal sealed class PdfWrapper<T>
    {
        internal PdfWrapper(T pdf)
        {
            Pdf = pdf;
        }

        public T Pdf { get; }
    }

    /// <summary>Reply of LicenseCheck: whether a licence was found, the engine version, the licence.</summary>
    internal sealed class LicenseCheckResult<TLicensed, TVersion, TLicense>
    {
        internal LicenseCheckResult(TLicensed isLicensed, TVersion version, TLicense license)
        {
            IsLicensed = isLicensed;
            Version = version;
            License = license;
        }

        public TLicensed IsLicensed { get; }
        public TVersion Version { get; }
        public TLicense License { get; }
    }
}
