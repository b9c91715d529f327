internal sealed class Descriptor
{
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
