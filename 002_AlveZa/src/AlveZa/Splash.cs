using System.Drawing;
using System.Windows.Forms;

namespace AlveZa
{
    /// <summary>The window shown while the designer starts; the designer closes it once it shows.</summary>
    public class Splash : Form
    {
        private static Splash instance;

        private Splash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(360, 120);
            BackColor = Color.White;
            ShowInTaskbar = false;
            Controls.Add(new Label { Text = Application.ProductName + "\n" + Application.ProductVersion, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 14f) });
        }

        public static void Open()
        {
            instance = new Splash();
            instance.Show();
            instance.Refresh();
        }

        public static void CloseSplash()
        {
            instance?.Close();
            instance = null;
        }
    }
}
