using System;

namespace AlveZa
{
    /// <summary>What the save paths ask of the main window while it shows its busy indicator.</summary>
    public class MainWindowHelper
    {
        public static MainWindowHelper Instance { get; } = new MainWindowHelper();

        /// <summary>Hides the busy indicator before a message is shown; null while none is shown.</summary>
        public Action HideDonut { get; set; }
    }

    /// <summary>A save failed on a setting; the message tells which to change in the settings dialog.</summary>
    public class OpenSettingsException : Exception
    {
        public OpenSettingsException(string message) : base(message) { }
    }
}
