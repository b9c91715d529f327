using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlveZa
{
    /// <summary>
    /// The progress window of a conversion: a bar stepped once per object, the object or step
    /// being worked on, and Cancel, which the conversion reads between objects. The conversion
    /// runs on the window thread, so each step lets the window paint and take the click.
    /// </summary>
    public class Status : Form
    {
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Label label = new Label();
        private readonly Button cancelButton = new Button();

        public bool Cancel;

        public Status(Form owner, string text)
        {
            Text = text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = owner != null && owner.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 100);
            label.SetBounds(12, 10, 396, 20);
            label.Text = text;
            progressBar.SetBounds(12, 34, 396, 20);
            cancelButton.SetBounds(333, 64, 75, 25);
            cancelButton.Text = "Cancel";
            cancelButton.Click += (sender, e) => { Cancel = true; label.Text = "Cancelling..."; };
            Controls.AddRange(new Control[] { label, progressBar, cancelButton });
        }

        public int Maximum
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        /// <summary>One more object done; objectId is the object being worked on.</summary>
        public void UpdateProgress(int objectId)
        {
            if (progressBar.Value < progressBar.Maximum)
                progressBar.Value++;
            label.Text = string.Format("{0} {1}", Text, objectId);
            Application.DoEvents();
        }

        /// <summary>A new step: the bar starts again and the text tells the step.</summary>
        public void ResetProgress(string text)
        {
            Text = text;
            label.Text = text;
            progressBar.Value = 0;
            Application.DoEvents();
        }
    }
}
