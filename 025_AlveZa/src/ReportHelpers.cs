/*
 * Nested report types that carry report elements through a binary stream, plus the enums and event
 * delegate types the report uses. Each element class has a constructor that reads its fields from
 * a BinaryReader and a SerializeFields override that writes them back. The stream holds no field
 * names, so the two must list the same fields in the same order with the same types. GetKind tags
 * each element with its ElementKind.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.AccessControl;
using Application = System.Windows.Forms.Application;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Text element. Its string fields must be non-null when written, because
        /// BinaryWriter.Write(string) throws ArgumentNullException on null; values read by the
        /// constructor are never null.
        /// </summary>
        [Serializable]
        internal sealed class tText : tBase
        {
            public tText(BinaryReader b)
            {
                ControlId = b.ReadString();
                DataType = b.ReadString();
                Text = b.ReadString();                
                ExcelText = b.ReadString();

                // The format is stored as its string form, and an empty string stands for no
                // format. A null controlFormat, written as empty by SerializeFields, therefore
                // comes back as null here.
                string f = b.ReadString();
                if (f != string.Empty)
                {
                    controlFormat = new ControlProperties();
                    controlFormat.TryParse(f);
                }
                else
                    controlFormat = null;

                // RealHeight is read last because it is written last; reading it earlier would
                // misalign every later value in the stream.
                RealHeight = b.ReadSingle();
            }

            public string ControlId;
            public string DataType;
            public string Text;
            public string ExcelText;
            public ControlProperties controlFormat;
            public float RealHeight;

            public override ElementKind GetKind()
            {
                return ElementKind.Text;
            }

            protected override void SerializeFields(BinaryWriter b)
            {
                b.Write(ControlId);
                b.Write(DataType);
                b.Write(Text);
                b.Write(ExcelText);

                // A null format is written as an empty string, which the reading constructor maps
                // back to null.
                b.Write(controlFormat == null ? string.Empty : controlFormat.ToString());

                b.Write(RealHeight);
            }
        }

        [Serializable]
        internal sealed class tTrialMode : tBase
        {
            /// <summary>
            /// Builds the element from values. The parameter order differs from the stream order
            /// used by the reading constructor and SerializeFields, so keep the two apart when
            /// adding fields.
            /// </summary>
            public tTrialMode(bool TrialMode1, bool ExperimentalMode1, string ExperimentalMessage1, bool NotifyMode1, string NotifyMessage1, string NotifyTitle1, string NotifyIcon1)
            {
                TrialMode = TrialMode1;
                ExperimentalMode = ExperimentalMode1;
                NotifyMode = NotifyMode1;
                ExperimentalMessage = ExperimentalMessage1;
                NotifyMessage = NotifyMessage1;
                NotifyTitle = NotifyTitle1;
                NotifyIcon = NotifyIcon1;
            }

            /// <summary>
            /// Reads in the order SerializeFields writes: two flags, the experimental message, then
            /// the notify flag and its three strings.
            /// </summary>
            public tTrialMode(BinaryReader b)
            {
                TrialMode = b.ReadBoolean();
                ExperimentalMode = b.ReadBoolean();

                ExperimentalMessage = b.ReadString();

                NotifyMode = b.ReadBoolean();
                NotifyMessage = b.ReadString();
                NotifyTitle = b.ReadString();
                NotifyIcon = b.ReadString();
            }

            public bool TrialMode;
            public bool ExperimentalMode;
            public bool NotifyMode;

            public string ExperimentalMessage;
            public string NotifyMessage;
            public string NotifyTitle;
            public string NotifyIcon;

            public override ElementKind GetKind()
            {
                return ElementKind.TrialMode;
            }

            protected override void SerializeFields(BinaryWriter b)
            {
                b.Write(TrialMode);

                b.Write(ExperimentalMode);

                b.Write(ExperimentalMessage);

                b.Write(NotifyMode);

                b.Write(NotifyMessage);
                b.Write(NotifyTitle);
                b.Write(NotifyIcon);

            }
        }

        [Serializable]
        internal sealed class tWatermark : tBase
        {
            /// <summary>
            /// A null wp, or a null TextString or ImageUri, becomes an empty string. The fields can
            /// then always be written, and the Add methods treat empty as absent.
            /// </summary>
            public tWatermark(Report.WatermarkProperties wp)
            {
                TextWatermark = wp?.TextString?.ToString() ?? string.Empty;
                ImageWatermark = wp?.ImageUri?.ToString() ?? string.Empty;
            }

            public tWatermark(BinaryReader b)
            {
                TextWatermark = b.ReadString();
                ImageWatermark = b.ReadString();
            }

            public string TextWatermark;
            public string ImageWatermark;

            public override ElementKind GetKind()
            {
                return ElementKind.Watermark;
            }

            protected override void SerializeFields(BinaryWriter b)
            {
                b.Write(TextWatermark);
                b.Write(ImageWatermark);
            }

            /// <summary>
            /// Leaves wp untouched when there is no text watermark. Otherwise it creates the bag on
            /// demand through the ref parameter, so the caller receives the new bag, and then sets
            /// the text as its source value.
            /// </summary>
            public void AddTextWatermark(ref AttributeBag wp)
            {
                if(TextWatermark != string.Empty)
                {
                    // The cast to object makes this a reference test that bypasses any == overload
                    // on AttributeBag.
                    if ((object)wp == null)
                        wp = new AttributeBag();
                    PropertiesBase.SetSourcePropertyValue(wp, TextWatermark);
                }
            }

            /// <summary>
            /// Follows the same pattern as AddTextWatermark, using the image URI string instead of
            /// the text.
            /// </summary>
            public void AddImageWatermark(ref AttributeBag wp)
            {
                if (ImageWatermark != string.Empty)
                {
                    if ((object)wp == null)
                        wp = new AttributeBag();
                    PropertiesBase.SetSourcePropertyValue(wp, ImageWatermark);
                }
            }
        }

        internal enum DisplayMode
        {
            Default,
            GdiPlus,
            Gdi
        }

        internal enum CopiesMode
        {
            Default,
            UseDriver,
            Repeat
        }

        /// <summary>
        /// Each member's value is explicit, so its number stays fixed if members are reordered or
        /// added; PrintOnServer sits apart from the consecutive range.
        /// </summary>
        internal enum ExportFormat
        {
            None = 0,
            Excel = 1,
            PDF = 2,
            Word = 3,
            Xml = 4,
            Html = 5,
            PdfPreview = 6,
            PdfPrint = 7,
            PrintOnServer = 0xff
        }

        public delegate void DesignEventHandler(string Data);

        public delegate void OnCheckAlveZaClientVersionEventHandler();

        public delegate void OnClientOperationEventHandler(string[] Args);

        public delegate void OnInitEventHandler();

        public delegate void OnLoadRdlcEventHandler(int ReportID);

        public delegate void OnMessageEventHandler(string Operation, string Parameter, int ParameterNo);

        public delegate void OnPostEventHandler();

        public delegate void OnPrintEventHandler(Stream InStream);

        public delegate void OnPrintPreviewEventHandler(Stream InStream, bool Preview);

        public delegate void OnSelectPrinterEventHandler();

        /// <summary>
        /// GroupTotalFieldNo has a default value, so invocations may omit it and pass 0.
        /// </summary>
        public delegate void OnTotalsEventHandler(string DataItemId, string Operation, int GroupTotalFieldNo = 0);

        public delegate void OnViewEventHandler(string ClientFileName, string Parameters, string ServerFileName);

        public delegate void OnWriteEventHandler(string DataItemId, string SectionId);

        public delegate void ParametersEventHandler(string Parameters);

        public delegate void PreviewEventHandler(string Parameters, string FileName);

        public delegate void SaveEventHandler(string Base64Layout);

        internal enum WhereEnum
        {
            First,
            Middle,
            Last,
            Default
        }
    }
}
