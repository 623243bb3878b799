using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Client.Storage.SslCertificates
{
    /// <summary>
    /// Server certificates the user chose to trust although they failed validation.
    /// </summary>
    public interface ISslCertificateExceptionDatabase
    {
        Task AddExceptionAsync(string host, string certificateThumbprint, CancellationToken cancellationToken);

        Task<bool> HasExceptionAsync(string host, string certificateThumbprint, CancellationToken cancellationToken);
    }
}
