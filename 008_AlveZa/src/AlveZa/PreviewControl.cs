using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace AlveZa
{
    /// <summary>
    /// The page view of AlveZaPrintPreviewDialog: a PrintPreviewControl with zoom modes, the page
    /// count of the last rendering, and a way to stop a rendering that is still running.
    /// </summary>
    internal class PreviewControl : UserControl
    {
        private readonly PrintPreviewControl preview = new PrintPreviewControl();
        private PrintDocument document;
        private ZoomMode zoomMode = ZoomMode.FullPage;
        private int pagesRendered;
        private bool cancelRendering;

        public PreviewControl()
        {
            preview.Dock = DockStyle.Fill;
            preview.UseAntiAlias = true;
            preview.StartPageChanged += (s, e) => StartPageChanged?.Invoke(this, e);
            Controls.Add(preview);
        }

        public event EventHandler StartPageChanged;

        /// <summary>Raised when a rendering has ended and NumPages holds its page count.</summary>
        public event EventHandler PageChanged;

        [DefaultValue(null)]
        public PrintDocument Document
        {
            get => document;
            set
            {
                if (document != null)
                {
                    document.BeginPrint -= OnBeginPrint;
                    document.PrintPage -= OnPrintPage;
                    document.EndPrint -= OnEndPrint;
                }
                document = value;
                if (document != null)
                {
                    document.BeginPrint += OnBeginPrint;
                    document.PrintPage += OnPrintPage;
                    document.EndPrint += OnEndPrint;
                }
                preview.Document = value;
            }
        }

        /// <summary>Pages of the last finished rendering.</summary>
        [Browsable(false)]
        public int NumPages { get; private set; }

        /// <summary>True while the document is being rendered into pages.</summary>
        [Browsable(false)]
        public bool IsUsedInPages { get; private set; }

        [Browsable(false)]
        public int StartPage
        {
            get => preview.StartPage;
            set => preview.StartPage = Math.Max(0, NumPages > 0 ? Math.Min(value, NumPages - 1) : value);
        }

        [DefaultValue(ZoomMode.FullPage)]
        public ZoomMode ZoomMode
        {
            get => zoomMode;
            set
            {
                zoomMode = value;
                ApplyZoomMode();
            }
        }

        /// <summary>Setting a zoom factor switches to ZoomMode.Custom.</summary>
        [Browsable(false)]
        public double Zoom
        {
            get => preview.Zoom;
            set
            {
                zoomMode = ZoomMode.Custom;
                preview.AutoZoom = false;
                preview.Columns = 1;
                preview.Zoom = value;
            }
        }

        /// <summary>The rendering stops at the next page.</summary>
        public void CancelRendering()
        {
            cancelRendering = true;
        }

        /// <summary>Fits the page again to the current size of the control.</summary>
        public void ResetBestFit()
        {
            ApplyZoomMode();
            preview.InvalidatePreview();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (zoomMode == ZoomMode.PageWidth)
                ApplyZoomMode();
        }

        private void ApplyZoomMode()
        {
            switch (zoomMode)
            {
                case ZoomMode.ActualSize:
                    preview.AutoZoom = false;
                    preview.Columns = 1;
                    preview.Zoom = 1;
                    break;
                case ZoomMode.FullPage:
                    preview.Columns = 1;
                    preview.AutoZoom = true;
                    break;
                case ZoomMode.TwoPages:
                    preview.Columns = 2;
                    preview.AutoZoom = true;
                    break;
                case ZoomMode.PageWidth:
                    preview.AutoZoom = false;
                    preview.Columns = 1;
                    // Page bounds are in 1/100 inch; the screen shows the page at its dpi.
                    var pageWidth = document?.DefaultPageSettings.Bounds.Width ?? 850;
                    using (var g = CreateGraphics())
                    {
                        var pixels = pageWidth * g.DpiX / 100f;
                        if (pixels > 0)
                            preview.Zoom = Math.Max(0.1, (ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 20) / pixels);
                    }
                    break;
            }
        }

        private void OnBeginPrint(object sender, PrintEventArgs e)
        {
            IsUsedInPages = true;
            cancelRendering = false;
            pagesRendered = 0;
        }

        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            pagesRendered++;
            if (cancelRendering)
            {
                e.Cancel = true;
                e.HasMorePages = false;
            }
        }

        private void OnEndPrint(object sender, PrintEventArgs e)
        {
            IsUsedInPages = false;
            NumPages = pagesRendered;
            PageChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
