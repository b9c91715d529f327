/*
 * Deletes one file, turning any exception into a false result.
 */
using System.IO;

namespace AlveZa
{
    public class FileHelper
    {
        public static bool TryDelete(FileInfo fileInfo)
        {
            try
            {
                // FileInfo.Delete does not throw for a missing file, so an absent file also
                // returns true.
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
