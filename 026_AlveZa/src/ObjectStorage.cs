/*
 * Loads a text export of objects into memory and writes chosen ones back out. The constructor
 * decodes the whole file with the OEM code page of the system culture. It cuts the text into
 * blocks that start with "OBJECT " and end at the next line beginning with "}", and keeps only
 * blocks starting with "OBJECT Report", keyed by their Name. CreateTextWriter reuses CodePage, so
 * Save and SaveAsSeparateFiles write in the encoding the file was read with.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AlveZa
{
    public class ObjectStorage
    {
        public int CodePage;

        internal readonly string FileName;
        [DllImport("kernel32.dll")]
        internal static extern int GetSystemDefaultLCID();

        /// <summary>
        /// Holds Report objects only; a second Report with the same Name makes Dictionary.Add throw
        /// ArgumentException in the constructor.
        /// </summary>
        public readonly Dictionary<string, TextObject> TextObjects = new Dictionary<string, TextObject>();

        public ObjectStorage(string FileName)
        {
            if (Directory.Exists(FileName))
            {
                throw new Exception(string.Format("You have specified the directory '{0}' where a file name was expected.", FileName));
            }

            CultureInfo cultureInfo;
            try
            {
                cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(GetSystemDefaultLCID());
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // No kernel32 (Mono or .NET on Linux): the installed culture stands for the system locale.
                cultureInfo = CultureInfo.InstalledUICulture;
            }
            CodePage = cultureInfo.TextInfo.OEMCodePage;

            this.FileName = FileName;
            FileStream fileStream = File.OpenRead(FileName);
            StreamReader streamReader = new StreamReader(fileStream, Encoding.GetEncoding(CodePage));

            // Read entire file

            string Body = streamReader.ReadToEnd();
            streamReader.Close();
            fileStream.Close();

            // Split into objects

            int line_idx = 0;
            int iOBJECT = 0;
            // The first search matches "OBJECT " from offset 0; later searches need it right after
            // a CRLF, that is at the start of a line.
            while ((iOBJECT = Body.IndexOf((iOBJECT == 0 ? "" : "\r\n") + "OBJECT ", iOBJECT)) != -1)
            {
                if (line_idx > 0)
                {
                    // Skips the CRLF so the block begins at "OBJECT"; line_idx is 0 only before
                    // the first block is taken.
                    iOBJECT += "\r\n".Length; // position after CRLF
                }
                int iNextOBJECT;
                // The block ends at the first following line that begins with "}", and the "}" is
                // kept.
                if ((iNextOBJECT = Body.IndexOf("\r\n}", iOBJECT)) != -1)
                {
                    iNextOBJECT += "\r\n}".Length;
                    string ObjectText = Body.Substring(iOBJECT, iNextOBJECT - iOBJECT);

                    TextObject to = new TextObject(ObjectText, line_idx, FileName);
                    if (ObjectText.StartsWith("OBJECT Report"))
                    {
                        TextObjects.Add(to.Name, to);
                    }

                    int LineStart = 0;
                    // Adds one for the CRLF after "}" plus one per newline inside. E.g. "OBJECT
                    // Report 1 A\r\n{\r\n}" has two newlines, so line_idx goes 0 to 3, the
                    // zero-based line of the next OBJECT.
                    line_idx++;
                    while ((LineStart = ObjectText.IndexOf("\n", LineStart)) >= 0)
                    {
                        line_idx++;
                        LineStart++;
                    }

                    iOBJECT = iNextOBJECT;
                }
                else
                {
                    throw new Exception(string.Format("Unexpected end of file after line {0}", iOBJECT));
                }
            }
        }

        /// <summary>
        /// Replaces any existing file; the caller must dispose the returned writer.
        /// </summary>
        public TextWriter CreateTextWriter(string OutputFileName)
        {
            if (File.Exists(OutputFileName))
            {
                File.Delete(OutputFileName);
            }
            return new StreamWriter(File.Create(OutputFileName), Encoding.GetEncoding(CodePage));
        }

        // Save several files with the object number suffixed to the file name

        public void SaveAsSeparateFiles(string OutputFileName)
        {
            foreach (TextObject to in TextObjects.Values)
            {
                // The text of to.No goes between the base name and the extension, in the output
                // file's directory.
                string f = Path.Combine(Path.GetDirectoryName(OutputFileName),
                    Path.GetFileNameWithoutExtension(OutputFileName) + to.No + Path.GetExtension(OutputFileName));
                using (TextWriter tw = CreateTextWriter(f))
                {
                    tw.WriteLine(to.TextDefinition);
                }
            }
        }

        public void Save(string OutputFileName, string ObjectName = null)
        {
            using (TextWriter tw = CreateTextWriter(OutputFileName))
            {
                foreach (TextObject to in TextObjects.Values)
                {
                    // A null ObjectName writes every stored object; a name with no match leaves an
                    // empty file.
                    if (ObjectName == null || to.Name == ObjectName)
                    {
                        tw.WriteLine(to.TextDefinition);
                    }
                }
            }
        }
    }
}
