using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Folder reads and the lookups the migration steps make by id, key hash or timeline.
    /// </summary>
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceFolder> GetFolders(int timelineId, CancellationToken cancellationToken)
        {
            return EnumerateFolders("TimelineId = @timelineId", cancellationToken, new KeyValuePair<string, object>("timelineId", timelineId));
        }

        public IEnumerable<SourceFolder> GetFolders(int[] folderIds, CancellationToken cancellationToken)
        {
            return folderIds.Any()
                ? EnumerateFolders($"Id in ({string.Join(",", folderIds.Select((id, i) => $"@id{i}"))})", cancellationToken,
                    folderIds.Select((id, i) => new KeyValuePair<string, object>($"id{i}", id)).ToArray())
                : Enumerable.Empty<SourceFolder>();
        }

        public IEnumerable<SourceFolder> GetFolders(string[] keyHashes, CancellationToken cancellationToken)
        {
            return EnumerateFolders("1 = 1", cancellationToken).Where(f => keyHashes.Contains(f.KeyHash));
        }

        public IEnumerable<SourceGroup> GetGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            return groupIds.Any()
                ? EnumerateGroups(groupIds.Select(id => id.ToString()).ToArray(), cancellationToken)
                : Enumerable.Empty<SourceGroup>();
        }

        public IEnumerable<SourceGroup> GetGroups(string[] keyHashes, CancellationToken cancellationToken)
        {
            // Hashes are not stored, so the keys are read and hashed here.
            int[] groupIds;
            using (var connection = OpenConnection(cancellationToken))
            {
                groupIds = connection.EnumerateValues("SELECT Id, ParentGuid FROM [Group]")
                    .Where(row => keyHashes.Contains(DocumentFolderKeys.GetKeyHashFromKey(row[1].AsString())))
                    .Select(row => row[0].AsInt32())
                    .ToArray();
            }
            return GetGroups(groupIds, cancellationToken);
        }

        private IEnumerable<SourceFolder> EnumerateFolders(string condition, CancellationToken cancellationToken, params KeyValuePair<string, object>[] parameters)
        {
            using (Profiler.Task("SourceDatabaseReader.EnumerateFolders"))
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var row in connection.EnumerateValues($"SELECT Id, Name, Color, [Key] FROM Folder WHERE {condition} ORDER BY Id", parameters))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(row[0].AsInt32(), row[1].AsString(), row[2].AsInt32(), row[3].AsString());
                }
            }
        }
    }
}
