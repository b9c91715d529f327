using System;
using Microsoft.Win32;

namespace AlveZa
{
    public static class DotNetFrameworkHelper
    {
        // The lowest release number of each .NET Framework 4.5+ version, newest first. 4.8 is written
        // 4.8.0, as callers compare with "4.8.0" (4.8 with no build number is less than that).
        private static readonly int[] Releases = { 528040, 461808, 461308, 460798, 394802, 394254, 393295, 379893, 378675, 378389 };
        private static readonly Version[] Versions = { new Version(4, 8, 0), new Version(4, 7, 2), new Version(4, 7, 1), new Version(4, 7), new Version(4, 6, 2), new Version(4, 6, 1), new Version(4, 6), new Version(4, 5, 2), new Version(4, 5, 1), new Version(4, 5) };

        /// <summary>
        /// The installed .NET Framework 4 version, from its setup's Release value. A runtime without
        /// that value (Mono) carries the 4.8 class library.
        /// </summary>
        public static Version GetVersion()
        {
            var release = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
            if (release == null)
                return Type.GetType("Mono.Runtime") != null ? new Version(4, 8, 0) : new Version(4, 0);
            for (int i = 0; i < Releases.Length; i++)
                if ((int)release >= Releases[i])
                    return Versions[i];
            return new Version(4, 0);
        }
    }
}
