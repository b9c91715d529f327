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
}
