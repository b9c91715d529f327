using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlveZa.Reports.Tests
{
    /// <summary>The client's preview (025) with its print (017) and licence dialogs, under Xvfb.</summary>
    public class PreviewDialogTests
    {
        [Fact]
        public void PreviewOpensItsPrintAndLicenceDialogsAndTheEngineSeesItClosed()
        {
            string pages = Path.GetTempFileName();
            var report = new Report(EncodedReportDefinition.Encode("<Report />").Base64Value);
            report.PrintPreviewDialog(pages, "PDF", true);
            var preview = Application.OpenForms.OfType<AlveZaPrintPreviewDialog>().Single();
            // The preview renders its pages (with a status window of its own) before the toolbar is used.
            for (int i = 0; i < 50; i++, System.Threading.Thread.Sleep(20))
                Application.DoEvents();
            var items = Controls(preview).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>()).ToList();
            var opened = new List<string>();
            var closer = CloseEachDialog(opened);

            items.Single(i => i.Text == "Print").PerformClick();
            items.Single(i => i.ToolTipText == "Report Runtime Settings").PerformClick();
            closer.Stop();
            preview.Close();
            report.PrintPreviewDialog(pages, "PDF", true);

            Assert.Equal(new[] { "SimplePrintDialog", "TrialDialog" }, opened);
            Assert.False(File.Exists(pages));
        }

        /// <summary>A preview that may not print hides its print button, and Ctrl+P does not print either.</summary>
        [Fact]
        public void PreviewThatMayNotPrintIgnoresCtrlP()
        {
            var report = new Report(EncodedReportDefinition.Encode("<Report />").Base64Value);
            report.PrintPreviewDialog(Path.GetTempFileName(), "PDF", false);
            var preview = Application.OpenForms.OfType<AlveZaPrintPreviewDialog>().Single();
            var opened = new List<string>();
            var closer = CloseEachDialog(opened);

            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(preview, new object[] { new KeyEventArgs(Keys.Control | Keys.P) });
            closer.Stop();
            preview.Close();

            Assert.Empty(opened);
        }

        /// <summary>A running timer that closes each dialog that opens and notes its type in opened.</summary>
        private static Timer CloseEachDialog(List<string> opened)
        {
            var closer = new Timer { Interval = 300 };
            closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => { opened.Add(f.GetType().Name); f.Close(); });
            closer.Start();
            return closer;
        }

        private static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
    }
}
