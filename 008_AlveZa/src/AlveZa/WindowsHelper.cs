using System;

namespace AlveZa
{
    internal static class WindowsHelper
    {
        /// <summary>Version of the operating system the engine runs on.</summary>
        internal static Version OSVersion => Environment.OSVersion.Version;
    }
}
