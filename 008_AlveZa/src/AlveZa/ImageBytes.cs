/*
 * Holds picture or PDF bytes together with a content kind, and converts them to and from a base64
 * text form. Serialize writes an ASCII version prefix, then the kind as an int, the byte length
 * and the bytes. Deserialize looks at the start of the base64 text to pick one of three inputs:
 * that versioned form, raw PDF bytes, or a picture that ConvertImage may turn into PDF through
 * Utils.TryGetPdf. ToImage and ToImageOrPdf turn the stored bytes back into a System.Drawing
 * image, or pass the PDF bytes on unchanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace AlveZa
{        
    public partial class ImageBytes
    {
        internal ImageBytes(FileSignatures.ContentKind imageKind, byte[] imageData)
        {
            ImageKind = imageKind;
            ImageData = imageData;
        }

        internal byte[] ImageData;
        internal FileSignatures.ContentKind ImageKind;

        /// <summary>FNV-1a of the bytes, so that the same picture is written to a page stream once.</summary>
        internal uint Hash
        {
            get
            {
                // FNV-1a 32-bit offset basis. Each byte is XORed in and then multiplied by the FNV
                // prime, and the product wraps at 32 bits. For empty ImageData the result is
                // 2166136261. The hash is recomputed over every byte on each get.
                uint hash = 2166136261;
                foreach (byte b in ImageData)
                    hash = (hash ^ b) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// Reads the layout that Write produces: an Int32 kind, an Int32 length, then that many
        /// bytes. The kind is cast without checking, so an unknown number becomes an undefined enum
        /// value, which ToImage and ToImageOrPdf reject.
        /// </summary>
        internal static ImageBytes Read(BinaryReader br)
        {            
            int enumType = br.ReadInt32();
            int byteLen = br.ReadInt32();
            byte[] bytes = br.ReadBytes(byteLen);
            return new ImageBytes((FileSignatures.ContentKind)enumType, bytes);
        }

        internal void Write(BinaryWriter bw)
        {            
            bw.Write((int)ImageKind);
            bw.Write(ImageData.Length);
            bw.Write(ImageData);
        }

        /// <summary>
        /// Image.FromStream throws on bytes that are not a decodable picture. When TryGetPdf
        /// succeeds, its output replaces the original bytes and the kind becomes Pdf.
        /// </summary>
        static ImageBytes ConvertImage(string base64string)
        {
            byte[] bytes = Convert.FromBase64String(base64string);            
            if (Utils.TryGetPdf(Image.FromStream(new MemoryStream(bytes)), out byte[] pdfBytes))            
                return new ImageBytes(FileSignatures.ContentKind.Pdf, pdfBytes);            
            else                            
                return new ImageBytes(FileSignatures.ContentKind.Image, bytes);
        }

        internal string Serialize()
        {
            using (var ms=new MemoryStream())
            {                
                using (var bw = new BinaryWriter(ms))
                {
                    bw.Write(System.Text.Encoding.ASCII.GetBytes(StringLookup.gp(1335179763))); //Version prefix
                    Write(bw);
                }

                return System.Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static ImageBytes Deserialize(string base64string)
        {            
            // The prefix is matched on the encoded base64 text, not on the decoded bytes.
            if (base64string.StartsWith(StringLookup.gp(1335179769)))
            {                
                using (var ms=new MemoryStream(Convert.FromBase64String(base64string)))
                {                    
                    using (var br = new BinaryReader(ms))
                    {
                        //Skip the bytes with version
                        br.ReadBytes(3);
                        // Read expects the stream to sit just past the prefix. So the three bytes
                        // skipped here must match the length of the prefix that Serialize writes.
                        return Read(br);
                    }
                }
            }

            if (base64string.StartsWith(StringLookup.gp(1335179750)))            
                return new ImageBytes(FileSignatures.ContentKind.Pdf, Convert.FromBase64String(base64string));                        

            return ConvertImage(base64string);
        }

        /// <summary>
        /// Convert the imageBytes to an image instance
        /// </summary>
        public System.Drawing.Image ToImage()
        {
            switch (ImageKind)
            {
                case FileSignatures.ContentKind.Image:
                    // The MemoryStream is left open because a GDI+ Image needs its source stream
                    // for as long as the image lives.
                    return Image.FromStream(new MemoryStream(ImageData));
                default:
                    throw new Exception(String.Format(StringLookup.gp(1335179730), ImageKind));
            };
        }

        /// <summary>
        /// Convert the imageBytes to an object containing either an image or pdfbytes
        /// </summary>
        public ImageOrPdf ToImageOrPdf()
        {
            switch (ImageKind)
            {
                case FileSignatures.ContentKind.Image:                    
                    return new ImageOrPdf(Image.FromStream(new MemoryStream(ImageData)), null);                
                case FileSignatures.ContentKind.Pdf:
                    return new ImageOrPdf(null, ImageData);                
                default:
                    throw new Exception(String.Format(StringLookup.gp(1335179730), ImageKind));
            };
        }
    }
}
