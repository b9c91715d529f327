/*
 * Pairs a rendered image with PDF bytes, both set by the constructor and either possibly null. It
 * also lists the zoom modes: actual size, full page, page width, two pages and custom.
 */
using System.Drawing;
using System.Drawing.Text;
using System.IO.Compression;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Exceptions;

namespace AlveZa
{
	public class ImageOrPdf
    {
        public ImageOrPdf(Image image, byte[] pdf)
        {
            Image = image;
            Pdf = pdf;
        }

        public Image Image { get; set; } = null;

		public byte[] Pdf { get; set; } = null;
	}

	public enum ZoomMode
    {
        ActualSize,

		FullPage,

		PageWidth,

		TwoPages,

		Custom
	}
}
