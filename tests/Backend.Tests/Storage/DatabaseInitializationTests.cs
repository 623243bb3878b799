using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;
using Shared.Storage.SQLite.DocumentDb;
using Xunit;

namespace Backend.Tests.Storage
{
    public class DatabaseInitializationTests
    {
        private static readonly DatabaseRegistryTable RegistryTable = new DatabaseRegistryTable(new SQLiteDatabaseRegistryTableProvider());

        private static Version GetVersion(IDatabaseUpdater updater)
        {
            using (var connection = updater.Provider.OpenConnection())
                return new DatabaseVersionTable().GetLatestVersion(connection, RegistryTable, updater.DatabaseName)?.Version;
        }

        [Fact]
        public async Task Start_CreatesCoreAndReportsDatabasesAtNewestVersions()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                Assert.True(File.Exists(storage.CoreDatabasePath));
                Assert.True(File.Exists(storage.ReportsDatabasePath));

                var versions = storage.Resolve<IDatabaseUpdater[]>()
                    .Select(u => (File: Path.GetFileName(u.Provider.DatabaseName), u.DatabaseName, Version: GetVersion(u)))
                    .Distinct()
                    .ToArray();
                Assert.Contains(("CyveTorCore.db", "Document", new Version(1, 0, 4, 0)), versions);
                Assert.Contains(("CyveTorCore.db", "Sequence", new Version(1, 0, 0, 0)), versions);
                Assert.Contains(("CyveTorCore.db", "Timeline", new Version(1, 0, 0, 0)), versions);
                Assert.Contains(("CyveTorReports.db", "ActivityReport", new Version(2, 4, 0, 0)), versions);
                Assert.All(storage.Resolve<IDatabaseUpdater[]>(), u => Assert.Equal(DatabaseVersionCheckResult.UpgradeNotNeeded, u.CheckDatabaseVersion(u.Provider)));
            }
        }

        [Fact]
        public async Task Start_UpgradesOlderDatabaseToNewest()
        {
            var dataDir = TestStorage.CreateDataDir();
            using (var storage = await TestStorage.CreateAsync(dataDir, initialize: false))
            {
                var oldChain = new SqlDatabaseUpdater(storage.Resolve<SQLiteDatabaseUpdateProviderFactory>(), new DatabaseVersionTable(), RegistryTable, null,
                    storage.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString, "Document",
                    new ISqlDatabaseVersionUpdater[] { new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0) });
                Assert.True(await new DatabaseInitializer(new[] { oldChain }).InitializeAsync(null, CancellationToken.None));
                Assert.Equal(new Version(1, 0, 0, 0), GetVersion(oldChain));
            }

            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                var document = storage.Resolve<IDatabaseUpdater[]>().First(u => u.DatabaseName == "Document" && u.Provider.DatabaseName == storage.CoreDatabasePath);
                Assert.Equal(new Version(1, 0, 4, 0), GetVersion(document));
                // The columns added by the upgrade are written and read back.
                var documents = storage.Resolve<DocumentDatabase>();
                documents.Configure(DocumentTests.NoteConfiguration);
                await documents.CreateAsync(new DocumentTests.Note { Key = "k", Text = "t" }, CancellationToken.None);
                Assert.Equal("k", (await documents.GetAsync<DocumentTests.Note>(DocumentQuery.All.WithKeys("k"), CancellationToken.None)).Single().Key);
            }
        }

        [Fact]
        public async Task Start_RefusesDatabaseOfNewerMajorVersion()
        {
            var dataDir = TestStorage.CreateDataDir();
            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                var document = storage.Resolve<IDatabaseUpdater[]>().First(u => u.DatabaseName == "Document");
                var transaction = document.Provider.StartUpdate();
                new DatabaseVersionTable().SetVersion(transaction, RegistryTable, "Document", new Version(2, 0, 0, 0), null, null);
                document.Provider.CommitUpdate(transaction);
                ((IDisposable)transaction).Dispose();
            }

            await Assert.ThrowsAsync<InvalidOperationException>(() => TestStorage.CreateAsync(dataDir));
        }
    }
}
