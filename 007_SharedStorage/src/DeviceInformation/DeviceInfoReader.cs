using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.DeviceInformation
{
    /// <summary>
    /// This device's environment id lives in the single "Environment" document of the core
    /// database, created with a new id on the first read; the device name is the instance name set
    /// in the settings, else this machine's name.
    /// </summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private const string EnvironmentDocumentType = "Environment";

        private readonly DocumentDatabase _documentDatabase;
        private readonly GlobalAppSettings _appSettings;
        private string _environmentId;

        public DeviceInfoReader(DocumentDatabase documentDatabase, GlobalAppSettings appSettings)
        {
            _documentDatabase = documentDatabase;
            _appSettings = appSettings;

            _documentDatabase.Configure(
                DocumentConfiguration.Create<EnvironmentDocument>()
                    .SetDocumentType(EnvironmentDocumentType)
                    .SetId(e => e.EnvironmentId)
                    .SetComputedKey(e => EnvironmentDocumentType)
                    .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(e => e.Timestamp)
                    .DisableSequence()
                    .SetUpdateDocumentMetadata((e, dm) =>
                    {
                        e.EnvironmentId = dm.Id;
                        e.Timestamp = dm.Timestamp;
                        return e;
                    }));
        }

        public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            if (_environmentId == null)
            {
                // The lock keeps two first reads from creating two environment documents.
                using (await _documentDatabase.Lock<EnvironmentDocument>().ConfigureAwait(false))
                {
                    if (_environmentId == null)
                        _environmentId = (await GetOrCreateEnvironmentDocumentAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
                }
            }

            return new DeviceInfo(_environmentId, _appSettings.InstanceName ?? SystemInfo.Current.DeviceSystemName);
        }

        private async Task<EnvironmentDocument> GetOrCreateEnvironmentDocumentAsync(CancellationToken cancellationToken)
        {
            var environmentDocument = (await _documentDatabase.GetAsync<EnvironmentDocument>(DocumentQuery.All.WithKeys(EnvironmentDocumentType), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

            return environmentDocument ?? await _documentDatabase.CreateAsync(new EnvironmentDocument { EnvironmentId = Guid.NewGuid().ToString() }, cancellationToken).ConfigureAwait(false);
        }
    }
}
