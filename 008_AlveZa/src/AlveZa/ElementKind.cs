namespace AlveZa
{
    /// <summary>
    /// Kind byte in front of every record of the page stream (tBase.WriteTo2, DataEngine.ReadBlock).
    /// The stream is written and read back by this assembly only.
    /// </summary>
    internal enum ElementKind : byte
    {
        Header,
        Text,
        Image,
        StartSection,
        EndSection,
        StartDataItem,
        EndDataItem,
        NewPage,
        PaperSource,
        Shape,
        RowOffset,
        Error,
        ImageRef,
        DataSet,
        TrialMode,
        Watermark,
        EmbeddedImage,
        Pdf,
        SubPdf,
        PdfRef,
        AutoFit,
        HiddenInk,
        PageWatermark,
        FitRow,
        Reset,
        StreamReset,
        EndStream
    }
}
