using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.Database
{
    public static partial class DbCommandExtensions
    {
        /// <summary>
        /// Reads the rows in batches of at most batchSize, handing each batch on before reading
        /// the next; the last batch may be shorter, and no rows give no call.
        /// </summary>
        public static async Task EnumerateValuesAsync(this DbCommand command, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            if (batchSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(batchSize));

            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                var batch = new List<object[]>(batchSize);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    batch.Add(values);
                    if (batch.Count == batchSize)
                    {
                        await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
                        batch = new List<object[]>(batchSize);
                    }
                }
                if (batch.Count > 0)
                    await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
