using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using DevExpress.Drawing;

namespace AlveZa
{
    /// <summary>
    /// Creates the fonts a report draws with. Fonts embedded in the layout (FontSetups) are added
    /// as private fonts under their family name and win over installed fonts of that name.
    /// </summary>
    internal sealed class FontHelper
    {
        /// <summary>GDI+ font collections are not safe to change from several threads at once.</summary>
        internal static readonly object _FontSystemLock = new object();

        private readonly PrivateFontCollection privateFonts = new PrivateFontCollection();
        private readonly Dictionary<string, FontFamily> customFamilies = new Dictionary<string, FontFamily>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Starts a report with no layout fonts, so one report's fonts never serve the next.</summary>
        internal void InitializeFonts()
        {
            lock (_FontSystemLock)
                customFamilies.Clear();
        }

        internal void AddPrivateFont(byte[] data, string familyName)
        {
            lock (_FontSystemLock)
            {
                var memory = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, memory, data.Length);
                // The collection reads the font from this memory for as long as it lives, so it
                // is not freed here.
                privateFonts.AddMemoryFont(memory, data.Length);
                var families = privateFonts.Families;
                if (families.Length > 0)
                {
                    var added = families[families.Length - 1];
                    customFamilies[familyName] = added;
                    customFamilies[added.Name] = added;
                }
            }
        }

        internal Font CreateFont(string familyName, float size, FontStyle style, GraphicsUnit unit)
        {
            lock (_FontSystemLock)
            {
                if (familyName != null && customFamilies.TryGetValue(familyName, out var family))
                    return new Font(family, size, style, unit);
            }
            return new Font(familyName, size, style, unit);
        }

        internal bool IsCustomFont(DXFont font)
        {
            lock (_FontSystemLock)
                return font != null && customFamilies.ContainsKey(font.Name);
        }
    }
}
