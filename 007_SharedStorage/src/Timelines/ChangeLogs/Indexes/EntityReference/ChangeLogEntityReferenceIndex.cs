/*
 * Maintains an index, named "Er", of which entities are referenced by which others, built from
 * batches of changes. UpdateAsync walks the batch in order and uses the schema to find each
 * entity's reference fields. It collects pairs of referenced id and referencing entity id into two
 * sets, one to add and one to delete, then writes both through the database in a single call.
 * IsEntityReferencedAsync reads the stored result by passing straight through to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference
{
    public class ChangeLogEntityReferenceIndex : IChangeLogIndexUpdater, IChangeLogEntityReferenceIndexReader, IChangeLogIndexName
    {
        public readonly static string Name = "Er";
        /// <summary>
        /// Default for a reference field that is absent from NewValues, so a missing field adds no
        /// ids.
        /// </summary>
        private static readonly int[] EmptyInt32Array = new int[0];

        private readonly IChangeLogEntityReferenceIndexDatabase _database;


        public ChangeLogEntityReferenceIndex(IChangeLogEntityReferenceIndexDatabase database)
        {
            _database = database;
        }

        public string IndexName
        {
            get
            {
                return Name;
            }
        }

        public async Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Pairs are (referenced entity id, referencing entity id); the sets drop duplicates
            // that several changes in the batch produce.
            var references = new HashSet<Tuple<int, int>>();
            var deletedReferences = new HashSet<Tuple<int, int>>();

            foreach (var change in changes)
            {
                var localChange = change;
                var reference = GetReferencedEntities(schema, change);
                if (change.ChangeType == ChangeType.Create)
                {
                    references.AddRange(reference.Item2.Select(id => Tuple.Create(id, localChange.EntityId)));
                }
                else if (change.ChangeType == ChangeType.Update)
                {
                    // For an update, the old ids are queued for deletion and taken out of the
                    // pending additions before the new ids are added back. For example, old {5,7}
                    // and new {7} on entity 9 deletes (5,9) and (7,9) and adds (7,9), so a
                    // reference kept across the update is re-added.
                    var removedReferences = reference.Item1.Select(id => Tuple.Create(id, localChange.EntityId)).ToArray();
                    deletedReferences.AddRange(removedReferences);
                    references.RemoveRange(removedReferences);

                    references.AddRange(reference.Item2.Select(id => Tuple.Create(id, localChange.EntityId)));
                }
                else if (change.ChangeType == ChangeType.Delete)
                {
                    // On delete the old-value ids are used; GetReferencedEntities falls back to
                    // the new ids when a field has no old value.
                    var removedReferences = reference.Item1.Select(id => Tuple.Create(id, localChange.EntityId)).ToArray();
                    // A later delete in the same batch also cancels additions made by earlier
                    // creates or updates of that entity.
                    references.RemoveRange(removedReferences);
                    deletedReferences.AddRange(removedReferences);
                }
            }

            // When the index has no Timestamp, an empty deletion list is sent and only the
            // collected additions are written.
            return await _database.UpdateAsync(
                index,
                index.Timestamp == null ? new EntityReferenceItem[0] : deletedReferences.Select(t => new EntityReferenceItem(t.Item1, t.Item2)).ToArray(),
                references.Select(t => new EntityReferenceItem(t.Item1, t.Item2)).ToArray(),
                cancellationToken).ConfigureAwait(false);
        }

        public Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId, CancellationToken cancellationToken)
        {
            return _database.IsEntityReferencedAsync(changeLogKey, entityId, cancellationToken);
        }

        /// <summary>
        /// Returns a tuple of (old ids, new ids), each unioned over every reference field of the
        /// change's entity type that appears in either value map.
        /// </summary>
        private Tuple<int[], int[]> GetReferencedEntities(ChangeLogSchema changeLogSchema, Change change)
        {
            var entityType = changeLogSchema.EntityTypes[change.EntityType];
            var referenceFields = entityType.Fields
                .Where(f => f.Value.ReferencedEntityTypeName != null && (change.NewValues.ContainsKey(f.Key) || change.OldValues.ContainsKey(f.Key)))
                .Select(kv => kv.Value);

            var newReferences = new HashSet<int>();
            var oldReferences = new HashSet<int>();
            foreach (var referenceField in referenceFields)
            {
                var references = change.NewValues.GetArrayOrDefault<int>(referenceField.Name, EmptyInt32Array);
                newReferences.AddRange(references);

                // When OldValues lacks the field, the new ids are used as the old ones, so an
                // update that only sets new values deletes and re-adds the same pairs.
                var old = change.OldValues.GetArrayOrDefault<int>(referenceField.Name, references);
                oldReferences.AddRange(old);
            }

            return Tuple.Create(oldReferences.ToArray(), newReferences.ToArray());
        }
    }
}
