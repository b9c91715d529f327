using System.Globalization;
using System.IO;
using System.Text;

namespace TalraRen
{
    /// <summary>
    /// Reading and writing ERP object text files, which are in the OEM code page.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The whole file as text: UTF-8 when it starts with a byte order mark, else in the OEM
        /// code page of the current culture.
        /// </summary>
        public static string GetAll(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(bytes);
        }

        public static BinaryWriter CreateBinaryWriter(string path)
        {
            return new BinaryWriter(File.Create(path));
        }

        /// <summary>
        /// Writes the text in the given code page, with no byte order mark.
        /// </summary>
        public static void SaveAll(BinaryWriter writer, string text, int codePage)
        {
            writer.Write(Encoding.GetEncoding(codePage).GetBytes(text));
        }
    }
}
