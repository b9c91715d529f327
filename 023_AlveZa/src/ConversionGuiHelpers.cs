/*
 * Provides Windows Forms helpers that let a user pick a table definition file or a replace file
 * and check that field information is available. Both browse methods open a file dialog seeded
 * from an earlier path and return the chosen path, or null when the user cancels. Only the table
 * definition dialog checks the chosen file. Its FileOk handler reads the start of the file and
 * keeps the dialog open, with a warning, unless the file begins with an exported table object.
 * TestWebService accepts either such a text file or a web service URL and reports the outcome in a
 * message box.
 */
namespace AlveZa {
  using System;
  using System.IO;
  using System.Text;
  using System.Text.RegularExpressions;
  using AlveZa;
  using System.Windows.Forms;
    public class ConversionGuiHelpers {
        public static string BrowseTableDefinition(Form owner, string initialFileName) {
            string tableDefinitionFileName = null;
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select Table Definition File";
            dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.RestoreDirectory = true;
            // The check runs while the dialog is still open, so an invalid file is never returned
            // to the caller.
            dialog.FileOk += Dialog_FileOk;
            // A blank initial name leaves the dialog at its defaults. Otherwise the file name is
            // preselected, and its folder is used only if that folder still exists.
            if (!string.IsNullOrWhiteSpace(initialFileName)) {
                dialog.FileName = Path.GetFileName(initialFileName);
                if (Directory.Exists(Path.GetDirectoryName(initialFileName))) {
                    dialog.InitialDirectory = Path.GetDirectoryName(initialFileName);
                }
            }
            if (dialog.ShowDialog(owner) == DialogResult.OK) {
                tableDefinitionFileName = dialog.FileName;
            }
            return tableDefinitionFileName;
        }

        public static string BrowseReplaceFile(Form owner, string initialFileName) {
            string replaceFileName = null;
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select Replace File";
            dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.RestoreDirectory = true;
            if (!string.IsNullOrWhiteSpace(initialFileName)) {
                dialog.FileName = Path.GetFileName(initialFileName);
                if (Directory.Exists(Path.GetDirectoryName(initialFileName))) {
                    dialog.InitialDirectory = Path.GetDirectoryName(initialFileName);
                }
            }
            if (dialog.ShowDialog(owner) == DialogResult.OK) {
                replaceFileName = dialog.FileName;
            }
            return replaceFileName;
        }

        private static void Dialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e) {
            // Cancelling the event keeps the dialog open so the user can pick another file.
            if (!IsValidTableFile((sender as OpenFileDialog).FileName)) {
                MessageBox.Show("The file does not contain exported tables.\n\nPlease export all your table definitions to a text file and select that file.",
                    "Invalid Table Definition File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        }

        private static bool IsValidTableFile(string fileName) {
            FileInfo info = new FileInfo(fileName);
            // The buffer size comes from the file length in bytes and is capped at 1,000,000.
            int chars = (int)info.Length;
            if (chars > 1000000) { // Allow at most a megabytes to read
                chars = 1000000;
            }
            int charsRead = 0;
            var buffer = new char[chars];
            // Math.Max keeps the stream buffer size at least 1 for an empty file; zero characters
            // are then read and the match fails.
            using (StreamReader sr = new StreamReader(info.FullName, Encoding.Default, true, Math.Max(chars, 1))) {
                charsRead = sr.ReadBlock(buffer, 0, chars);
            }
            // The count is of bytes, so multi-byte characters and a byte order mark give fewer
            // characters; only those read are checked.
            string data = new string(buffer, 0, charsRead);
            // Without the Multiline option, ^ anchors only at the start of the text read, so the
            // file must begin with "OBJECT Table" followed by a number.
            var objectConstraint = new Regex("^OBJECT Table [0-9]+");
            return objectConstraint.IsMatch(data);
        }

        public static bool TestWebService(string url) {
            string mess;
            // A path ending in .txt, ignoring case and surrounding spaces, is checked as a local
            // export file, and anything else is treated as a web service URL. On either route a
            // null message means success.
            if (url.Trim().EndsWith(".txt", StringComparison.InvariantCultureIgnoreCase)) {
                if (!File.Exists(url) || !IsValidTableFile(url)) {
                    mess = "The file does not contain exported tables.";
                }
                else {
                    mess = null;
                }
            }
            else {
                // The returned message is null on success, and the field table passed out is
                // discarded here.
                mess = TableUtils.SetAndTestFieldWebServiceUrls(url, out TableUtils.FieldTable _);
                if (mess != null) {
                    mess = $"Could not reach Fields WebService.\n\n{mess}\n\nThe page 7702 needs to be exposed as an OData Webservice \"Fields\" and OData web services should be enabled in the admin console.";
                }
            }
            if (mess == null) {
                MessageBox.Show("Information about fields is available.", "Field Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            else {
                MessageBox.Show(mess, "Field Information", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }
}
