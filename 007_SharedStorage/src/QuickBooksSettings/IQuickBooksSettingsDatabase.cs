/*
 * Reads the single QuickBooks settings record and saves one; both operations are asynchronous and
 * return the resulting settings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.QuickBooksSettings
{
    public interface IQuickBooksSettingsDatabase
    {
        Task<QuickBooksSettings> GetSingleAsync(CancellationToken cancellationToken);
        Task<QuickBooksSettings> SaveAsync(QuickBooksSettings quickBooksSettings, CancellationToken cancellationToken);
    }
}
