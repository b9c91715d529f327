using System;
using System.Drawing;

namespace AlveZa
{
    /// <summary>
    /// The conversion of C/AL text objects to AL extension objects. Not in this build (see the
    /// README): it answers with that error, which the callers report as a failed conversion.
    /// </summary>
    public static class Txt2Al
    {
        /// <summary>
        /// Null when the objects were converted, else the error.
        /// </summary>
        public static string Convert(string appSymbols, TextObjectDictionary textObjects, int objectIdDelta, Action<string> resetProgress, Action<int> updateProgress, Action<Color, string> writeMessage, string outputFolder, bool useAlveZaControlNames, string baselineFileName, bool createTranslationFiles, int nextExtensionObjectId)
        {
            string error = "Converting C/AL text to AL is not in this build.";
            writeMessage?.Invoke(Color.Red, error);
            return error;
        }
    }
}
