using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Collects changes; nothing is visible until CommitAsync. Only one updater is open at a time,
    /// until it is disposed.
    /// </summary>
    public interface IGlobalAppSettingsUpdater : IDisposable
    {
        void Update(string key, object value);
        Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
