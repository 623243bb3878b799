using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Timelines;
using Xunit;
using Xunit.Abstractions;

namespace Backend.Tests.Migrator
{
    [Collection(nameof(MigratorProgram))]
    public class MigrateCommandTests
    {
        private readonly ITestOutputHelper _output;

        public MigrateCommandTests(ITestOutputHelper output)
        {
            _output = output;
        }

        [Fact]
        public async Task MigrateCarriesTheOldDatabaseIntoTheNewStorage()
        {
            var dataDir = TestStorage.CreateDataDir();
            CreateOldDatabase(Path.Combine(dataDir, "CyveTor.sdf"));

            var (exitCode, output, error) = MigratorProgram.Run("Migrate", "-DataDir", dataDir, "-DataFileName", "CyveTor.sdf", "-DatabasePassword", "secret");
            _output.WriteLine(output + error);

            Assert.Equal(0, exitCode);
            using var storage = await OpenMigratedStorageAsync(dataDir, "secret");
            var timelines = await storage.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None);
            foreach (var t in timelines)
            {
                _output.WriteLine(t.TimelineKey);
                var changes = await storage.Resolve<ITimelineService>().GetChangesAsync(t.TimelineKey, 0, 10000, 10000, CancellationToken.None);
                foreach (var c in changes.Changes)
                    _output.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(c));
            }
        }

        internal static void CreateOldDatabase(string path)
        {
            var script = File.ReadAllText(Path.Combine(FindTestsFolder(), "Migrator", "OldDatabase.sql"));
            using var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(script, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The migrated file opened with the storage the program wires, under the old database's password.
        /// </summary>
        internal static Task<TestStorage> OpenMigratedStorageAsync(string dataDir, string password)
        {
            var connectionString = $"{new SQLiteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "CyveTorCore.db") }.ConnectionString};Password=\"{password}\"";
            var appSettings = new GlobalAppSettings(new DynamicSettings().Update(Tokens.DataDir, dataDir).Update(Tokens.ConnectionString, connectionString));
            return TestStorage.CreateAsync(dataDir, register: builder =>
            {
                builder.RegisterInstance(appSettings);
                builder.Register(c => new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>())).SingleInstance();
                foreach (var type in new[] { typeof(TargetCoreDatabase), typeof(RecentSearchesDatabase), typeof(StatisticsDatabase), typeof(LastActiveTagDatabase), typeof(TagSourceInstanceDatabase), typeof(TagCombinationListDatabase) })
                    builder.RegisterType(type).SingleInstance();
            });
        }

        private static string FindTestsFolder()
        {
            var folder = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "Migrator")) || !File.Exists(Path.Combine(folder.FullName, "Migrator", "OldDatabase.sql")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
