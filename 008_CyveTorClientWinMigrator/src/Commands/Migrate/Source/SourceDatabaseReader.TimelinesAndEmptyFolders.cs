/*
 * Reads folders and timelines from the source database as lazily enumerated sequences. Each method
 * is an iterator: its connection opens only when enumeration starts, and it is disposed when
 * enumeration finishes or the enumerator is disposed. Cancellation is checked once before the
 * query and again before each row is yielded. Timelines carry a deferred ReadItems callback, so
 * their activities are read only when a caller invokes it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceFolder> GetEmptyFolders(int rootFolderId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetEmptyFolders)))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The left join with the "t.GroupID is null" filter keeps only folders that no
                // timeline references. Only direct children of rootFolderId are returned, not
                // deeper descendants. rootFolderId is an int, so the formatted text is always a
                // number.
                var sql = string.Format(@"
                    SELECT i.EntryGroupItemID,
                           i.EntryGroupItemName,
                           i.ParentEntryGroupItemID,
                           i.DisplayName
                      FROM EntryGroupItem i
                           LEFT JOIN TimelineItem t ON t.GroupID = i.EntryGroupItemID
                     WHERE ParentEntryGroupItemID = {0}
                       AND t.GroupID is null
                    ", rootFolderId);
                foreach (var row in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The four selected columns map by position onto the constructor parameters,
                    // in the order they are listed.
                    yield return new SourceFolder(
                        folderId: row[0].AsInt32(),
                        displayName: row[1].AsString(),
                        color: row[2].AsInt32(),
                        key: row[3].AsString());
                }
            }
        }

        public IEnumerable<SourceTimeline> GetTimelines(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetTimelines)))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The inner joins drop any timeline whose group or shelf row is missing. The left
                // join keeps timelines without a preset, and ISNULL then yields 0 for
                // MaximumHistoryDays.
                const string sql = @"
                    SELECT t.ID,
                           t.TimelineName,
                           t.Name,
                           t.GroupID,
                           g.EntryGroupItemName as GroupName,
                           t.ShelfID,
                           s.ShelfName,
                           ISNULL(p.MaximumPeriod, 0) as MaximumHistoryDays,
                           p.Description,
                           t.CreatedUtc
                      FROM TimelineItem t
                           INNER JOIN EntryGroupItem g ON g.EntryGroupItemID = t.GroupID
                           INNER JOIN Shelf s on s.ID = t.ShelfID
                           LEFT JOIN Preset p ON p.PresetID = t.PresetID";

                foreach (var row in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Columns 0 to 8 map by position onto the constructor parameters, in the order
                    // listed.
                    yield return new SourceTimeline(
                        timelineId: row[0].AsInt32(),
                        typeName: row[1].AsString(),
                        displayName: row[2].AsString(),
                        displayOrder: row[3].AsInt32(),
                        genericTypeName: row[4].AsString(),
                        sourceTypeName: row[5].AsString(),
                        sourceAddress: row[6].AsString(),
                        updateInterval: row[7].AsInt32(),
                        textData: row[8].AsString())
                    {
                        CreatedUtc = row[9].AsDateTime(),
                        ReadItems = () => EnumerateActivities(row[0].AsInt32(), cancellationToken),
                    };
                }
            }
        }

        public IEnumerable<SourceFolder> GetEmptyFoldersWithChildren(int[] nonEmptyFolderIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetEmptyFolders)))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An empty array produces "1 = 1", so every folder is returned and the invalid
                // "NOT IN ()" is avoided. For example, [3, 7] produces "EntryGroupItemID NOT IN
                // (3,7)". A null array throws only when enumeration begins, because the method is
                // an iterator.
                var sql =
                    $@"SELECT i.EntryGroupItemID,
                              i.EntryGroupItemName,
                              i.ParentEntryGroupItemID,
                              i.DisplayName
                         FROM EntryGroupItem as i
                        WHERE {(nonEmptyFolderIds.Length == 0 ? "1 = 1" : $"EntryGroupItemID NOT IN ({string.Join(",", nonEmptyFolderIds)})")}";

                foreach (var row in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(
                        folderId: row[0].AsInt32(),
                        displayName: row[1].AsString(),
                        color: row[2].AsInt32(),
                        key: row[3].AsString());
                }
            }
        }
    }
}
