using System;
using System.Threading;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// Adds the document key column and its lookup index; the column name is given in the
    /// engine's quoting.
    /// </summary>
    public class SqlDocumentDbVersionUpdater_1_0_1_0 : ISqlDatabaseVersionUpdater
    {
        private readonly string _keyColumnName;

        public SqlDocumentDbVersionUpdater_1_0_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public Version Version { get; } = new Version(1, 0, 1, 0);

        public bool ContainsPatch => false;

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            queryable.ExecuteNonQueryAsync($"alter table Document add {_keyColumnName} nvarchar(450) null", CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync($"create index IX_Document_Key on Document (DocumentType, {_keyColumnName})", CancellationToken.None).Wait();
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
        }
    }
}
