/*
 * Keeps a fixed, shared table of System.Drawing.Printing PaperSize entries, one for each paper
 * kind listed plus a zero-sized Custom entry, and finds entries in it by display name or by kind
 * name. The static initializer builds the table once, on first use of the class. Both lookups walk
 * the table from front to back, compare without regard to case, and return the first hit or null.
 * Sizes are in hundredths of an inch, the unit PaperSize uses, so Letter is 850 by 1100, that is
 * 8.5 by 11 inches.
 */
using System;
using System.Drawing.Printing;

namespace AlveZa
{
    /// <summary>
    /// Provides fast access to PaperSizes for standard printers
    /// </summary>
    public class Paper
    {
        /// <summary>
        /// Entries are built with the parameterless PaperSize constructor and object initializers,
        /// so every PaperName, Width, Height and RawKind comes from this table and not from a
        /// printer driver. A Rotated entry swaps the width and height of its base size, for example
        /// A4 is 827×1169 and A4 Rotated is 1169×827. A Transverse entry keeps the same numbers as
        /// its base size. readonly only stops the field from being reassigned. The array slots and
        /// the PaperSize objects in them can still be changed from outside, and every later lookup
        /// sees such changes.
        /// </summary>
        public static readonly PaperSize[] PaperSizes = {
                                                       new PaperSize()
                                                           {
                                                               // The Custom entry has width and height 0. A lookup
                                                               // of "custom" by name or by kind lands here, so the
                                                               // caller gets zero dimensions and has to set its
                                                               // own.
                                                               PaperName = "Custom",
                                                               Width = 0,
                                                               Height = 0,
                                                               RawKind = (int)PaperKind.Custom
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter",
                                                               Width = 850,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Letter
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Small",
                                                               Width = 850,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.LetterSmall
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Tabloid",
                                                               Width = 1100,
                                                               Height = 1700,
                                                               RawKind = (int)PaperKind.Tabloid
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Ledger",
                                                               Width = 1700,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Ledger
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Legal",
                                                               Width = 850,
                                                               Height = 1400,
                                                               RawKind = (int)PaperKind.Legal
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Statement",
                                                               Width = 550,
                                                               Height = 850,
                                                               RawKind = (int)PaperKind.Statement
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Executive",
                                                               Width = 725,
                                                               Height = 1050,
                                                               RawKind = (int)PaperKind.Executive
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A3",
                                                               Width = 1169,
                                                               Height = 1654,
                                                               RawKind = (int)PaperKind.A3
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4",
                                                               Width = 827,
                                                               Height = 1169,
                                                               RawKind = (int)PaperKind.A4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4 Small",
                                                               Width = 827,
                                                               Height = 1169,
                                                               RawKind = (int)PaperKind.A4Small
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A5",
                                                               Width = 583,
                                                               Height = 827,
                                                               RawKind = (int)PaperKind.A5
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B4 (JIS)",
                                                               Width = 1012,
                                                               Height = 1433,
                                                               RawKind = (int)PaperKind.B4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B5 (JIS)",
                                                               Width = 717,
                                                               Height = 1012,
                                                               RawKind = (int)PaperKind.B5
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Folio",
                                                               Width = 850,
                                                               Height = 1300,
                                                               RawKind = (int)PaperKind.Folio
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Quarto",
                                                               Width = 846,
                                                               Height = 1083,
                                                               RawKind = (int)PaperKind.Quarto
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "10×14",
                                                               Width = 1000,
                                                               Height = 1400,
                                                               RawKind = (int)PaperKind.Standard10x14
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "11×17",
                                                               Width = 1100,
                                                               Height = 1700,
                                                               RawKind = (int)PaperKind.Standard11x17
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Note",
                                                               Width = 850,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Note
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope #9",
                                                               Width = 387,
                                                               Height = 887,
                                                               RawKind = (int)PaperKind.Number9Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope #10",
                                                               Width = 412,
                                                               Height = 950,
                                                               RawKind = (int)PaperKind.Number10Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope #11",
                                                               Width = 450,
                                                               Height = 1037,
                                                               RawKind = (int)PaperKind.Number11Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope #12",
                                                               Width = 475,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Number12Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope #14",
                                                               Width = 500,
                                                               Height = 1150,
                                                               RawKind = (int)PaperKind.Number14Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "C size sheet",
                                                               Width = 1700,
                                                               Height = 2200,
                                                               RawKind = (int)PaperKind.CSheet
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "D size sheet",
                                                               Width = 2200,
                                                               Height = 3400,
                                                               RawKind = (int)PaperKind.DSheet
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "E size sheet",
                                                               Width = 3400,
                                                               Height = 4400,
                                                               RawKind = (int)PaperKind.ESheet
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope DL",
                                                               Width = 433,
                                                               Height = 866,
                                                               RawKind = (int)PaperKind.DLEnvelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope C5",
                                                               Width = 638,
                                                               Height = 902,
                                                               RawKind = (int)PaperKind.C5Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope C3",
                                                               Width = 1276,
                                                               Height = 1803,
                                                               RawKind = (int)PaperKind.C3Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope C4",
                                                               Width = 902,
                                                               Height = 1276,
                                                               RawKind = (int)PaperKind.C4Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope C6",
                                                               Width = 449,
                                                               Height = 638,
                                                               RawKind = (int)PaperKind.C6Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope C65",
                                                               Width = 449,
                                                               Height = 902,
                                                               RawKind = (int)PaperKind.C65Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope B4",
                                                               Width = 984,
                                                               Height = 1390,
                                                               RawKind = (int)PaperKind.B4Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope B5",
                                                               Width = 693,
                                                               Height = 984,
                                                               RawKind = (int)PaperKind.B5Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope B6",
                                                               Width = 693,
                                                               Height = 492,
                                                               RawKind = (int)PaperKind.B6Envelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope",
                                                               Width = 433,
                                                               Height = 906,
                                                               RawKind = (int)PaperKind.ItalyEnvelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope Monarch",
                                                               Width = 387,
                                                               Height = 750,
                                                               RawKind = (int)PaperKind.MonarchEnvelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "6 3/4 Envelope",
                                                               Width = 362,
                                                               Height = 650,
                                                               RawKind = (int)PaperKind.PersonalEnvelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "US Std Fanfold",
                                                               Width = 1487,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.USStandardFanfold
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "German Std Fanfold",
                                                               Width = 850,
                                                               Height = 1200,
                                                               RawKind = (int)PaperKind.GermanStandardFanfold
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "German Legal Fanfold",
                                                               Width = 850,
                                                               Height = 1300,
                                                               RawKind = (int)PaperKind.GermanLegalFanfold
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B4 (ISO)",
                                                               Width = 984,
                                                               Height = 1390,
                                                               RawKind = (int)PaperKind.IsoB4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Postcard",
                                                               Width = 394,
                                                               Height = 583,
                                                               RawKind = (int)PaperKind.JapanesePostcard
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "9×11",
                                                               Width = 900,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Standard9x11
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "10×11",
                                                               Width = 1000,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Standard10x11
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "15×11",
                                                               Width = 1500,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Standard15x11
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Envelope Invite",
                                                               Width = 866,
                                                               Height = 866,
                                                               RawKind = (int)PaperKind.InviteEnvelope
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Extra",
                                                               Width = 950,
                                                               Height = 1200,
                                                               RawKind = (int)PaperKind.LetterExtra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Legal Extra",
                                                               Width = 950,
                                                               Height = 1500,
                                                               RawKind = (int)PaperKind.LegalExtra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Tabloid Extra",
                                                               Width = 1166,
                                                               Height = 1800,
                                                               RawKind = (int)PaperKind.TabloidExtra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4 Extra",
                                                               Width = 927,
                                                               Height = 1269,
                                                               RawKind = (int)PaperKind.A4Extra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Transverse",
                                                               Width = 850,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.LetterTransverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4 Transverse",
                                                               Width = 827,
                                                               Height = 1169,
                                                               RawKind = (int)PaperKind.A4Transverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Extra Transverse",
                                                               Width = 950,
                                                               Height = 1200,
                                                               RawKind = (int)PaperKind.LetterExtraTransverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Super A",
                                                               Width = 894,
                                                               Height = 1402,
                                                               RawKind = (int)PaperKind.APlus
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Super B",
                                                               Width = 1201,
                                                               Height = 1917,
                                                               RawKind = (int)PaperKind.BPlus
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Plus",
                                                               Width = 850,
                                                               Height = 1269,
                                                               RawKind = (int)PaperKind.LetterPlus
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4 Plus",
                                                               Width = 827,
                                                               Height = 1299,
                                                               RawKind = (int)PaperKind.A4Plus
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A5 Transverse",
                                                               Width = 583,
                                                               Height = 827,
                                                               RawKind = (int)PaperKind.A5Transverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B5 (JIS) Transverse",
                                                               Width = 717,
                                                               Height = 1012,
                                                               RawKind = (int)PaperKind.B5Transverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A3 Extra",
                                                               Width = 1268,
                                                               Height = 1752,
                                                               RawKind = (int)PaperKind.A3Extra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A5 Extra",
                                                               Width = 685,
                                                               Height = 925,
                                                               RawKind = (int)PaperKind.A5Extra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B5 (ISO) Extra",
                                                               Width = 791,
                                                               Height = 1087,
                                                               RawKind = (int)PaperKind.B5Extra
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A2",
                                                               Width = 1654,
                                                               Height = 2339,
                                                               RawKind = (int)PaperKind.A2
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A3 Transverse",
                                                               Width = 1169,
                                                               Height = 1654,
                                                               RawKind = (int)PaperKind.A3Transverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A3 Extra Transverse",
                                                               Width = 1268,
                                                               Height = 1752,
                                                               RawKind = (int)PaperKind.A3ExtraTransverse
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Double Postcard",
                                                               Width = 787,
                                                               Height = 583,
                                                               RawKind = (int)PaperKind.JapaneseDoublePostcard
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A6",
                                                               Width = 413,
                                                               Height = 583,
                                                               RawKind = (int)PaperKind.A6
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Envelope Kaku #2",
                                                               Width = 945,
                                                               Height = 1307,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeKakuNumber2
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Envelope Kaku #3",
                                                               Width = 850,
                                                               Height = 1091,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeKakuNumber3
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Envelope Chou #3",
                                                               Width = 472,
                                                               Height = 925,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeChouNumber3
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Envelope Chou #4",
                                                               Width = 354,
                                                               Height = 807,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeChouNumber4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Letter Rotated",
                                                               Width = 1100,
                                                               Height = 850,
                                                               RawKind = (int)PaperKind.LetterRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A3 Rotated",
                                                               Width = 1654,
                                                               Height = 1169,
                                                               RawKind = (int)PaperKind.A3Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A4 Rotated",
                                                               Width = 1169,
                                                               Height = 827,
                                                               RawKind = (int)PaperKind.A4Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A5 Rotated",
                                                               Width = 827,
                                                               Height = 583,
                                                               RawKind = (int)PaperKind.A5Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B4 (JIS) Rotated",
                                                               Width = 1433,
                                                               Height = 1012,
                                                               RawKind = (int)PaperKind.B4JisRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B5 (JIS) Rotated",
                                                               Width = 1012,
                                                               Height = 717,
                                                               RawKind = (int)PaperKind.B5JisRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japanese Postcard Rotated",
                                                               Width = 583,
                                                               Height = 394,
                                                               RawKind = (int)PaperKind.JapanesePostcardRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Double Japan Postcard Rotated",
                                                               Width = 583,
                                                               Height = 787,
                                                               RawKind = (int)PaperKind.JapaneseDoublePostcardRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "A6 Rotated",
                                                               Width = 583,
                                                               Height = 413,
                                                               RawKind = (int)PaperKind.A6Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope Kaku #2 Rotated",
                                                               Width = 1307,
                                                               Height = 945,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeKakuNumber2Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope Kaku #3 Rotated",
                                                               Width = 1091,
                                                               Height = 850,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeKakuNumber3Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope Chou #3 Rotated",
                                                               Width = 925,
                                                               Height = 472,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeChouNumber3Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope Chou #4 Rotated",
                                                               Width = 807,
                                                               Height = 354,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeChouNumber4Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B6 (JIS)",
                                                               Width = 504,
                                                               Height = 717,
                                                               RawKind = (int)PaperKind.B6Jis
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "B6 (JIS) Rotated",
                                                               Width = 717,
                                                               Height = 504,
                                                               RawKind = (int)PaperKind.B6JisRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "12×11",
                                                               Width = 1200,
                                                               Height = 1100,
                                                               RawKind = (int)PaperKind.Standard12x11
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope You #4",
                                                               Width = 413,
                                                               Height = 925,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeYouNumber4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "Japan Envelope You #4 Rotated",
                                                               Width = 925,
                                                               Height = 413,
                                                               RawKind = (int)PaperKind.JapaneseEnvelopeYouNumber4Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 16K",
                                                               Width = 575,
                                                               Height = 846,
                                                               RawKind = (int)PaperKind.Prc16K
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 32K",
                                                               Width = 382,
                                                               Height = 594,
                                                               RawKind = (int)PaperKind.Prc32K
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 32K(Big)",
                                                               Width = 382,
                                                               Height = 594,
                                                               RawKind = (int)PaperKind.Prc32KBig
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #1",
                                                               Width = 402,
                                                               Height = 650,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber1
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #2",
                                                               Width = 402,
                                                               Height = 693,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber2
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #3",
                                                               Width = 492,
                                                               Height = 693,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber3
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #4",
                                                               Width = 433,
                                                               Height = 819,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber4
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #5",
                                                               Width = 433,
                                                               Height = 866,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber5
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #6",
                                                               Width = 472,
                                                               Height = 906,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber6
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #7",
                                                               Width = 630,
                                                               Height = 906,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber7
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #8",
                                                               Width = 472,
                                                               Height = 1217,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber8
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #9",
                                                               Width = 902,
                                                               Height = 1276,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber9
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #10",
                                                               Width = 1276,
                                                               Height = 1803,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber10
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 16K Rotated",
                                                               Width = 846,
                                                               Height = 575,
                                                               RawKind = (int)PaperKind.Prc16KRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 32K Rotated",
                                                               Width = 594,
                                                               Height = 382,
                                                               RawKind = (int)PaperKind.Prc32KRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC 32K(Big) Rotated",
                                                               Width = 594,
                                                               Height = 382,
                                                               RawKind = (int)PaperKind.Prc32KBigRotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #1 Rotated",
                                                               Width = 650,
                                                               Height = 402,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber1Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #2 Rotated",
                                                               Width = 693,
                                                               Height = 402,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber2Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #3 Rotated",
                                                               Width = 693,
                                                               Height = 492,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber3Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #4 Rotated",
                                                               Width = 819,
                                                               Height = 433,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber4Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #5 Rotated",
                                                               Width = 866,
                                                               Height = 433,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber5Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #6 Rotated",
                                                               Width = 906,
                                                               Height = 472,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber6Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #7 Rotated",
                                                               Width = 906,
                                                               Height = 630,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber7Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #8 Rotated",
                                                               Width = 1217,
                                                               Height = 472,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber8Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #9 Rotated",
                                                               Width = 1276,
                                                               Height = 902,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber9Rotated
                                                           },
                                                       new PaperSize()
                                                           {
                                                               PaperName = "PRC Envelope #10 Rotated",
                                                               Width = 1803,
                                                               Height = 1276,
                                                               RawKind = (int)PaperKind.PrcEnvelopeNumber10Rotated,
                                                           }
                                                   };

        /// <summary>
        /// Finds the <see cref="PaperSize"/> object from the PaperName
        /// </summary>
        /// <param name="paperName"></param>
        /// <returns></returns>
        public static PaperSize GetPaperSizeByPaperName(string paperName)
        {
            // Linear scan of the whole table in declaration order. If two names compare equal, the
            // earlier entry wins.
            foreach (PaperSize p in PaperSizes)
            {
                // string.Compare with ignoreCase true uses the current culture, so "a4 small"
                // matches "A4 Small". A null paperName sorts before every name and matches
                // nothing, so the method returns null and does not throw. The name must match in
                // full, including the × character in entries such as "10×14"; an ASCII x does not
                // match it.
                if (string.Compare(paperName, p.PaperName, true) == 0)
                {
                    // This is the table's own object, not a copy, because PaperSize is a class.
                    // Setting Width or Height on the result changes the entry for all later
                    // callers.
                    return p;
                }
            }
            // Null means no entry has that name, so callers check for it before reading Width or
            // Height.
            return null;
        }
        /// <summary>
        /// Finds the <see cref="PaperSize"/> object from the Kind of paper as a string
        /// </summary>
        /// <param name="kindName"></param>
        /// <returns></returns>
        public static PaperSize GetPaperSizeByKindName(string kindName)
        {
            // Same scan as the name lookup, but it compares against each entry's Kind rendered by
            // Enum.ToString. The key is therefore the PaperKind member name, such as "A4Rotated"
            // or "Number10Envelope", and not the display text "A4 Rotated".
            foreach (PaperSize p in PaperSizes)
            {
                // PaperSize derives Kind from the RawKind set in the table. The comparison ignores
                // case, so "a4" finds the A4 entry, and a null kindName matches nothing.
                if (string.Compare(kindName, p.Kind.ToString(), true) == 0)
                {
                    // As in the name lookup, the shared entry is returned, so any change made to
                    // it stays in the table.
                    return p;
                }
            }
            // Null for kind names no entry produces, such as a numeric string like "9", because
            // Kind.ToString gives member names, not numbers.
            return null;
        }
    }
}
