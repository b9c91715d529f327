using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace AlveZa
{
    /// <summary>
    /// A printer's own settings (its DEVMODE) as base64 text, so they can be stored and set again.
    /// </summary>
    public static class PrinterSettingsExtensions
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr handle);

        [DllImport("kernel32.dll")]
        static extern UIntPtr GlobalSize(IntPtr handle);

        /// <summary>
        /// Null where the printer gives no DEVMODE (as under Mono, which has none).
        /// </summary>
        public static string GetDevModeData(this PrinterSettings settings)
        {
            IntPtr handle;
            try
            {
                handle = settings.GetHdevmode();
            }
            catch (Exception e) when (e is NotImplementedException || e is InvalidPrinterException || e is NotSupportedException)
            {
                return null;
            }
            try
            {
                var bytes = new byte[(int)GlobalSize(handle).ToUInt32()];
                Marshal.Copy(GlobalLock(handle), bytes, 0, bytes.Length);
                GlobalUnlock(handle);
                return Convert.ToBase64String(bytes);
            }
            finally
            {
                GlobalFree(handle);
            }
        }

        public static void SetDevModeData(this PrinterSettings settings, string devModeData)
        {
            byte[] bytes = Convert.FromBase64String(devModeData);
            IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                settings.SetHdevmode(buffer);
            }
            catch (NotImplementedException)
            {
                // Mono keeps no DEVMODE; the named settings stand.
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
