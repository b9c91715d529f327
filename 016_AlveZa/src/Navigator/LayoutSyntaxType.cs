namespace AlveZa
{
    /// <summary>The syntax the converted layout's expressions are written in.</summary>
    public enum LayoutSyntaxType
    {
        Default
    }
}
