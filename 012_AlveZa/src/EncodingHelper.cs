using System.Text;

namespace AlveZa
{
    public static class EncodingHelper
    {
        /// <summary>
        /// The encoding the converter writes object text files in: UTF-8 without the byte order
        /// mark (the ERP's text import does not expect one), any other code page as it is.
        /// </summary>
        public static Encoding GetSpecialEncoding(Encoding encoding)
        {
            return encoding.CodePage == Encoding.UTF8.CodePage ? new UTF8Encoding(false) : encoding;
        }
    }
}
