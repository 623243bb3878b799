/*
 * Implements named integer sequences on a Sequence table with Name and Value columns. Every
 * statement runs through a caller-supplied IDatabaseQueryable, so it takes part in whatever
 * connection or transaction that object wraps. Writes try an UPDATE first and fall back to an
 * INSERT when no row matched, so a sequence is created on first use. Write failures are rethrown
 * as InvalidOperationException naming the sequence.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.SQLite
{
    public class SQLiteSequence : ISqlSequence
    {
        /// <summary>
        /// Reads the stored value, which after GetNextValueAsync is the highest value reserved so
        /// far.
        /// </summary>
        public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            return (await queryable.ExecuteScalarAsync("select Value From Sequence where Name = @Name",
                                                       new[] { DbQueryParameter.Create("Name", name) },
                                                       cancellationToken)
                                   .ConfigureAwait(false)).AsNullableInt32();
        }

        public async Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SQLiteSequence.SetCurrentValue"))
                try
                {
                    var queryParameters = new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value) };

                    // The insert runs only when the update changed no row, that is, when the name
                    // is new.
                    if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = @Value where Name = @Name", queryParameters, cancellationToken).ConfigureAwait(false) == 0)
                        await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)", queryParameters, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Error updating sequence: {name}, {value}", e);
                }
        }

        /// <summary>
        /// Reserves incrementBy consecutive values and returns the first of them, leaving the last
        /// in the table. For example, with 10 stored and incrementBy 5, the update stores 15, the
        /// select reads 15, and 15 - 5 + 1 = 11 is returned, reserving 11 to 15.
        /// </summary>
        public virtual async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SQLiteSequence.GetNextValue"))
                try
                {
                    if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = Value + @IncrementBy where Name = @Name",
                                                             new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("IncrementBy", incrementBy) },
                                                             cancellationToken).ConfigureAwait(false) == 0)
                    {
                        await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)",
                                                             new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", incrementBy) },
                                                             cancellationToken).ConfigureAwait(false);
                        // A new sequence stores incrementBy, so its reserved range is 1 to
                        // incrementBy and the first value handed out is 1.
                        return 1;
                    }
                    else
                        return ((await queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name",
                                                                    new[] { DbQueryParameter.Create("Name", name) },
                                                                    cancellationToken).ConfigureAwait(false)).AsInt32()) - incrementBy + 1;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", e);
                }
        }

        /// <summary>
        /// Returns true only when exactly one row was deleted; an unknown name gives false.
        /// </summary>
        public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            return await queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name",
                                                        new[] { DbQueryParameter.Create("Name", name) },
                                                        cancellationToken).ConfigureAwait(false) == 1;
        }
    }
}
