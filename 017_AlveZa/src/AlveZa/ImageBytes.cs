using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// Will either contain or not an image or a PDF. Not both.
    /// </summary>
    public partial class ImageBytes
    {
        internal byte[] Content;
        internal ImageFactory.ImageKind Kind;

        /// <summary>
        /// Reads the layout Write produces: Int32 kind, Int32 length, then the bytes. The kind is
        /// not range-checked, so an unknown value only throws later in ToImage or ToImageOrPdf.
        /// </summary>
        internal static ImageBytes Read(BinaryReader reader)
        {
            ImageFactory.ImageKind t;
            int value = reader.ReadInt32();
            t = (ImageFactory.ImageKind)value;

            int length = reader.ReadInt32();
            byte[] bytes = reader.ReadBytes(length);

            return new ImageBytes(t, bytes);
        }

        /// <summary>
        /// Content of 1000 bytes becomes 4 + 4 + 1000 = 1008 bytes, and Read expects this same
        /// order.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write((int)Kind);
            writer.Write(Content.Length);
            writer.Write(Content);
        }

        /// <summary>
        /// Load from BASE64 bytes)
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private static ImageBytes FromBase64PDFOrImage(string base64)
        {
            var bytes = Convert.FromBase64String(base64);

            // Image.FromStream throws on bytes that are not a readable image. When Utils.TryGetPdf
            // yields PDF bytes, they replace the decoded ones.
            if (Utils.TryGetPdf(Image.FromStream(new MemoryStream(bytes)), out var pdfBytes))
                return new ImageBytes(ImageFactory.ImageKind.Pdf, pdfBytes);

            return new ImageBytes(ImageFactory.ImageKind.Image, bytes);
        }

        internal string ToBase64()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    //Write header file
                    w.Write(Convert.FromBase64String(RdlContext.ImageBytesHeaderFile));
                    Write(w);
                }
                // ToArray runs after the writer is disposed, so its data is flushed. MemoryStream
                // allows ToArray after closing.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Load from BASE64 bytes: Try to parse the identifying header, then another and then fallback to PDF detection
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        internal static ImageBytes Parse(string base64)
        {
            if (base64.StartsWith(RdlContext.ImageBytesHeaderFile))
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64)))
                {
                    using (BinaryReader r = new BinaryReader(ms))
                    {
                        // This count must equal the decoded length of the header ToBase64 writes,
                        // or Read starts at the wrong offset.
                        r.ReadBytes(3);
                        return Read(r);
                    }
                }
            }
            else if (base64.StartsWith(RdlContext.PdfOnlyHeaderFile))
            {
                // It's a PDF stream
                return new ImageBytes(ImageFactory.ImageKind.Pdf, Convert.FromBase64String(base64));
            }

            return FromBase64PDFOrImage(base64);
        }

        /// <summary>
        /// Convert to an image
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public Image ToImage()
        {
            if (Kind != ImageFactory.ImageKind.Image)
                throw new Exception(string.Format(Constants.TextErrorLayoutImageType, Kind));
            // The stream stays open because GDI+ reads it for the whole life of the Image.
            return Image.FromStream(new MemoryStream(Content));
        }

        /// <summary>
        /// Convert to an image or PDF
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public ImageOrPdf ToImageOrPdf()
        {
            switch (Kind)
            {
                case ImageFactory.ImageKind.Image:
                    return new ImageOrPdf(Image.FromStream(new MemoryStream(Content)), null);

                case ImageFactory.ImageKind.Pdf:
                    return new ImageOrPdf(null, Content);

                default:
                    throw new Exception(string.Format(Constants.TextErrorLayoutImageType, Kind));
            }
        }
    }
}
