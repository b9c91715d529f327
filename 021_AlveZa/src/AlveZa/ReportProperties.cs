/*
 * Holds a report's page, margin, layout and script settings as public fields that XmlSerializer
 * writes as XML attributes. Inline defaults apply on construction, while fields without an
 * initializer start at 0 or null.
 */
using System;
using System.Drawing.Printing;
using System.CodeDom.Compiler;

namespace AlveZa
{
	public  class ReportProperties :PropertyClass
	{

		
		/// <summary>
		/// RightMargin has no initializer, so it starts at 0, unlike the other three margins, which
		/// get Utils.hInch values.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public float RightMargin;


		[System.Xml.Serialization.XmlAttribute()]
		public float BottomMargin = AlveZa.Utils.hInch(2000); 



		[System.Xml.Serialization.XmlAttribute()]
		public float LeftMargin = AlveZa.Utils.hInch(2100);


		[System.Xml.Serialization.XmlAttribute()]
		public float TopMargin = AlveZa.Utils.hInch(2000); 


		[System.Xml.Serialization.XmlAttribute()]
		public string Version;

		[System.Xml.Serialization.XmlAttribute()]
		public string DisplayName;

		[System.Xml.Serialization.XmlAttribute()]
		public string PaperKind;

		/// <summary>
		/// Orientation is stored as text, with "false" as the default.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public string Landscape = "false";

		[System.Xml.Serialization.XmlAttribute()]
		public float PageWidth = AlveZa.Utils.hInch(21000);

		[System.Xml.Serialization.XmlAttribute()]
		public float PageHeight = AlveZa.Utils.hInch(29700);

		[System.Xml.Serialization.XmlAttribute()]
		public Utils.Unit ReportUnit;

		[System.Xml.Serialization.XmlAttribute()]
		public string OnPreReportScript;

		[System.Xml.Serialization.XmlAttribute()]
		public string OnPreReportMasterScript;

		/// <summary>
		/// The include whose margins the report takes; null when none.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public string MasterMarginsLayout;

		/// <summary>
		/// A Report.LayoutTypeEnum name; null keeps the engine's default.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public string LayoutType;

		/// <summary>
		/// The Excel workbook an Excel layout fills.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public byte[] ExcelTemplate;

		/// <summary>
		/// Field initializers run before the base(null) call, and this parameterless constructor
		/// lets XmlSerializer create instances.
		/// </summary>
		public ReportProperties() : base(null)
		{

		}

	}
}
