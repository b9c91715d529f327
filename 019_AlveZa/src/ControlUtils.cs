/*
 * Reflection helpers that apply string settings to objects by property name, plus a WM_PRINT call
 * that paints a Windows control into a Graphics. SetValue resolves dotted names one segment at a
 * time. It converts the string according to the target property: a font description, an enum name,
 * a color, or Convert.ChangeType. Value and SetValues feed it from a string dictionary. A name
 * that matches no writable property is ignored without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace AlveZa
{
    class ControlUtils
    {
        /// <summary>
        /// Win32 message that asks a window to draw itself into a supplied device context; the
        /// flags request the client area, child windows and the non-client area.
        /// </summary>
        private const int WM_PRINT = 0x0317;
        
        private const int PRF_CLIENT = 0x00000004;
        private const int PRF_CHILDREN = 0x00000010;
        private const int PRF_NON_CLIENT = 0x00000002;

        private const int COMBINED_PRINTFLAGS = PRF_CLIENT | PRF_CHILDREN | PRF_NON_CLIENT;

        [DllImport("USER32.DLL", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, int lParam);

        public static void PaintControl(Graphics graphics, Control control)
        {
            // Reading Handle creates the window if needed. The HDC taken from the Graphics is
            // released right after the message, before the Graphics is drawn to again.
            IntPtr handle = control.Handle;
            IntPtr hdc = graphics.GetHdc();
            SendMessage(handle, WM_PRINT, hdc, COMBINED_PRINTFLAGS);
            graphics.ReleaseHdc(hdc);
        }

        /// <summary>
        /// A dotted name walks down one property per segment. When that property is a
        /// Collection&lt;T&gt;, each call builds a new T with its parameterless constructor, adds
        /// it to the collection and applies the rest of the name to that new item.
        /// </summary>
        public static void SetValue(object o, string Name, string Value)
        {
            if (Name.Contains("."))
            {
                int Pos = Name.IndexOf('.');
                PropertyInfo Prop = o.GetType().GetProperty(Name.Substring(0, Pos));
                // If the first segment names no property, control falls through and the whole
                // dotted name is looked up as one property, which finds nothing.
                if (Prop != null)
                {
                    object Obj;
                    // Only a property declared exactly as Collection<T> creates a new item; a
                    // derived collection type is read and walked like any other property.
                    if (Prop.PropertyType.IsGenericType && Prop.PropertyType.GetGenericTypeDefinition() == typeof(Collection<>))
                    {
                        Obj = Prop.PropertyType.GetGenericArguments()[0].GetConstructor(Type.EmptyTypes).Invoke(null);
                        Type[] Types = new Type[] { Obj.GetType() };
                        object Target = Prop.GetValue(o, null);
                        // Add is looked up on the collection's runtime type, with the new item's
                        // type as its parameter.
                        MethodInfo Method = Target.GetType().GetMethod("Add", Types);
                        object[] Values = new object[] { Obj };
                        Method.Invoke(Target, Values);
                    }
                    else Obj = Prop.GetValue(o, null);
                    SetValue(Obj, Name.Substring(Pos + 1), Value);
                    return;
                }
            }
            // A missing or read-only property leaves the object unchanged.
            PropertyInfo P = o.GetType().GetProperty(Name);
            if (P != null && P.CanWrite)
            {
                // "Arial, 9.75pt, style=Bold, Italic" gives family Arial, size 9.75 and
                // Bold|Italic. A value of just "12pt" keeps family Arial. A value with no size
                // segment joins all its segments into the family and uses 7 points.
                if (Name == "Font")
                {
                    FontStyle Style = FontStyle.Regular;

                    string[] Splitted = Value.Split(',');
                    for (int i = 0; i < Splitted.Length; i++) Splitted[i] = Splitted[i].Trim();

                    string Family = "Arial";
                    string Size = "7";

                    int pos = 0;
                    for (; pos < Splitted.Length; pos++) {
                        // The size segment is the first one ending in digits, optional decimals
                        // and pt; every segment before it belongs to the family name.
                        if (Regex.IsMatch(Splitted[pos], @"[0-9]+(\.[0-9]+)?pt$")) {
                            Size = Splitted[pos].Substring(0,Splitted[pos].Length - "pt".Length);
                            break;
                        }
                        // Family segments are rejoined with commas, without the spaces that Trim
                        // removed.
                        if (pos == 0) Family = ""; else Family += ",";
                        Family += Splitted[pos];
                    }
                    pos++;

                    for (; pos < Splitted.Length; pos++)
                    {
                        // The style= prefix is matched case-insensitively, but style names must
                        // match exactly; unknown ones are ignored.
                        if (Splitted[pos].ToLower().StartsWith("style=")) Splitted[pos] = Splitted[pos].Substring("style=".Length);
                        switch (Splitted[pos])
                        {
                            case "Bold": Style |= FontStyle.Bold; break;
                            case "Italic": Style |= FontStyle.Italic; break;
                            case "Strikeout": Style |= FontStyle.Strikeout; break;
                            case "Underline": Style |= FontStyle.Underline; break;
                        }
                    }

                    // Invariant culture makes the size always use a dot as the decimal separator.
                    P.SetValue(o, new Font(Family, float.Parse(Size, CultureInfo.InvariantCulture), Style, GraphicsUnit.Point), null);
                    return;
                }
                else if (P.PropertyType.IsEnum)
                {
                    // Enum.Parse is case-sensitive, throws on unknown names and accepts
                    // comma-separated names for flag enums.
                    object Val = Enum.Parse(P.PropertyType, Value);
                    P.SetValue(o, Val, null);
                    return;
                }
                else if (Name.Contains("Color"))
                {
                    // The value Transparent leaves a color property unchanged, since no other
                    // branch runs for it.
                    if (Value != "Transparent")
                    {
                        P.SetValue(o, ColorHelper.GetColor(Name, Value, ""));
                        return;
                    }
                }
                else P.SetValue(o, Convert.ChangeType(Value, P.PropertyType, CultureInfo.InvariantCulture), null);
            }
        }

        public static string Value(Dictionary<string, string> Properties, string Key, string DefaultValue = null)
        {
            // A missing key yields the default pair, whose Key is null, and that is how absence is
            // detected; the lookup is a linear scan.
            KeyValuePair<string, string> P = Properties.FirstOrDefault(x => x.Key == Key);
            if (P.Key == null) return DefaultValue;
            return P.Value;
        }

        public static void SetValues(object o, Dictionary<string, string> Properties, string Prefix)
        {
            foreach (KeyValuePair<string, string> P in Properties.Where(x => x.Key.StartsWith(Prefix)))
            {
                // The prefix is stripped before setting, so with prefix Scale. the key
                // Scale.MaxValue sets MaxValue.
                string Name = P.Key.Substring(Prefix.Length);

                SetValue(o, Name, P.Value);
            }
        }
    }
}
