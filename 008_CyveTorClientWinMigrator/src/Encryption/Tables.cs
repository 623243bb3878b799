namespace Encryption
{
    /// <summary>
    /// Document types of the new storage that the migration writes into.
    /// </summary>
    internal static class Tables
    {
        public const string Environment = "Environment";
    }
}
