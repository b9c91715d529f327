/// <summary>
/// The engine's hidden strings are read by id from a table that is not in the source tree. This
/// class stands in for the missing decoder: it decodes nothing and hands back the id's decimal
/// digits, so that equal ids give equal strings and no call throws (see README, "Hidden strings").
/// </summary>
internal static class StringLookup
{
    internal static string Get(int id)
    {
        return id.ToString();
    }

    internal static string gp(int id)
    {
        return Get(id);
    }
}
