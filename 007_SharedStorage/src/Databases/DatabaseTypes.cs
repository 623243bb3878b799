namespace Shared.Storage.Databases
{
    /// <summary>
    /// Database kinds that settings name connection strings by.
    /// </summary>
    public static class DatabaseTypes
    {
        public const string Other = "Other";
        public const string Reporting = "Reporting";
    }
}
