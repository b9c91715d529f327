using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using DevExpress.Pdf;
using Newtonsoft.Json;

namespace DirectPrintUtils
{
    /// <summary>
    /// Applies the local printer settings that come with a job (the JSON the report engine writes
    /// from its LocalPrinterSettings) to the PDF print.
    /// </summary>
    public static class DirectPrinterSettings
    {
        public enum LandscapeEnum
        {
            Default,
            Portrait,
            Landscape
        }

        public enum ScaleMode
        {
            Fit,
            ActualSize,
            CustomScale
        }

        /// <summary>The engine's units: hundredths of an inch, twips, inches, cm, mm, picas, points.</summary>
        public enum UnitEnum
        {
            HI,
            TI,
            IN,
            CM,
            MM,
            PC,
            PT
        }

        public class LocalPrinterSettings
        {
            public LandscapeEnum Landscape;
            public Duplex Duplex;
            public bool Color;
            public UnitEnum Unit;
            public int Width;
            public int Height;
            public PaperKind PaperKind;
            public PaperSourceKind PaperSourceKind;
            public string CustomPaperSourceName;
            public int Copies;
            public ScaleMode ScaleMode;
            public int Scale;
            /// <summary>The paper source (raw kind) of each page; the last one serves the remaining pages.</summary>
            public List<int> PaperBins;

            public void PrintUsingBins(object sender, PdfQueryPageSettingsEventArgs e)
            {
                if (PaperBins == null || PaperBins.Count == 0)
                    return;
                var bin = PaperBins[Math.Min(e.PageNumber, PaperBins.Count) - 1];
                foreach (PaperSource source in e.PageSettings.PrinterSettings.PaperSources)
                {
                    if (source.RawKind == bin)
                    {
                        e.PageSettings.PaperSource = source;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// settingsIsValid is false when the printer has no paper source of the requested kind;
        /// the printer's default source is then kept.
        /// </summary>
        public static void SetPdfPrinterSettings(string settings, ref PdfPrinterSettings printerSettings, out bool settingsIsValid, out LocalPrinterSettings localPrinterSettings, PdfDocumentProcessor processor)
        {
            localPrinterSettings = JsonConvert.DeserializeObject<LocalPrinterSettings>(settings) ?? new LocalPrinterSettings();
            var local = localPrinterSettings;
            var ps = printerSettings.Settings;
            settingsIsValid = true;

            if (local.Copies > 0)
                ps.Copies = (short)local.Copies;
            if (Enum.IsDefined(typeof(Duplex), local.Duplex))
                ps.Duplex = local.Duplex;
            ps.DefaultPageSettings.Color = local.Color;
            if (local.Landscape != LandscapeEnum.Default)
                ps.DefaultPageSettings.Landscape = local.Landscape == LandscapeEnum.Landscape;

            if (local.PaperKind == PaperKind.Custom && local.Width > 0 && local.Height > 0)
            {
                ps.DefaultPageSettings.PaperSize = new PaperSize("Custom", ToHundredthsOfInch(local.Width, local.Unit), ToHundredthsOfInch(local.Height, local.Unit));
            }
            else if (local.PaperKind != 0)
            {
                foreach (PaperSize size in ps.PaperSizes)
                {
                    if (size.Kind == local.PaperKind)
                    {
                        ps.DefaultPageSettings.PaperSize = size;
                        break;
                    }
                }
            }

            if (local.PaperSourceKind != 0)
            {
                settingsIsValid = false;
                foreach (PaperSource source in ps.PaperSources)
                {
                    if (source.RawKind == (int)local.PaperSourceKind &&
                        (local.PaperSourceKind != PaperSourceKind.Custom || string.IsNullOrEmpty(local.CustomPaperSourceName) || source.SourceName == local.CustomPaperSourceName))
                    {
                        ps.DefaultPageSettings.PaperSource = source;
                        settingsIsValid = true;
                        break;
                    }
                }
            }

            switch (local.ScaleMode)
            {
                case ScaleMode.Fit:
                    printerSettings.ScaleMode = PdfPrintScaleMode.Fit;
                    break;
                case ScaleMode.CustomScale:
                    printerSettings.ScaleMode = PdfPrintScaleMode.CustomScale;
                    printerSettings.Scale = local.Scale;
                    break;
                default:
                    printerSettings.ScaleMode = PdfPrintScaleMode.ActualSize;
                    break;
            }
        }

        static int ToHundredthsOfInch(int value, UnitEnum unit)
        {
            switch (unit)
            {
                case UnitEnum.TI: return (int)Math.Round(value / 14.4);
                case UnitEnum.IN: return value * 100;
                case UnitEnum.CM: return (int)Math.Round(value / 2.54 * 100);
                case UnitEnum.MM: return (int)Math.Round(value / 25.4 * 100);
                case UnitEnum.PC: return (int)Math.Round(value * 100 / 6.0);
                case UnitEnum.PT: return (int)Math.Round(value * 100 / 72.0);
                default: return value;
            }
        }
    }
}
