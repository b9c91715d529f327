/*
 * Deletes a directory, retrying while the delete fails with an I/O error, and reports the outcome
 * as a bool instead of throwing.
 */
using System.IO;
using System.Threading;

namespace AlveZa
{
    public class DirectoryHelper
    {
        // Returns true if successful. 
        public static bool TryDelete(DirectoryInfo directoryInfo)
        {
            // Non-recursive, so deleting a directory that still has contents fails.
            return DirectoryHelper.TryDelete(directoryInfo, false);
        }

        public static bool TryDelete(DirectoryInfo directoryInfo, bool recursive)
        {
            bool retry;
            // Allows 100 attempts with a 100 ms pause after each failure, giving up after roughly
            // 10 seconds of sleeping.
            int retryCount = 100;

            do
            {
                retry = false;
                try
                {
                    directoryInfo.Delete(recursive);
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    // An already absent directory counts as success. This catch must stay before
                    // the IOException catch, since DirectoryNotFoundException derives from it and
                    // would otherwise be retried.
                    return true;
                }
                catch (IOException)
                {
                    // Other I/O errors, such as a file in use or a non-empty directory without
                    // recursive, are retried.
                    retry = true;
                }
                catch
                {
                    // Don't retry
                    return false;
                }
                if (retry)
                {
                    Thread.Sleep(100);
                }
                // Trace: the count goes 100, 99 … 0, and the loop exits after the 100th failed
                // attempt.
                retryCount--;
            } while (retry && retryCount > 0);

            // If we hit this point, we've hit our retry limit.
            return false;
        }
    }
}
