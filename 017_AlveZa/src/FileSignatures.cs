/*
 * Holds a fixed table of leading byte sequences that identify file formats, pairing each with a
 * FileType kind and, for image kinds, the System.Drawing ImageFormat that matches it. Each
 * sequence is a static byte array built once, either from literal bytes or from an ASCII string,
 * and the entries reference those arrays directly. TIFF and UTF-16 each get two entries, one per
 * byte order, which map to the same kind and format. A compiled regular expression for
 * base64-shaped text sits alongside the table.
 */
using System.Text;
using System.Text.RegularExpressions;

sealed class FileSignatures
{
    private static readonly byte[] HeaderBMP = Encoding.ASCII.GetBytes("BM");
    private static readonly byte[] HeaderPNG = { 0x89, 0x50, 0x4E, 0x47 };
    private static readonly byte[] HeaderJPEG = { 0xFF, 0xD8, 0xFF };
    private static readonly byte[] HeaderPDF = Encoding.ASCII.GetBytes("%PDF-");
    private static readonly byte[] HeaderUTF8 = { 0xEF, 0xBB, 0xBF };
    private static readonly byte[] HeaderUTF16BE = { 0xFE, 0xFF };
    private static readonly byte[] HeaderUTF16LE = { 0xFF, 0xFE };
    private static readonly byte[] HeaderGif = Encoding.ASCII.GetBytes("GIF8");
    /// <summary>
    /// TIFF begins with "II" followed by 42 or "MM" followed by 0 and 42, covering both byte orders.
    /// </summary>
    private static readonly byte[] HeaderTIFFLittleEndian = { 73, 73, 42 };
    private static readonly byte[] HeaderTIFFBigEndian = { 77, 77, 0, 42 };

    /// <summary>
    /// Text and X509 have no entry in the signature table, so no signature maps to them.
    /// </summary>
    internal enum FileType
    {
        Image,
        Pdf,
        Text,
        UTF8,
        UTF16,
        X509
    }

    /// <summary>
    /// One row of the signature table; ImageFormat is set only for Image entries and is null for
    /// Pdf, UTF8 and UTF16.
    /// </summary>
    private sealed class SignatureEntry
    {
        internal byte[] Signature;
        internal FileType Kind;
        internal System.Drawing.Imaging.ImageFormat ImageFormat;
    };

    internal sealed class Payload2
    {
        internal byte[] data;
    }

    /// <summary>
    /// Ten entries: six images, one Pdf, one UTF8 and two UTF16; the two TIFF entries share
    /// ImageFormat.Tiff and the two UTF16 entries share FileType.UTF16.
    /// </summary>
    private static SignatureEntry[] contents = new SignatureEntry[]
    {
        new SignatureEntry
        {
            Signature = HeaderBMP,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Bmp
        },
        new SignatureEntry
        {
            Signature = HeaderPNG,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Png
        },
        new SignatureEntry
        {
            Signature = HeaderJPEG,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Jpeg
        },
        new SignatureEntry
        {
            Signature = HeaderPDF,
            Kind = FileType.Pdf,
            ImageFormat = null
        },
        new SignatureEntry
        {
            Signature = HeaderUTF8,
            Kind = FileType.UTF8,
            ImageFormat = null
        },
        new SignatureEntry
        {
            Signature = HeaderUTF16BE,
            Kind = FileType.UTF16,
            ImageFormat = null
        },
        new SignatureEntry
        {
            Signature = HeaderUTF16LE,
            Kind = FileType.UTF16,
            ImageFormat = null
        },
        new SignatureEntry
        {
            Signature = HeaderGif,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Gif
        },
        new SignatureEntry
        {
            Signature = HeaderTIFFLittleEndian,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Tiff
        },
        new SignatureEntry
        {
            Signature = HeaderTIFFBigEndian,
            Kind = FileType.Image,
            ImageFormat = System.Drawing.Imaging.ImageFormat.Tiff
        }
    };

    /// <summary>
    /// Anchored at both ends, it accepts only the 64 base64 alphabet characters followed by at most
    /// three '=' characters; the length is not checked against a multiple of four, and an empty
    /// string also matches.
    /// </summary>
    private static Regex base64Regex = new Regex("^[A-Za-z0-9+/]*={0,3}$", RegexOptions.Compiled);
}
