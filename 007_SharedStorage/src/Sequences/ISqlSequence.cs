/*
 * Reads, advances and deletes named integer sequences, running each call on the IDatabaseQueryable
 * the caller passes in. The current value is nullable, so a read can yield no value, and
 * DeleteAsync answers with a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    public interface ISqlSequence
    {
        Task<int?> GetCurrentValueAsync(
            IDatabaseQueryable queryable, 
            string name,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the step size as incrementBy, together with an immediateCommit flag.
        /// </summary>
        Task<int> GetNextValueAsync(
            IDatabaseQueryable queryable, 
            string name, 
            int incrementBy, 
            bool immediateCommit,
            CancellationToken cancellationToken);

        Task<bool> DeleteAsync(
            IDatabaseQueryable queryable, 
            string name,
            CancellationToken cancellationToken);
    }
}
