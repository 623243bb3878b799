using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.DeviceInformation
{
    public interface IDeviceInfoReader
    {
        Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken);
    }
}
