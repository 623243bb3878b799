using System;
using System.Threading;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// Adds the index value and the update time; rows written before get the upgrade time, and the
    /// key index is rebuilt to cover index lookups.
    /// </summary>
    public class SqlDocumentDbVersionUpdater_1_0_3_0 : ISqlDatabaseVersionUpdater
    {
        private readonly string _keyColumnName;

        public SqlDocumentDbVersionUpdater_1_0_3_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public Version Version { get; } = new Version(1, 0, 3, 0);

        public bool ContainsPatch => false;

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            queryable.ExecuteNonQueryAsync("alter table Document add IndexValue nvarchar(450) null", CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync("alter table Document add UpdatedUtcTime datetime null", CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync("update Document set UpdatedUtcTime = @UpdatedUtcTime",
                                           new[] { DbQueryParameter.Create("UpdatedUtcTime", DateTime.UtcNow) },
                                           CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync("drop index IX_Document_Key", CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync($"create index IX_Document_Key on Document (DocumentType, {_keyColumnName}, IndexValue)", CancellationToken.None).Wait();
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
        }
    }
}
