using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;

namespace TalraRen
{
    /// <summary>
    /// Groups the installed report add-in DLLs, keyed by version, and picks the one to target.
    /// </summary>
    public class AddIns
    {
        public class AddInDictionary : SortedDictionary<string, AddIn> { }
        public class AddIn
        {
            public System.IO.FileInfo AddinFile;
            public Version Version;

            public override string ToString()
            {
                return Version.ToString();
            }

            public string Key { get { return GetKey(this); } }
            /// <summary>
            /// Each version part is padded to 10 digits so the dictionary's string order follows
            /// numeric order. For example, 2.10 gives "0000000002.0000000010..." and sorts after
            /// 2.9's "0000000002.0000000009...". Build goes before Revision in the key, so it is
            /// compared first.
            /// </summary>
            public static string GetKey(AddIn addin)
            {
                return addin.Version.Major.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Minor.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Build.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') + "." +
                    addin.Version.Revision.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
            }

        }

        /// <summary>
        /// Returns the AddIns in the Add-ins sub folder located where running file is located.
        /// </summary>
        /// <see cref="AddIn"/>
        /// <returns>List of AddIns found.</returns>
        public static AddInDictionary GetAddIns()
        {
            // The folder beside the entry assembly is tried first, then the one under Program
            // Files. If neither exists, this throws.
            string AddInFolderPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Add-ins", "ReportsAlveZa");
            DirectoryInfo AddInFolder = new DirectoryInfo(AddInFolderPath);
            if (!AddInFolder.Exists)
            {
                AddInFolderPath = System.IO.Path.Combine( 
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Reports AlveZa","Add-ins","ReportsAlveZa");
                AddInFolder = new DirectoryInfo(AddInFolderPath);
                if (!AddInFolder.Exists)
                {
                    throw new System.IO.DirectoryNotFoundException(string.Format("Add-ins folder not found in '{0}'", AddInFolder.FullName));
                }
            }
            // Subfolders are searched too. When two files carry the same version, the first one
            // found is kept.
            FileInfo[] AddinFiles = AddInFolder.GetFiles("AlveZa.Reports*.dll", SearchOption.AllDirectories);
            AddInDictionary list = new AddInDictionary();
            foreach (FileInfo AddinFile in AddinFiles)
            {
                // new Version throws if the file has no FileVersion or it is not a dotted number
                // string, which stops the whole scan.
                var AddIn = new AddIn() { AddinFile = AddinFile, Version = new Version(FileVersionInfo.GetVersionInfo(AddinFile.FullName).FileVersion) };
                // Versions below 2.0 are skipped.
                if (!list.ContainsKey(AddIn.Key) && AddIn.Version >= new Version(2,0))
                {
                    list.Add(AddIn.Key, AddIn);
                }
            }
            return list;
        }

        /// <summary>
        /// Cached after the first scan that finds something.
        /// </summary>
        static AddIn _Latest;
        public static AddIn Latest { get
            {
                // If no add-in was found, this stays null and every call scans the folders again.
                if (_Latest == null)
                {
                    AddInDictionary addins = GetAddIns();
                    if (addins.Count>0)
                        _Latest = addins.ElementAt(addins.Count - 1 ).Value;
                }
                return _Latest; 
            }
        }

        /// <summary>
        /// Populates a combobox with a list of AddIns, ordered by version, with highest version first.
        /// </summary>
        /// <param name="cb">The target combobox control</param>
        /// <param name="addins">Get this from the AddIns.GetAddins() function.</param>
        /// <param name="selected">Resaved value, if the item matches it.</param>
        public static void PopulateComboBox(ComboBox cb, AddIns.AddInDictionary addins, string selected)
        {
            cb.Items.Clear();
            // Reversing the ascending dictionary lists the highest version first.
            foreach (AddIn addin in addins.Values.Reverse())
            {
                if (!cb.Items.Contains(addin))
                {
                    int _i = cb.Items.Add(addin);
                    // Matches only the exact Version.ToString text, so "2.1" does not select
                    // 2.1.0.0.
                    if (selected == addin.Version.ToString())
                        cb.SelectedIndex = _i;
                }
            }
            // if not selected and we have values and we have no pre-selected, select top.
            if (cb.SelectedIndex == -1 && cb.Items.Count > 0 && string.IsNullOrEmpty(selected))
            {
                cb.SelectedIndex = 0;
            }
            else
            {
                // A saved value that matches no installed add-in is kept as the box text rather
                // than dropped.
                if (cb.SelectedIndex == -1)
                    cb.Text = selected ?? "";
            }
        }


        /// <summary>
        /// Precedence is: report value, then designer value, then latest installed add-in, then
        /// this program's version. Unparsable values fall through to the next step.
        /// </summary>
        public static Version GetTargetDllVersion(string reportValue, string designerValue)
        {
            Version result;
            // return override value
            if (!string.IsNullOrEmpty(reportValue))
                if (Version.TryParse(reportValue, out result))
                    return result;
            // Return default value from designer
            if (!string.IsNullOrEmpty(designerValue))
                if (Version.TryParse(designerValue, out result))
                    return result;
            // return latest DLL version.
            AddIn latest = AddIns.Latest;
            result = latest != null ? latest.Version : null;
            if (result != null)
                return result;
            // return this executable version.
            result = Version.Parse(Application.ProductVersion);
            return result;
        }
    }
}
