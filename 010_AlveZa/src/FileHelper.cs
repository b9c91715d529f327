/*
 * Deletes a file and returns false instead of throwing on any failure. A file that does not exist
 * yields true, since FileInfo.Delete does not throw for it.
 */
using System.IO;

namespace AlveZa.IO
{
    public class FileHelper
    {
        public static bool TryDelete(string fileName)
        {
            return TryDelete(new FileInfo(fileName));
        }

        public static bool TryDelete(FileInfo fileInfo)
        {
            try
            {
                fileInfo.Delete();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
