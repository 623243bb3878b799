namespace App.Singletons
{
    /// <summary>
    /// Reader of the plug-in's hidden strings. The text is not recovered: each id reads as a
    /// placeholder built from the id alone.
    /// </summary>
    internal static class PropertyKeys
    {
        public static string GetString(int id)
        {
            return "#PropertyKey" + id;
        }
    }
}
