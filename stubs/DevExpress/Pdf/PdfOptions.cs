// Stand-in for DevExpress.Pdf: the option, settings and value types the engine and the direct print
// programs pass to the PDF processor (geometry, save/creation/encryption/signature options, printer settings).
using System;
using System.Drawing.Printing;
using System.Security.Cryptography.X509Certificates;

namespace DevExpress.Pdf
{
    /// <summary>A rectangle in PDF points, y counted upwards from the bottom.</summary>
    public class PdfRectangle
    {
        public PdfRectangle(double left, double bottom, double right, double top)
        {
            Left = Math.Min(left, right);
            Right = Math.Max(left, right);
            Bottom = Math.Min(bottom, top);
            Top = Math.Max(bottom, top);
        }

        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        public double Width => Right - Left;
        public double Height => Top - Bottom;

        internal static PdfRectangle From(PdfSharp.Pdf.PdfRectangle r) => new PdfRectangle(r.X1, r.Y1, r.X2, r.Y2);

        internal PdfSharp.Pdf.PdfRectangle ToNative() => new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(Left, Bottom), new PdfSharp.Drawing.XPoint(Right, Top));

        public override string ToString() => string.Format("[{0} {1} {2} {3}]", Left, Bottom, Right, Top);
    }

    public enum PdfContentHorizontalAlignment { Left, Center, Right }

    public enum PdfContentVerticalAlignment { Top, Center, Bottom }

    public enum PdfCompatibility { Pdf, PdfA1b, PdfA2b, PdfA3b }

    public class PdfCreationOptions
    {
        public PdfCompatibility Compatibility { get; set; } = PdfCompatibility.Pdf;
        /// <summary>Kept for the callers; PDFsharp always embeds the used glyphs.</summary>
        public bool DisableEmbeddingAllFonts { get; set; }
    }

    public class PdfCompatibilityOptions
    {
        public PdfCompatibilityOptions(PdfCreationOptions options)
        {
            Compatibility = options?.Compatibility ?? PdfCompatibility.Pdf;
        }

        public PdfCompatibility Compatibility { get; }
    }

    public class PdfSaveOptions
    {
        public PdfEncryptionOptions EncryptionOptions { get; set; }
        public PdfSignature Signature { get; set; }
    }

    public enum PdfDocumentPrintingPermissions { NotAllowed, LowQuality, Allowed }
    public enum PdfDocumentDataExtractionPermissions { NotAllowed, Accessibility, Allowed }
    public enum PdfDocumentModificationPermissions { NotAllowed, DocumentAssembling, Allowed }
    public enum PdfDocumentInteractivityPermissions { NotAllowed, FormFillingAndSigning, Allowed }

    public class PdfEncryptionOptions
    {
        public string OwnerPasswordString { get; set; }
        public string UserPasswordString { get; set; }
        public PdfDocumentPrintingPermissions PrintingPermissions { get; set; } = PdfDocumentPrintingPermissions.Allowed;
        public PdfDocumentDataExtractionPermissions DataExtractionPermissions { get; set; } = PdfDocumentDataExtractionPermissions.Allowed;
        public PdfDocumentModificationPermissions ModificationPermissions { get; set; } = PdfDocumentModificationPermissions.Allowed;
        public PdfDocumentInteractivityPermissions InteractivityPermissions { get; set; } = PdfDocumentInteractivityPermissions.Allowed;

        internal void ApplyTo(PdfSharp.Pdf.PdfDocument document)
        {
            var s = document.SecuritySettings;
            if (UserPasswordString != null)
                s.UserPassword = UserPasswordString;
            // PDFsharp encrypts only with an owner password; without one the user password serves both.
            s.OwnerPassword = OwnerPasswordString ?? UserPasswordString;
            s.PermitPrint = PrintingPermissions != PdfDocumentPrintingPermissions.NotAllowed;
            s.PermitFullQualityPrint = PrintingPermissions == PdfDocumentPrintingPermissions.Allowed;
            s.PermitExtractContent = DataExtractionPermissions == PdfDocumentDataExtractionPermissions.Allowed;
            s.PermitModifyDocument = ModificationPermissions == PdfDocumentModificationPermissions.Allowed;
            s.PermitAssembleDocument = ModificationPermissions != PdfDocumentModificationPermissions.NotAllowed;
            s.PermitAnnotations = InteractivityPermissions == PdfDocumentInteractivityPermissions.Allowed;
            s.PermitFormsFill = InteractivityPermissions != PdfDocumentInteractivityPermissions.NotAllowed;
        }
    }

    /// <summary>Signs with a certificate that holds its private key.</summary>
    public class Pkcs7Signer
    {
        public Pkcs7Signer(X509Certificate2 certificate) { Certificate = certificate; }
        public X509Certificate2 Certificate { get; }
    }

    public class PdfSignature
    {
        public PdfSignature(Pkcs7Signer signer) { Signer = signer; }
        public Pkcs7Signer Signer { get; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public string ContactInfo { get; set; }

        internal void ApplyTo(PdfSharp.Pdf.PdfDocument document)
        {
            var signer = new PdfSharp.Pdf.Signatures.PdfSharpDefaultSigner(Signer.Certificate, PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA256, null);
            PdfSharp.Pdf.Signatures.DigitalSignatureHandler.ForDocument(document, signer, new PdfSharp.Pdf.Signatures.DigitalSignatureOptions
            {
                Reason = Reason,
                Location = Location,
                ContactInfo = ContactInfo,
                Rectangle = new PdfSharp.Drawing.XRect(0, 0, 0, 0)
            });
        }
    }

    public enum PdfPrintScaleMode { ActualSize, Fit, CustomScale }

    public class PdfPrinterSettings
    {
        public PdfPrinterSettings() : this(new PrinterSettings()) { }

        public PdfPrinterSettings(PrinterSettings settings) { Settings = settings; }

        public PrinterSettings Settings { get; }
        public PdfPrintScaleMode ScaleMode { get; set; } = PdfPrintScaleMode.Fit;
        public float Scale { get; set; } = 100f;
    }

    /// <summary>Raised once for each page before it is printed, so a handler can pick its paper source.</summary>
    public class PdfQueryPageSettingsEventArgs : QueryPageSettingsEventArgs
    {
        public PdfQueryPageSettingsEventArgs(PageSettings pageSettings, int pageNumber) : base(pageSettings)
        {
            PageNumber = pageNumber;
        }

        public int PageNumber { get; }
    }

    public delegate void PdfQueryPageSettingsEventHandler(object sender, PdfQueryPageSettingsEventArgs e);

    public enum PdfAssociatedFileRelationship { Source, Data, Alternative, Supplement, EncryptedPayload, FormData, Schema, Unspecified }

    public class PdfFileAttachment
    {
        public DateTimeOffset? CreationDate { get; set; }
        public DateTimeOffset? ModificationDate { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
        public PdfAssociatedFileRelationship Relationship { get; set; } = PdfAssociatedFileRelationship.Unspecified;
    }

    /// <summary>The invoice standard versions; one per schema version.</summary>
    public enum PdfZugferdVersion { Version1_0, Version2_0, Version2_1, Version2_3 }

    /// <summary>The invoice profiles; names follow the engine's own invoice profiles.</summary>
    public enum PdfZugferdConformanceLevel { Minimum, Basic, Comfort, Extended, BasicWL, EN16931, XRechnung }

    public class PdfPageRenderingParameters
    {
        private PdfPageRenderingParameters(float dpi) { Resolution = dpi; }
        public float Resolution { get; }
        public static PdfPageRenderingParameters CreateWithResolution(float dpi) => new PdfPageRenderingParameters(dpi);
    }
}
