namespace TalraRen
{
    /// <summary>A caption of the layout held with its languages, as the engine reads it.</summary>
    public partial class MultiLanguageString
    {
        private readonly string text;

        public MultiLanguageString(string text)
        {
            this.text = text;
        }

        /// <summary>The text for languageId, else for fallbackLanguageId, else the English or first one.</summary>
        public string Caption(int languageId, int fallbackLanguageId)
        {
            return GetResourceML(text, languageId, fallbackLanguageId, true);
        }
    }
}
