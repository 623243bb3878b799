namespace Encryption
{
    /// <summary>
    /// Reader of the program's hidden strings. The text is not recovered: each id reads as a
    /// placeholder built from the id alone.
    /// </summary>
    internal static class StringResources
    {
        public static string ReadString(int id)
        {
            return "#StringResource" + id;
        }
    }
}
