/*
 * Finds report add-in DLLs under the program's Add-ins\ReportsAlveZa folder and keys them by
 * zero-padded file version so they sort from oldest to newest. It also picks which version to
 * target. Latest caches the highest entry from GetAddIns, and GetTargetDllVersion falls back to it
 * when neither stored value parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace TalraRen
{
    public class AddIns
    {
        public class AddIn
        {
            public FileInfo AddinFile;
            public Version Version;
            public override string ToString()
            {
                return this.Version.ToString();
            }
            public string Key
            {
                get
                {
                    return AddIn.GetKey(this);
                }
            }
            public static string GetKey(AddIn addin)
            {
                // Each part is padded to ten digits so string order equals numeric order: 2.10
                // gives "0000000002.0000000010", which sorts after 2.9's "0000000002.0000000009".
                return addin.Version.Major.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." + addin.Version.Minor.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." + addin.Version.Build.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." + addin.Version.Revision.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
            }
        }
        public class AddInDictionary : SortedDictionary<string, AddIns.AddIn>
        {

        }
        private static AddIns.AddIn _Latest = null;

        public static AddIns.AddInDictionary GetAddIns()
        {
            var AddInFolder = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Add-ins", "ReportsAlveZa"));
            // A missing folder throws instead of returning an empty set.
            if (!AddInFolder.Exists) throw new DirectoryNotFoundException(string.Format("Add-ins folder not found in '{0}'", AddInFolder.FullName));

            var files = AddInFolder.GetFiles("AlveZa.Reports*.dll", SearchOption.AllDirectories);

            var addins = new AddIns.AddInDictionary();
            foreach (var file in files)
            {
                var addin = new AddIns.AddIn();
                addin.AddinFile = file;
                // The file version string must parse as a Version; otherwise the constructor
                // throws and the scan stops.
                addin.Version = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(file.FullName).FileVersion);
                // Files with a version already seen are skipped, so the first one found wins, and
                // versions below 2.0 are left out.
                if (!addins.ContainsKey(addin.Key) && addin.Version >= new Version(2, 0))
                    addins.Add(addin.Key, addin);

            }
            return addins;
        }
        public static AddIns.AddIn Latest
        {
            get
            {
                // The result is cached once found. While no add-in exists it stays null, so each
                // access rescans the folder.
                if (_Latest == null)
                {
                    var addins = AddIns.GetAddIns();
                    if (addins.Count > 0)
                        _Latest = addins.ElementAt(addins.Count - 1).Value;
                }
                return _Latest;
            }
        }
        public static void PopulateComboBox(ComboBox cb, AddIns.AddInDictionary addins,string selected)
        {
            cb.Items.Clear();

            // The list is reversed so the newest version appears first, and the selection is
            // matched by comparing selected with Version.ToString().
            foreach( var aiv in addins.Values.Reverse())
                {
                    if (!cb.Items.Contains(aiv))
                    {
                        int idx=cb.Items.Add(aiv);
                        if (selected == aiv.Version.ToString()) cb.SelectedIndex = idx;
                    }
                }
            // When nothing matched and no version was requested, the newest item is chosen. A
            // requested version that is not in the list is shown as typed text instead.
            if ( cb.SelectedIndex == -1 && cb.Items.Count > 0 && string.IsNullOrEmpty(selected)) { cb.SelectedIndex = 0; } else if ( cb.SelectedIndex == -1 ) { cb.Text=selected ?? ""; }
        }

        public static Version GetTargetDllVersion(string reportValue, string designerValue)
        {
            Version v;
            // The order of priority is the report's value, then the designer's, then the latest
            // add-in, then the application's own product version. A value that will not parse is
            // skipped rather than treated as an error.
            if (!string.IsNullOrEmpty(reportValue) && Version.TryParse(reportValue, out v)) return v;
            if (!string.IsNullOrEmpty(designerValue) && Version.TryParse(designerValue, out v)) return v;
            var latest = AddIns.Latest;
            v = latest != null ? latest.Version : null; if (v != null) return v;
            v=Version.Parse(Application.ProductVersion);
            return v;
        }
    }
}
