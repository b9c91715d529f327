/// <summary>
/// Plain data holder. Its constructor copies each of its nine arguments into the mutable field of
/// the same name, with no validation or behaviour of its own.
/// </summary>
internal sealed class Descriptor
{
	internal Descriptor(int count, string name, string code, string description, string unit, string currency, bool isEnabled, string reference, int index)
	{
		Count = count;
		Name = name;
		Code = code;
		Description = description;
		Unit = unit;
		Currency = currency;
		IsEnabled = isEnabled;
		Reference = reference;
		Index = index;
	}

	internal int Count;

	internal int Index;

	internal string Name;

	internal string Code;

	internal string Description;

	internal string Unit;

	internal string Currency;

	internal string Reference;

	internal bool IsEnabled;
}
