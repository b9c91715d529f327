/// <summary>
/// Holds two internal string constants recording tool version numbers.
/// </summary>
internal class MineLix_ProcessedByFody
{
    internal const string FodyVersion = "6.9.3.0";

    internal const string Costura = "6.2.0";
}
