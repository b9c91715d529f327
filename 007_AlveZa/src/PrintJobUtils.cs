/*
 * Takes hold of a print job file by moving it to a uniquely named temporary file and then checking
 * that the moved copy can be opened and read. CaptureFile keeps retrying while the source still
 * exists, for up to 60 seconds. It returns the captured copy on success and null when the source
 * disappears or time runs out.
 */
using DirectPrintUtils;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace AlveZa
{
    class PrintJobUtils
    {
        internal static FileInfo CaptureFile(FileInfo jobFile)
        {
            // The name joins the process id and a Guid in "n" format (32 hex digits, no hyphens),
            // e.g. alveza-client-print-4321-<32 hex digits>.tmp, so captures by concurrent agents
            // get distinct names.
            var capturedJobFilePath = Path.Combine(Path.GetTempPath(),
                                      String.Format("alveza-client-print-{0}-{1:n}.tmp",
                                                    Process.GetCurrentProcess().Id,
                                                    Guid.NewGuid()));

            var startTime = DateTime.Now;

            // The loop also stops once the source is gone, e.g. after another process moved it
            // first, and then yields null.
            while (File.Exists(jobFile.FullName) && (DateTime.Now - startTime).TotalSeconds < 60)
            {
                try
                {
                    // Try to move the file
                    File.Move(jobFile.FullName, capturedJobFilePath);

                    // isReadable is true when the captured file could be opened and read, i.e. it
                    // is usable.
                    bool isReadable = false;
                    var checkStart = DateTime.Now;
                    while ((DateTime.Now - checkStart).TotalSeconds < 10)
                    {
                        try
                        {
                            using (FileStream stream = File.OpenRead(capturedJobFilePath))
                                stream.ReadByte();

                            isReadable = true;
                            break;
                        }
                        catch
                        {
                        }
                        Thread.Sleep(100);
                    }

                    // The copy is moved back and an IOException is thrown, so the catch below
                    // treats an unreadable copy like a failed move and the next pass retries after
                    // 100 ms.
                    if (!isReadable)
                    {
                        File.Move(capturedJobFilePath, jobFile.FullName);
                        throw new IOException("Captured file '" + capturedJobFilePath + "' is locked by another process and cannot be accessed.");
                    }

                    return new FileInfo(capturedJobFilePath);
                }
                catch (IOException)
                {
                    // File is locked (e.g. still being written by another process)
                    // Wait a short time before retrying
                    Thread.Sleep(100);
                }
            }
            return null;
        }
    }
}
