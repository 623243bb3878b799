using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public StatisticsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(
                DocumentConfiguration.Create<StatisticsGroupDto>()
                    .SetDocumentType("StatisticsGroup")
                    .SetId(x => x.StatisticsGroupId)
                    .SetUpdateDocumentMetadata((x, metadata) =>
                    {
                        x.StatisticsGroupId = Convert.ToInt32(metadata.Id);
                        x.Timestamp = metadata.Timestamp;
                        return x;
                    }));
        }

        public Task<StatisticsGroupDto> SaveAsync(StatisticsGroupDto statisticsGroup, CancellationToken cancellationToken)
        {
            return _documentDatabase.CreateAsync(statisticsGroup, cancellationToken);
        }
    }
}
