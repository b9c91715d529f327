/*
 * Deletes a directory while tolerating short-lived locks, and reports success as a bool instead of
 * throwing.
 */
using System;
using System.Threading;
using System.IO;

namespace AlveZa.IO
{
    public class DirectoryHelper
    {
        public static bool TryDelete(DirectoryInfo directoryInfo)
        {
            return TryDelete(directoryInfo, false);
        }
        public static bool TryDelete(DirectoryInfo directoryInfo, bool recursive)
        {
            // An IOException is retried for up to 100 attempts, with a 100 ms pause after each, so
            // about ten seconds at most. A directory that is already gone counts as success. Any
            // other exception returns false at once. DirectoryNotFoundException derives from
            // IOException, so its catch must stay before the IOException catch.
            bool retryable;
            int retrycount=100;
            do
            {
                retryable = false;
                try
                {
                    directoryInfo.Delete(recursive);
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (IOException)
                {
                    retryable = true;
                }
                catch (Exception)
                {
                    return false;
                }
                if (retryable)
                {
                    Thread.Sleep(100);
                }
                retrycount--;
            }
            while (retryable && retrycount > 0);
            return false;
        }
    }
}
