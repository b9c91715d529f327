using System;

namespace AlveZa
{
    /// <summary>
    /// Rewrites AL code without WITH statements. Not in this build (see the README): it answers
    /// that nothing was converted.
    /// </summary>
    public static class WithRemover
    {
        /// <summary>
        /// True when the objects were converted.
        /// </summary>
        public static bool Convert(string appSymbols, TextObjectDictionary textObjects, bool fromText, Action<int> updateProgress)
        {
            return false;
        }
    }
}
