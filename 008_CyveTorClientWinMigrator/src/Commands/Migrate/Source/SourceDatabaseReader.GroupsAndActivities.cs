/*
 * Reads groups, group lists with their linked ids, and the activities of one timeline from a SQL
 * Server Compact source database, and yields them lazily as source objects. Each method opens its
 * own connection through OpenConnection, builds a query with the given ids written into the SQL
 * text, and maps each row by column position into a constructor. Because the methods are
 * iterators, nothing runs until the caller enumerates, and the connection stays open until
 * enumeration ends or the enumerator is disposed. Cancellation is checked before the query and
 * again before each row.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Source database reader.
    /// </summary>
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Enumerates groups.
        /// </summary>
        /// <param name="groupKeys">Group keys.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Group enumerator.</returns>
        public IEnumerable<SourceGroup> EnumerateGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            // The profiler scope wraps the whole iterator, so it also counts the time the caller
            // spends between items, and it closes only when enumeration finishes or is abandoned.
            using (Profiler.Task("SourceDatabaseReader.EnumerateGroups"))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each key is quoted and its single quotes are doubled, so the keys a'b and c
                // become 'a''b','c' in the IN list.
                var sql = $@"SELECT Id, Text, DownloadIcon, Icon, Color, ParentId, ElementId, ParentGuid, IsTitle, IsBrowser
                            FROM [Group]
                            WHERE Id in ({string.Join(",", groupKeys.Select(x => $"'{x.Replace("'", "''")}'"))})";

                foreach (var row in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The indexes follow the SELECT column order, so any change to the SELECT must
                    // be matched here.
                    int id = row[0].AsInt32();
                    string text = row[1].AsString();
                    int downloadIcon = row[2].AsInt32();
                    byte[] icon = row[3].AsByteArray();
                    byte[] color = row[4].AsByteArray();
                    int? parentId = row[5].AsNullableInt32();
                    string elementId = row[6].AsString();
                    string parentGuid = row[7].AsString();
                    bool isTitle = row[8].AsBoolean();
                    bool isBrowser = row[9].AsBoolean();

                    SourceGroup group = new SourceGroup(
                        id,
                        text,
                        downloadIcon,
                        icon,
                        color,
                        parentId,
                        elementId,
                        parentGuid,
                        isTitle,
                        isBrowser
                    );

                    yield return group;
                }
            }
        }

        /// <summary>
        /// Enumerates group lists.
        /// </summary>
        /// <param name="groupListIds">Group list ids.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Group list enumerator.</returns>
        public IEnumerable<SourceGroupList> EnumerateGroups(int[] groupListIds, CancellationToken cancellationToken)
        {
            // As above, this profiler scope lasts for the whole enumeration, including both
            // queries.
            using (Profiler.Task("SourceDatabaseReader.EnumerateGroups"))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sql = $@"SELECT GlA1.Id, GlA2.Id
                            FROM GroupLinkA1 GlA1
                            JOIN GroupLinkA2 GlA2 ON GlA2.GroupLinkA1Id = GlA1.Id
                            WHERE GlA1.GroupId in ({string.Join(",", groupListIds)})
                            ORDER BY GlA1.Id";

                // ToDictionary reads the first query to the end before the second query starts on
                // the same connection. It maps each GroupLinkA1 id to its sorted GroupLinkA2 ids.
                // For example, the rows (5,9), (5,3) and (7,1) give {5: [3, 9], 7: [1]}.
                var groupLinkValues =
                    connection.EnumerateValues(sql)
                        .Select(x => new { Id1 = x[0].AsInt32(), Id2 = x[1].AsInt32() })
                        .GroupBy(x => x.Id1)
                        .ToDictionary(x => x.Key, x => x.Select(y => y.Id2).OrderBy(y => y).ToArray());

                cancellationToken.ThrowIfCancellationRequested();

                // Each BaseGroupLink row takes its link array from the dictionary entry whose
                // GroupLinkA1 id equals the row's own Id.
                sql = $@"SELECT Id, Text, GroupId, BaseId
                        FROM BaseGroupLink
                        WHERE GroupId in ({string.Join(",", groupListIds)})";

                foreach (var row in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int id = row[0].AsInt32();
                    bool text = row[1].AsBoolean();
                    int? groupId = row[2].AsNullableInt32();

                    // A list id with no link rows gets an empty array, because the inner join
                    // returns nothing for such a list.
                    SourceGroupList groupList = new SourceGroupList(
                        id,
                        text,
                        groupId,
                        groupLinkValues.GetValueOrDefault(id) ?? new int[0]
                    );

                    yield return groupList;
                }
            }
        }

        /// <summary>
        /// Enumerates activities.
        /// </summary>
        /// <param name="timelineId">Timeline id.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Activity enumerator.</returns>
        public IEnumerable<SourceActivity> EnumerateActivities(int timelineId, CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The integer timeline id is formatted straight into the WHERE clause.
                var sql = "SELECT Act.Id, Act.Text, Act.GroupId, Act.GroupListId, Act.StartLocal, Act.StartUtc, Act.EndLocal, Act.EndUtc, Act.Notes from Activity Act " + string.Format("WHERE Act.TimelineId = {0}", timelineId);

                // This task is started before the first read, so it measures only how long the
                // query takes to return its first row, not the time of the whole enumeration.
                IDisposable profilerTask = Profiler.Task("SourceDatabaseReader.EnumerateActivities");
                try
                {
                    foreach (var row in connection.EnumerateValues(sql))
                    {
                        // Disposing the task on the first row ends that measurement. Setting it to
                        // null keeps later rows and the finally block from disposing it a second
                        // time.
                        profilerTask?.Dispose();
                        profilerTask = null;

                        cancellationToken.ThrowIfCancellationRequested();

                        int id = row[0].AsInt32();
                        string text = row[1].AsString();
                        int? groupId = row[2].AsNullableInt32();
                        int? groupListId = row[3].AsNullableInt32();
                        var startLocalTimestamp = row[4].AsDateTime();
                        var startUtcTimestamp = row[5].AsDateTime();
                        // Each stored local and UTC timestamp pair is combined into a single
                        // DateTimeOffset. The end time is built the same way below.
                        var startDateTimeOffset = DateTimeHelper.CreateDateTimeOffset(startLocalTimestamp, startUtcTimestamp);
                        var endLocalTimestamp = row[6].AsDateTime();
                        var endUtcTimestamp = row[7].AsDateTime();
                        var endDateTimeOffset = DateTimeHelper.CreateDateTimeOffset(endLocalTimestamp, endUtcTimestamp);

                        string description = row[8].AsString();

                        SourceActivity activity = new SourceActivity(
                            id,
                            text,
                            groupId,
                            groupListId,
                            startDateTimeOffset,
                            endDateTimeOffset,
                            description
                        );

                        yield return activity;
                    }
                }
                finally
                {
                    // This covers a query that returns no rows, or an enumeration abandoned before
                    // the first row arrives. In both cases the task was never disposed in the
                    // loop.
                    profilerTask?.Dispose();
                }
            }
        }
    }
}
