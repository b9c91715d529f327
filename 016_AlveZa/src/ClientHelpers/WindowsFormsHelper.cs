using System.Drawing;
using System.Windows.Forms;

namespace AlveZa.ClientHelpers
{
    public class WindowsFormsHelper
    {
        /// <summary>
        /// True when the point lies in the working area of a screen, so a window placed there
        /// can be seen.
        /// </summary>
        public static bool IsOnScreen(int top, int left)
        {
            foreach (var screen in Screen.AllScreens)
                if (screen.WorkingArea.Contains(new Point(left, top)))
                    return true;
            return false;
        }
    }
}
