using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    /// <summary>
    /// How many entities point to each entity through the schema's reference fields; an entity
    /// no longer pointed to has no entry.
    /// </summary>
    public class ChangeLogEntityReferenceCountIndex : IChangeLogIndexUpdater, IChangeLogEntityReferenceCountIndexReader
    {
        public static readonly string Name = "Rc";

        private readonly IChangeLogEntityReferenceCountIndexDatabase _database;

        public ChangeLogEntityReferenceCountIndex(IChangeLogEntityReferenceCountIndexDatabase database)
        {
            _database = database;
        }

        public string IndexName => Name;

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            var delta = new Dictionary<int, int>();
            foreach (var change in changes)
            {
                var referenceFields = schema.EntityTypes[change.EntityType].Fields.Values.Where(f => f.ReferencedEntityTypeName != null).ToArray();
                if (change.ChangeType != ChangeType.Create)
                    foreach (var id in referenceFields.SelectMany(f => change.OldValues.GetArrayOrDefault<int>(f.Name, new int[0])))
                        delta[id] = delta.TryGetValue(id, out var count) ? count - 1 : -1;
                if (change.ChangeType != ChangeType.Delete)
                    foreach (var id in referenceFields.SelectMany(f => change.NewValues.GetArrayOrDefault<int>(f.Name, new int[0])))
                        delta[id] = delta.TryGetValue(id, out var count) ? count + 1 : 1;
            }

            var entityIds = delta.Where(kv => kv.Value != 0).Select(kv => kv.Key).ToArray();
            var currentCounts = index.Timestamp == null || entityIds.Length == 0
                ? new int[entityIds.Length]
                : await _database.GetEntityReferenceCountAsync(index.ChangeLogKey, entityIds, cancellationToken).ConfigureAwait(false);

            var deletes = new List<int>();
            var updates = new List<EntityReferenceCountItem>();
            var inserts = new List<EntityReferenceCountItem>();
            for (var i = 0; i < entityIds.Length; i++)
            {
                var newCount = currentCounts[i] + delta[entityIds[i]];
                if (newCount <= 0)
                {
                    if (currentCounts[i] > 0)
                        deletes.Add(entityIds[i]);
                }
                else if (currentCounts[i] > 0)
                    updates.Add(new EntityReferenceCountItem(entityIds[i], newCount));
                else
                    inserts.Add(new EntityReferenceCountItem(entityIds[i], newCount));
            }

            return await _database.UpdateAsync(index, deletes.ToArray(), updates.ToArray(), inserts.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId, CancellationToken cancellationToken)
        {
            return (await _database.GetEntityReferenceCountAsync(changeLogKey, new[] { entityId }, cancellationToken).ConfigureAwait(false))[0] > 0;
        }
    }
}
