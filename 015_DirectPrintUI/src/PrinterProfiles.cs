/*
 * Shows the print dialog and, if the user confirms, turns the chosen printer settings into JSON,
 * strips properties tied to the printer or derived from it, and rebuilds a PrinterSettings from
 * what remains with the device mode data reapplied. The before and after JSON and device mode
 * strings are written to files under c:\temp. The return value is an empty string on confirmation
 * and null when the dialog is cancelled.
 */
using AlveZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace DirectPrintUI
{
    class PrinterProfiles
    {
        internal static string GetSettings(IWin32Window owner)
        {
            PrintDialog dlg = new PrintDialog();
            if (dlg.ShowDialog(owner) == DialogResult.OK)
            {
                System.Drawing.Printing.PrinterSettings s = dlg.PrinterSettings;

                string command = "";

                // https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_JsonSerializerSettings.htm
                string sjson = JsonConvert.SerializeObject(s, Formatting.Indented, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });

                string devMode = s.GetDevModeData();
                // The serialized text is parsed again as a JObject so properties can be dropped by
                // name; every name removed below must exist, since a missing one makes Property
                // return null and the Remove call on it throws.
                JObject ps = (JObject)JsonConvert.DeserializeObject(sjson);
                ps.Property("CanDuplex").Remove();
                ps.Property("IsDefaultPrinter").Remove();
                ps.Property("IsPlotter").Remove();
                ps.Property("IsValid").Remove();
                ps.Property("MaximumCopies").Remove();
                ps.Property("MaximumPage").Remove();
                ps.Property("MinimumPage").Remove();
                ps.Property("PaperSizes").Remove();
                ps.Property("PaperSources").Remove();
                ps.Property("PrintRange").Remove();
                ps.Property("PrinterName").Remove();
                ps.Property("PrinterResolutions").Remove();
                ps.Property("SupportsColor").Remove();
                var paperSize = (JObject)((JObject)ps.Property("DefaultPageSettings").Value).Property("PaperSize").Value;

                // For non-custom paper sizes, clear the following properties
                if (paperSize.Property("Kind").Value.ToString() != "0")
                {
                    // Kind 0 is PaperKind.Custom; for any other kind, such as A4, the kind alone
                    // names the size, so the explicit dimensions and names are dropped.
                    paperSize.Property("Height").Remove();
                    paperSize.Property("PaperName").Remove();
                    paperSize.Property("RawKind").Remove();
                    paperSize.Property("Width").Remove();
                }

                string setJson = JsonConvert.SerializeObject(ps, Formatting.Indented);

                System.Drawing.Printing.PrinterSettings newps = new System.Drawing.Printing.PrinterSettings();
                // The settings built on the line above are replaced by the deserialized object,
                // and the device mode data is applied after deserialization so its values are set
                // last.
                newps = JsonConvert.DeserializeObject<System.Drawing.Printing.PrinterSettings>(setJson);
                newps.SetDevModeData(devMode);

                // Copy set back
                string devMode2 = s.GetDevModeData();
                string sjson2 = JsonConvert.SerializeObject(newps, Formatting.Indented, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });

                // The folder is created first because WriteAllText doesn't create missing
                // directories; each write replaces an earlier file of the same name.
                System.IO.Directory.CreateDirectory(@"c:\temp");
                System.IO.File.WriteAllText(@"c:\temp\settings-before.json", sjson);
                System.IO.File.WriteAllText(@"c:\temp\settings-after.json", sjson2);
                System.IO.File.WriteAllText(@"c:\temp\devmode-before.json", devMode);
                System.IO.File.WriteAllText(@"c:\temp\devmode-after.json", devMode2);

                return command;
            }

            return null;
        }

    }
}
