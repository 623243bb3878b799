namespace Shared.Data.Querying
{
    /// <summary>
    /// Named statistics queries of the old database; each name is the query itself.
    /// </summary>
    public static class QueryNames
    {
        public const string SelectMigrationGroupStats = "SELECT GroupStatisticsId, Operator FROM GroupStatistics ORDER BY GroupStatisticsId";

        public const string SelectMigrationTopStatistics = "SELECT TopStatisticsId, TopCount, TopType, FolderId FROM TopStatistics ORDER BY TopStatisticsId";
    }
}
