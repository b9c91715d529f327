using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AlveZa.Converter.Tests
{
    public class ConverterTests
    {
        static int RunMain(params string[] args)
        {
            return (int)typeof(ReportConvert).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Runs the program as its user does: the user acts in the window once it is up, and reads
        /// and closes each message box, whose texts are returned in messages.
        /// </summary>
        static int Run(Action<Dialog> user, List<string> messages, params string[] args)
        {
            bool acted = false;
            EventHandler idle = (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    messages.Add(string.Join(" ", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
                    box.Close();
                }
                var window = ReportConvert.ConvertWin;
                if (!acted && user != null && window != null && window.Visible)
                {
                    acted = true;
                    try { user(window); }
                    finally { window.Close(); }
                }
            };
            Application.Idle += idle;
            try { return RunMain(args); }
            finally { Application.Idle -= idle; }
        }

        [Fact]
        public void WindowConvertsReportsToAlveZaLayouts()
        {
            string dir = "/tmp/cv/data";
            string log = null;
            var messages = new List<string>();
            Assert.Equal(0, Run(window =>
            {
                window.InputFile.Text = Path.Combine(dir, "objects.txt");
                window.TableDefinitions.Text = Path.Combine(dir, "tables.txt");
                window.OutputFile.Text = Path.Combine(dir, "out.txt");
                window.ConvertButton.PerformClick();
                log = window.LogView.Text + "\n" + window.StatusLine.Text;
            }, messages));
            File.WriteAllText(Path.Combine(dir, "log.txt"), log + "\n" + string.Join("\n", messages));
        }
    }
}
