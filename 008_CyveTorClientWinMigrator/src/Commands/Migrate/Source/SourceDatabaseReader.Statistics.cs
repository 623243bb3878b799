/*
 * Reads three statistics tables from the source SQL Server CE database and maps each row to a
 * source record, column by position. Each method is an iterator that opens its own connection
 * inside a profiler scope and yields rows lazily. The caller's token is checked before the query
 * and again before each row.
 */
using System.Collections.Generic;
using System.Threading;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using System.Data.SqlServerCe;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceDbGroupStatisticsGroup> EnumerateStatisticsGroups(CancellationToken ct)
        {
            // Iterator body: nothing runs until enumeration starts. The profiler scope and the
            // connection stay open across yields and are released only when the caller finishes or
            // disposes the enumerator. Stopping early without disposing keeps the connection open.
            using (Profiler.Task("Enumerating source statistics groups"))
            using (SqlCeConnection connection = OpenConnection(ct))
            {
                ct.ThrowIfCancellationRequested();

                // The column order here fixes the indexes read below. Reordering the select list
                // without changing r[0]..r[3] would put values into the wrong properties.
                string c_sql = @"select StatisticsGroupId, GroupStatisticsId, GroupId, FolderId from GroupStatisticsGroup";

                // Each row arrives as an object array in select-list order. GroupId and FolderId
                // are read as nullable.
                foreach (object[] r in connection.EnumerateValues(c_sql))
                {
                    ct.ThrowIfCancellationRequested();

                    yield return new SourceDbGroupStatisticsGroup
                    {
                        GroupStatisticsGroupId = r[0].AsInt32(),
                        GroupStatisticsId = r[1].AsInt32(),
                        GroupId = r[2].AsNullableInt32(),
                        FolderId = r[3].AsNullableInt32()
                    };
                }
            }
        }

        public IEnumerable<SourceDbStatisticsGroup> EnumerateMainStatisticsGroups(CancellationToken ct)
        {
            using (Profiler.Task("Enumerating source main statistics groups"))
            using (SqlCeConnection connection = OpenConnection(ct))
            {
                ct.ThrowIfCancellationRequested();

                // Rows whose GraphType is null are filtered out. Only groups with a graph type are
                // treated as main groups.
                string c_sql = @"select StatisticsGroupId, Name, DisplayOrder, StatisticsGroupType, GraphType, GroupBy, UpdatedTimestamp, TimelineId 
                                 from StatisticsGroup 
                                 where GraphType is not null";

                foreach (object[] r in connection.EnumerateValues(c_sql))
                {
                    ct.ThrowIfCancellationRequested();

                    // r[4] is still read as nullable, even though the filter above excludes null
                    // GraphType rows.
                    yield return new SourceDbStatisticsGroup
                    {
                        StatisticsGroupId = r[0].AsInt32(),
                        Name = r[1].AsString(),
                        DisplayOrder = r[2].AsInt32(),
                        StatisticsGroupType = r[3].AsInt32(),
                        GraphType = r[4].AsNullableInt32(),
                        GroupBy = r[5].AsInt32(),
                        UpdatedTimestamp = r[6].AsInt32(),
                        TimelineId = r[7].AsNullableInt32()
                    };
                }
            }
        }

        public IEnumerable<SourceDbStatistics> EnumerateStatistics(CancellationToken ct)
        {
            using (Profiler.Task("Enumerating source statistics"))
            using (SqlCeConnection connection = OpenConnection(ct))
            {
                ct.ThrowIfCancellationRequested();

                string c_sql = @"Select StatisticsId, Name, Color, IsVisible, StatisticsType, StatisticsGroupId, TimelineId 
                                 from Statistics";

                foreach (object[] r in connection.EnumerateValues(c_sql))
                {
                    ct.ThrowIfCancellationRequested();

                    // The column order fixes the indexes read below. StatisticsType is read as a
                    // string, IsVisible as a boolean, and only TimelineId as nullable.
                    yield return new SourceDbStatistics
                    {
                        StatisticsId = r[0].AsInt32(),
                        Name = r[1].AsString(),
                        Color = r[2].AsInt32(),
                        IsVisible = r[3].AsBoolean(),
                        StatisticsType = r[4].AsString(),
                        StatisticsGroupId = r[5].AsInt32(),
                        TimelineId = r[6].AsNullableInt32()
                    };
                }
            }
        }
    }
}
