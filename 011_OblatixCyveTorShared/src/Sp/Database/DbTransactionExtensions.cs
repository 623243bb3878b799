using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Sp.Database
{
    public static partial class DbTransactionExtensions
    {
        /// <summary>
        /// Runs a script of several statements as one command inside the transaction, committing it
        /// afterwards only when commit is true.
        /// </summary>
        public static async Task ExecuteScriptAsync(this DbTransaction transaction, string script, bool commit, CancellationToken cancellationToken)
        {
            using (var command = transaction.Connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = script;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (commit)
                transaction.Commit();
        }
    }
}
