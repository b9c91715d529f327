namespace AlveZa
{
    /// <summary>
    /// The module's table of hidden strings is not in this build: each id stands for its own
    /// digits (see the README, "Hidden strings").
    /// </summary>
    internal static class EncodedStringTable
    {
        internal static string bh(int id)
        {
            return id.ToString();
        }
    }
}
