/// <summary>
/// Turns invoice profile and schema version text from settings into enums. It then maps those enums
/// onto the DevExpress PDF ZUGFeRD types and onto the s2industries ZUGFeRD library types. Parsing
/// is lenient: input is trimmed, case is ignored, and unknown or null input falls back to a default
/// instead of throwing. The two libraries' mappings are kept separate because they do not line up
/// one to one for profiles or versions.
/// </summary>
internal sealed class InvoiceProfiles
{
	internal enum InvoiceProfile
	{
		None,
		Minimum,
		Basic,
		Comfort,
		Extended,
		BasicWL,
		EN16931,
		XRechnung,
		XRechnung1
	}

	internal enum SchemaVersion
	{
		Version1,
		Version2,
		Version21,
		Version23
	}
	/// <summary>Profile name as the settings write it ("EN16931", "xrechnung"); unknown or empty gives None.</summary>
	internal static InvoiceProfile ParseProfile(string profile)
	{
		InvoiceProfile result;
		// A null profile stays null after the trim, so TryParse fails and the result is None.
		return System.Enum.TryParse(profile?.Trim(), true, out result) ? result : InvoiceProfile.None;
	}

	/// <summary>Version as "1", "2.0", "2.1", "2.3" or as the member name; anything else gives the newest.</summary>
	internal static SchemaVersion ParseVersion(string version)
	{
		SchemaVersion result;
		switch ((version ?? string.Empty).Trim())
		{
			case "1": case "1.0": return SchemaVersion.Version1;
			case "2": case "2.0": return SchemaVersion.Version2;
			case "2.1": return SchemaVersion.Version21;
			// There is no 2.2 member, so "2.2" is read as the newest version.
			case "2.2": case "2.3": return SchemaVersion.Version23;
		}
		// Member names such as "version21" are also accepted in any case. Something like "3.0"
		// matches neither form and gives Version23.
		return System.Enum.TryParse(version?.Trim(), true, out result) ? result : SchemaVersion.Version23;
	}

	internal static DevExpress.Pdf.PdfZugferdVersion ToPdfVersion(SchemaVersion version)
	{
		switch (version)
		{
			case SchemaVersion.Version1: return DevExpress.Pdf.PdfZugferdVersion.Version1_0;
			case SchemaVersion.Version2: return DevExpress.Pdf.PdfZugferdVersion.Version2_0;
			case SchemaVersion.Version21: return DevExpress.Pdf.PdfZugferdVersion.Version2_1;
			default: return DevExpress.Pdf.PdfZugferdVersion.Version2_3;
		}
	}

	internal static DevExpress.Pdf.PdfZugferdConformanceLevel toZugferProfile(InvoiceProfile profile)
	{
		switch (profile)
		{
			case InvoiceProfile.Minimum: return DevExpress.Pdf.PdfZugferdConformanceLevel.Minimum;
			case InvoiceProfile.Basic: return DevExpress.Pdf.PdfZugferdConformanceLevel.Basic;
			case InvoiceProfile.BasicWL: return DevExpress.Pdf.PdfZugferdConformanceLevel.BasicWL;
			case InvoiceProfile.Comfort: return DevExpress.Pdf.PdfZugferdConformanceLevel.Comfort;
			case InvoiceProfile.Extended: return DevExpress.Pdf.PdfZugferdConformanceLevel.Extended;
			case InvoiceProfile.XRechnung:
			case InvoiceProfile.XRechnung1: return DevExpress.Pdf.PdfZugferdConformanceLevel.XRechnung;
			// None and EN16931 both land on the EN16931 conformance level.
			default: return DevExpress.Pdf.PdfZugferdConformanceLevel.EN16931;
		}
	}

	/// <summary>2.0 and 2.1 share one CII schema.</summary>
	internal static s2industries.ZUGFeRD.ZUGFeRDVersion ToVersion(SchemaVersion version)
	{
		switch (version)
		{
			case SchemaVersion.Version1: return s2industries.ZUGFeRD.ZUGFeRDVersion.Version1;
			case SchemaVersion.Version2:
			case SchemaVersion.Version21: return s2industries.ZUGFeRD.ZUGFeRDVersion.Version20;
			default: return s2industries.ZUGFeRD.ZUGFeRDVersion.Version23;
		}
	}

	internal static s2industries.ZUGFeRD.Profile ToProfile(InvoiceProfile profile)
	{
		switch (profile)
		{
			case InvoiceProfile.Minimum: return s2industries.ZUGFeRD.Profile.Minimum;
			case InvoiceProfile.Basic: return s2industries.ZUGFeRD.Profile.Basic;
			case InvoiceProfile.BasicWL: return s2industries.ZUGFeRD.Profile.BasicWL;
			case InvoiceProfile.Comfort:
			// EN16931 has no separate profile in this library and is written as Comfort.
			case InvoiceProfile.EN16931: return s2industries.ZUGFeRD.Profile.Comfort;
			case InvoiceProfile.Extended: return s2industries.ZUGFeRD.Profile.Extended;
			case InvoiceProfile.XRechnung: return s2industries.ZUGFeRD.Profile.XRechnung;
			case InvoiceProfile.XRechnung1: return s2industries.ZUGFeRD.Profile.XRechnung1;
			// None gives Unknown here, while the PDF mapping turns it into EN16931.
			default: return s2industries.ZUGFeRD.Profile.Unknown;
		}
	}
}
