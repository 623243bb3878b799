using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Storage.SslCertificates
{
    /// <summary>
    /// One document per host and certificate thumbprint.
    /// </summary>
    public class SslCertificateExceptionDatabase : ISslCertificateExceptionDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            _documentDatabase.Configure<SslCertificateExceptionDto>(
                DocumentConfiguration
                    .Create<SslCertificateExceptionDto>()
                    .SetComputedId(d => ComputeId(d.Host, d.CertificateThumbprint))
                    .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .SetUpdateDocumentMetadata(
                        (e, dm) =>
                        {
                            e.Timestamp = dm.Timestamp;
                            return e;
                        })
                    .DisableSequence()
                    .SetDocumentType("SslCertificateException"));
        }

        public async Task AddExceptionAsync(string host, string certificateThumbprint, CancellationToken cancellationToken)
        {
            if (await HasExceptionAsync(host, certificateThumbprint, cancellationToken).ConfigureAwait(false))
                return;

            await _documentDatabase.CreateAsync(new SslCertificateExceptionDto { Host = host, CertificateThumbprint = certificateThumbprint }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> HasExceptionAsync(string host, string certificateThumbprint, CancellationToken cancellationToken)
        {
            var documents = await _documentDatabase.GetAsync<SslCertificateExceptionDto>(DocumentQuery.All.WithIds(new[] { ComputeId(host, certificateThumbprint) }), cancellationToken).ConfigureAwait(false);
            return documents.Any();
        }

        private static string ComputeId(string host, string certificateThumbprint)
        {
            return $"{host?.ToLowerInvariant()};{certificateThumbprint?.ToUpperInvariant()}";
        }

        private class SslCertificateExceptionDto
        {
            public string Host { get; set; }
            public string CertificateThumbprint { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
