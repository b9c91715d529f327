namespace TalraRen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    /// <summary>
    /// A utility class concerning AddIns
    /// </summary>
    public class AddIns
    {
        /// <summary>
        /// The AddIn class (includes a filename and a version)
        /// </summary>
        public class AddIn
        {
            /// <summary>
            /// The add-in file
            /// </summary>
            public FileInfo AddinFile;
            /// <summary>
            /// The version
            /// </summary>
            public Version Version;

            /// <summary>
            /// Returns the version as the object string
            /// </summary>
            public override string ToString()
            {
                // Throws NullReferenceException if Version was never set; GetAddIns always sets
                // it.
                return Version.ToString();
            }

            /// <summary>
            /// Gets a sorted dictionary key out of the AddIn object
            /// </summary>
            /// <value>
            /// The key.
            /// </value>
            public string Key
            {
                get
                {
                    return GetKey(this);
                }
            }

            /// <summary>
            /// Gets a sorted dictionary key out of the AddIn object
            /// </summary>
            /// <param name="addin">The add-in.</param>
            /// <returns></returns>
            public static string GetKey(AddIn addin)
            {
                return addin.Version.Major.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Minor.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Build.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Revision.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
            }
        }

        /// <summary>
        /// The AddIn sorted dictionary
        /// </summary>
        public class AddInDictionary : SortedDictionary<string, AddIn> { }

        private static AddIn _Latest;

        /// <summary>
        /// Gets a dictionary of AddIns found in the AddIns folder of ReportsAlveZa
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        public static AddInDictionary GetAddIns()
        {
            var addinPath = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Add-ins", "ReportsAlveZa"));

            if (!addinPath.Exists)
            {
                // On a 64-bit OS, ProgramW6432 points a 32-bit process at the native Program Files
                // rather than the x86 one (Windows only; elsewhere Program Files it is).
                addinPath = new DirectoryInfo(Path.Combine((Environment.Is64BitOperatingSystem ? Environment.GetEnvironmentVariable("ProgramW6432") : null) ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Reports AlveZa", "Add-ins", "ReportsAlveZa"));
            }

            if (!addinPath.Exists)
            {
                // Latest and GetTargetDllVersion pass this exception on to their callers.
                throw new DirectoryNotFoundException(string.Format("Add-ins folder not found in '{0}'", addinPath.FullName));
            }

            var files = addinPath.GetFiles("AlveZa.Reports*.dll", SearchOption.AllDirectories);

            var ret = new AddInDictionary();
            // Takes the four numeric parts right before ".dll", e.g. "AlveZa.Reports.2.1.0.5.dll"
            // gives 2.1.0.5.
            var versionRegEx = new System.Text.RegularExpressions.Regex(@"(?<version>[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)(?:\.dll)$");
            foreach (FileInfo fi in files)
            {
                var match = versionRegEx.Match(fi.Name);
                AddIn addin = null;
                if (match.Success)
                {
                    addin = new AddIn() { AddinFile = fi, Version = new Version(match.Groups["version"].Value) };
                } else {
                    // try the file version on the dll then
                    try
                    {
                        // A file without a parseable file version (including a null FileVersion)
                        // makes Version throw, and the catch skips that file.
                        addin = new AddIn() { AddinFile = fi, Version = new Version(FileVersionInfo.GetVersionInfo(fi.FullName).FileVersion) };
                    } catch
                    {
                        // in all cases igrnore the file
                        continue;
                    }
                }
                // Keeps the first file found for each version and drops anything below 2.0.
                if (!ret.ContainsKey(addin.Key) && addin.Version >= new Version(2, 0))
                {
                    // 1.9.9.j no longer wanted
                    ret.Add(addin.Key, addin);
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the latest add-in found.
        /// </summary>
        /// <value>
        /// The latest add-in found.
        /// </value>
        public static AddIn Latest
        {
            get
            {
                if (_Latest == null)
                {
                    var addins = GetAddIns();
                    // The dictionary is sorted by key, so the last entry is the highest version. A
                    // null result is not cached, so the folder is searched again on the next call.
                    if (addins.Count > 0) _Latest = addins.ElementAt(addins.Count - 1).Value;
                }
                return _Latest;
            }
        }

#if NETFRAMEWORK
        /// <summary>
        /// Populates the combo box with AddIns found on the local harddisk
        /// </summary>
        /// <param name="cb">The cb.</param>
        /// <param name="addins">The addins dictionary.</param>
        /// <param name="selected">The selected AddIn</param>
        public static void PopulateComboBox(ComboBox cb, AddInDictionary addins, string selected)
        {
            cb.Items.Clear();

            // Adds newest first, so index 0 is the latest version; the default below relies on
            // this.
            foreach (var addin in addins.Values.Reverse())
            {
                // make it distinct!
                if (!cb.Items.Contains(addin))
                {
                    var i = cb.Items.Add(addin);
                    // Needs an exact string match: "2.1" does not select 2.1.0.0.
                    if (selected == addin.Version.ToString())
                    {
                        cb.SelectedIndex = i;
                    }
                }
            }
            // always pick the latest
            if (cb.SelectedIndex == -1 && cb.Items.Count > 0 && string.IsNullOrEmpty(selected))
            {
                cb.SelectedIndex = 0;
            } else if (cb.SelectedIndex == -1) {
                // keep the version of the report if unknown (to avoid wiping out the version info: it might load in 10.5 user)
                cb.Text = selected ?? "";
            } 
        }

#endif
        // designer value = DTS.ReportingAddinVersion
        /// <summary>
        /// Gets the targeted DLL version.
        /// </summary>
        /// <param name="reportValue">value of $alveza.settings$: AddInVersion</param>
        /// <param name="designerValue">value of DTS.ReportingAddinVersion</param>
        /// <returns></returns>
        public static Version GetTargetDllVersion(string reportValue, string designerValue)
        {
            Version v;
            // Priority order is report setting, then designer setting, then the newest installed
            // add-in, then this application's version.
            if (!string.IsNullOrEmpty(reportValue) && Version.TryParse(reportValue, out v)) return v;
            if (!string.IsNullOrEmpty(designerValue) && Version.TryParse(designerValue, out v)) return v;
            // Throws DirectoryNotFoundException when no add-ins folder exists. The fallback below
            // is only reached when the folder exists but holds no usable add-in.
            var latest = Latest;
            v = latest != null ? latest.Version : null;
            if (v != null) return v;
            // last resort - use the version number of the current utility
#if NETFRAMEWORK
            v = Version.Parse(Application.ProductVersion);
#else
            v = Version.Parse(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion.Split('+')[0]);
#endif
            return v;
        }

    }
}
