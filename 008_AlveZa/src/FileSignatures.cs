/*
 * Identifies content from its leading bytes and turns a byte array into either an image wrapper or
 * decoded text. A fixed table pairs byte prefixes with a content kind and, for images, a drawing
 * format. Detect walks the table in order and the first matching prefix wins, so earlier entries
 * take precedence over later ones. FromByteArray builds on Detect to choose between its two kinds
 * of result.
 */
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;

internal sealed partial class FileSignatures
{
    private static FileSignature[] signatures = new FileSignature[]
    {
        new FileSignature(Encoding.ASCII.GetBytes(StringLookup.Get(1335178226)), ContentKind.Image, ImageFormat.Bmp),
        new FileSignature(new byte[] { 137, 80, 78, 71 }, ContentKind.Image, ImageFormat.Png),
        new FileSignature(new byte[] { 255, 216, 255 }, ContentKind.Image, ImageFormat.Jpeg),
        new FileSignature(Encoding.ASCII.GetBytes(StringLookup.Get(1335178233)), ContentKind.Pdf, null),
        new FileSignature(new byte[] { 239, 187, 191 }, ContentKind.UTF8, null),
        new FileSignature(new byte[] { 254, 255 }, ContentKind.UTF16, null),
        new FileSignature(new byte[] { 255, 254 }, ContentKind.UTF16, null),
        new FileSignature(Encoding.ASCII.GetBytes(StringLookup.Get(1335178214)), ContentKind.Image, ImageFormat.Gif),
        new FileSignature(new byte[] { 73, 73, 42 }, ContentKind.Image, ImageFormat.Tiff),
        new FileSignature(new byte[] { 77, 77, 0, 42 }, ContentKind.Image, ImageFormat.Tiff)
    };

    private static Regex pattern = new Regex(StringLookup.Get(1335178195), RegexOptions.Compiled);

    /// <summary>The kind the leading bytes show; bytes that no signature starts are Text.</summary>
    internal static ContentKind Detect(byte[] bytes)
    {
        // The result is one of the kinds listed in the table, or Text when no prefix matches,
        // including for null or too-short input.
        foreach (var signature in signatures)
        {
            if (signature.StartsOf(bytes))
                return signature.Kind;
        }
        return ContentKind.Text;
    }

    /// <summary>
    /// Images and PDFs come back as ImageBytes, text (with or without a byte-order mark) as a
    /// string.
    /// </summary>
    internal static object FromByteArray(byte[] bytes)
    {
        var kind = Detect(bytes);
        if (kind == ContentKind.Image || kind == ContentKind.Pdf)
            return new AlveZa.ImageBytes(kind, bytes);
        // UTF8 and UTF16 reach this point along with Text. The reader detects a byte-order mark
        // and strips it, and uses UTF-8 when there is none.
        using (var reader = new System.IO.StreamReader(new System.IO.MemoryStream(bytes), Encoding.UTF8, true))
            return reader.ReadToEnd();
    }

    internal enum ContentKind
    {
        Image,
        Pdf,
        Text,
        UTF8,
        UTF16,
        X509
    }

    private sealed partial class FileSignature
    {
        public FileSignature(byte[] magic, ContentKind kind, ImageFormat format)
        {
            Magic = magic;
            Kind = kind;
            Format = format;
        }

        public bool StartsOf(byte[] bytes)
        {
            // A null array, or one shorter than the prefix, never matches, which keeps the index
            // loop in bounds.
            if (bytes == null || bytes.Length < Magic.Length)
                return false;
            for (int i = 0; i < Magic.Length; i++)
            {
                if (bytes[i] != Magic[i])
                    return false;
            }
            return true;
        }

        public byte[] Magic;
        public ContentKind Kind;
        public ImageFormat Format;
    }

    internal sealed class SignatureHolder
    {
        internal byte[] Bytes;
    }
}
