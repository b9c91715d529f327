using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// The objects of one type read from an object text file (or every .txt file of a folder), by
    /// name, as the converters work on them and save them.
    /// </summary>
    public class TextObjectDictionary : Dictionary<string, TextObject>
    {
        /// <summary>
        /// Reads the objects of objectType ("Report"); each gets targetDllVersion as the AlveZa.Reports
        /// version it is converted for, when one is given. A folder is read with its sub-folders
        /// when recursive is set.
        /// </summary>
        public TextObjectDictionary(string fileName, Version targetDllVersion, string objectType = "Report", bool recursive = false)
        {
            string[] files = Directory.Exists(fileName)
                ? Directory.GetFiles(fileName, "*.txt", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                : fileName.Contains("*") ? Directory.GetFiles(Path.GetDirectoryName(fileName), Path.GetFileName(fileName))
                : new[] { fileName };
            foreach (string file in files)
            {
                foreach (TextObject textObject in file.EndsWith(".al", StringComparison.OrdinalIgnoreCase) ? AlObject(file) : new ObjectStorage(file).TextObjects.Values)
                {
                    if (!string.Equals(textObject.Type, objectType, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (targetDllVersion != null)
                        textObject.TargetDllVersion = targetDllVersion;
                    Add(textObject.Name, textObject);
                }
            }
        }

        /// <summary>
        /// The AL report object of an .al file (one object a file), with the layouts it names;
        /// none for another kind of object.
        /// </summary>
        static IEnumerable<TextObject> AlObject(string file)
        {
            string text = StringHelper.FixCrLf(File.ReadAllText(file));
            if (!Regex.IsMatch(text, @"^\s*report\s+\d+", RegexOptions.IgnoreCase))
                yield break;
            var textObject = new TextObject(text, file);
            textObject.LoadLayouts(file);
            yield return textObject;
        }

        /// <summary>
        /// Writes the objects to outputFileName (a folder, ending in a path separator or existing,
        /// gets the input's file name), or with separateFiles one file per object with its number
        /// after the name ("out50000.txt"). Text objects are renumbered by objectIdDelta, named
        /// "Name(oldId)" with appendOldId, and get comment ('#' standing for the old id) in their
        /// documentation. progress is told each object's number. An AL object read from a file of
        /// its own goes into a folder under that file's name, its layout beside it.
        /// </summary>
        public void Save(string outputFileName, string inputFileName, bool separateFiles, Action<int> progress, int objectIdDelta, bool appendOldId, string comment)
        {
            string folder = null;
            if (outputFileName.EndsWith("\\") || outputFileName.EndsWith("/") || Directory.Exists(outputFileName))
                outputFileName = Path.Combine(folder = outputFileName.TrimEnd('\\', '/'), Path.GetFileName(inputFileName));
            var all = new StringBuilder();
            foreach (TextObject textObject in Values)
            {
                progress?.Invoke(textObject.No);
                if (folder != null && textObject.IsAl && textObject.FileName != null)
                {
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, Path.GetFileName(textObject.FileName));
                    FileInfo layoutFile;
                    textObject.Save(file, file, out layoutFile);
                    continue;
                }
                int no = textObject.No;
                string text = textObject.IsAl ? textObject.TextDefinition : Renumber(textObject, objectIdDelta, appendOldId, comment, out no);
                if (separateFiles)
                {
                    string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputFileName)), Path.GetFileNameWithoutExtension(outputFileName) + no + Path.GetExtension(outputFileName));
                    Write(file, text + "\r\n");
                }
                else
                    all.Append(text).Append("\r\n");
            }
            if (!separateFiles && all.Length > 0)
                Write(outputFileName, all.ToString());
        }

        static string Renumber(TextObject textObject, int objectIdDelta, bool appendOldId, string comment, out int no)
        {
            string[] lines = textObject.TextDefinition.Split(new[] { "\r\n" }, StringSplitOptions.None);
            no = textObject.No + objectIdDelta;
            if (objectIdDelta != 0)
            {
                string name = appendOldId ? textObject.Name + "(" + textObject.No + ")" : textObject.Name;
                lines[0] = string.Format("OBJECT {0} {1} {2}", textObject.Type, no, name.Length > 30 ? name.Substring(0, 30) : name);
            }
            if (!string.IsNullOrEmpty(comment))
            {
                // The comment goes into the documentation block before the code's "    END."; a
                // block that closes right before it is extended.
                int end = Array.LastIndexOf(lines, "    END.");
                if (end > 0)
                {
                    var code = new List<string>(lines);
                    string line = "      " + comment.Replace("#", textObject.No.ToString());
                    if (code[end - 1] == "    }")
                        code.Insert(end - 1, line);
                    else
                        code.InsertRange(end, new[] { "    {", line, "    }" });
                    lines = code.ToArray();
                }
            }
            return string.Join("\r\n", lines);
        }

        static void Write(string fileName, string text)
        {
            using (BinaryWriter writer = Utils.CreateBinaryWriter(fileName))
                Utils.SaveAll(writer, text);
        }
    }
}
