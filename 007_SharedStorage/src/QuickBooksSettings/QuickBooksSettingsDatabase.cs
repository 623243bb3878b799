using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.QuickBooksSettings
{
    /// <summary>
    /// Keeps the QuickBooks settings as a single-instance document (no id, no key).
    /// </summary>
    public class QuickBooksSettingsDatabase : IQuickBooksSettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public QuickBooksSettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            _documentDatabase.Configure(
                DocumentConfiguration.Create<QuickBooksSettings>()
                    .SetDocumentType("QuickBooksSettings")
                    .SetComputedTimestamp(s => s.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(s => s.Timestamp)
                    .SetUpdateDocumentMetadata((s, dm) =>
                    {
                        s.Timestamp = RandomSequence.Parse(dm.Timestamp);
                        return s;
                    })
            );
        }

        /// <summary>
        /// Null when no settings have been saved yet.
        /// </summary>
        public async Task<QuickBooksSettings> GetSingleAsync(CancellationToken cancellationToken)
        {
            return (await _documentDatabase.GetAsync<QuickBooksSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// Settings without a timestamp have never been stored and are created; others are updated.
        /// </summary>
        public Task<QuickBooksSettings> SaveAsync(QuickBooksSettings quickBooksSettings, CancellationToken cancellationToken)
        {
            return quickBooksSettings.Timestamp == null
                ? _documentDatabase.CreateAsync(quickBooksSettings, cancellationToken)
                : _documentDatabase.UpdateAsync(quickBooksSettings, cancellationToken);
        }
    }
}
