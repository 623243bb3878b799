namespace Shared.Storage.Databases
{
    /// <summary>
    /// Shared limits for SQL calls; the existing comment explains why batches stay well under the
    /// 2100 parameter cap.
    /// </summary>
    public static class SqlSettings
    {
        // The size of batch on parameter calls.
        // SQL support max 2100 parameters at a time. There are some other commands that might be added
        // to parameters. This value could be adjusted.
        public static readonly int ParameterBatchSize = 50;
    }
}
