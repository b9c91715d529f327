/// <summary>
/// Stands in for the handler's string decoder, whose table is not in the tree: every id gives its
/// own decimal digits, so equal ids agree (the service passes the handler's switches through the
/// same calls) and no hidden text is restored.
/// </summary>
public static class StringDecoder
{
    public static string dc(int id)
    {
        return id.ToString();
    }

    public static string Decode(int id)
    {
        return dc(id);
    }
}
