namespace AlveZa.DesignerSettings
{
    /// <summary>
    /// How finsql signs in to the database server.
    /// </summary>
    public enum SqlAuthenticationType
    {
        Windows_Authentication,
        Database_Server_Authentication
    }
}
