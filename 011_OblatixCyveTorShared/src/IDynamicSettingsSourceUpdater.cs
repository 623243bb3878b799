using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// A source that stores what GlobalAppSettings' updaters commit.
    /// </summary>
    public interface IDynamicSettingsSourceUpdater
    {
        Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken);
    }
}
