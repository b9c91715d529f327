using System.Globalization;
using System.IO;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// Object text files as the PowerShell module (018) and the converters read and write them.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// The code page of ERP object text files here: the OEM code page of the current culture.
        /// </summary>
        public static int GetSystemDefaultCodePage()
        {
            return CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
        }

        /// <summary>
        /// The whole file in that code page; UTF-8 when it starts with a byte order mark.
        /// </summary>
        public static string GetAll(string path, int codePage)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            return Encoding.GetEncoding(codePage).GetString(bytes);
        }

        public static BinaryWriter CreateBinaryWriter(string path)
        {
            return TalraRen.Utils.CreateBinaryWriter(path);
        }

        /// <summary>
        /// Writes the text in the system default code page.
        /// </summary>
        public static void SaveAll(BinaryWriter writer, string text)
        {
            TalraRen.Utils.SaveAll(writer, text, GetSystemDefaultCodePage());
        }
    }
}
