using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Backend.Tests.Migrator;
using CyveTor.Client.Start;
using Shared.Storage.Timelines.Caching;
using Xunit;

namespace Backend.Tests.Start
{
    /// <summary>
    /// The client start's own Main, with tracker events on its standard input.
    /// </summary>
    public class ClientStartTests
    {
        private static (int ExitCode, string[] Output, string Error) Run(string input, params string[] arguments)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (previousInput, previousOutput, previousError) = (Console.In, Console.Out, Console.Error);
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var exitCode = Program.Main(arguments);
                return (exitCode, output.ToString().Split(Environment.NewLine), error.ToString());
            }
            finally
            {
                Console.SetIn(previousInput);
                Console.SetOut(previousOutput);
                Console.SetError(previousError);
            }
        }

        [Fact]
        public void Start_OnAnEmptyDataFolder_StartsEveryServiceWritesTheEventsAndStopsAtTheEndOfInput()
        {
            var dataDir = Path.Combine(Path.GetTempPath(), "cyvetor-tests", Guid.NewGuid().ToString("N"), "data");

            var (exitCode, output, error) = Run(
                "{\"time\":\"2026-03-10T09:00:00+00:00\",\"application\":\"Excel.exe\",\"version\":16,\"title\":\"Budget.xlsx - Excel\"}\n" +
                "{\"time\":\"2026-03-10T09:30:00+00:00\",\"usage\":\"SessionLocked\"}\n",
                "-DataDir", dataDir);

            Assert.Equal("", error);
            Assert.Equal(0, exitCode);
            Assert.Equal(4, output.Count(l => l.StartsWith("Loaded plug-in ")));
            var services = new[]
            {
                "StorageConfigurationService", "DatabaseInitializationService", "DatabaseSettingsSourceStartupService", "TimelineEnvironmentCacheRefreshService",
                "ServerSynchronizationStartupService", "TimelineIndexStartupService", "ClientTimelineIndexUpdateStartupService", "DayStartShiftStartupService",
                "TimelineMasterAndReplicaChangeService", "ReplicationServerStartupService", "ReportUpdateService", "ReportingDiagnosticsWatcherService"
            };
            Assert.Equal(services, Services(output, "Started "));
            Assert.Equal(services.Reverse(), Services(output, "Stopped "));
            // Written by the last flush, on stop: the input ended before any periodic flush.
            Assert.Contains("Activity CyveTor/Applications 'Excel' 2026-03-10T09:00:00.0000000+00:00 - 2026-03-10T09:30:00.0000000+00:00", output);
            Assert.True(File.Exists(Path.Combine(dataDir, "CyveTorCore.db")));
        }

        private static string[] Services(string[] output, string prefix)
        {
            return output.Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).ToArray();
        }

        [Fact]
        public async Task Start_OnAMigratedEncryptedFolder_NeedsItsPassword()
        {
            var dataDir = TestStorage.CreateDataDir();
            MigrateCommandTests.CreateOldDatabase(Path.Combine(dataDir, "CyveTor.sdf"));
            Assert.Equal(0, MigratorProgram.Run("Migrate", "-DataDir", dataDir, "-DatabasePassword", "secret").ExitCode);

            // The database initialization cannot read the file, so it is left out for this process;
            // the settings source then fails the start.
            var (exitCode, output, error) = Run("", "-DataDir", dataDir, "-DatabasePassword", "wrong");

            Assert.Equal(1, exitCode);
            Assert.Contains("file is encrypted or is not a database", error);
            Assert.Equal(new[] { "StorageConfigurationService" }, Services(output, "Started "));
            Assert.Equal(new[] { "StorageConfigurationService" }, Services(output, "Stopped "));

            (exitCode, output, error) = Run(
                "{\"time\":\"2026-03-10T09:00:00+00:00\",\"application\":\"Excel.exe\",\"version\":16,\"title\":\"Budget.xlsx - Excel\"}\n" +
                "{\"time\":\"2026-03-10T09:30:00+00:00\",\"usage\":\"SessionLocked\"}\n",
                "-datadir", dataDir, "-databasepassword", "secret");

            Assert.Equal(("", 0), (error, exitCode));
            Assert.Contains("Activity CyveTor/Applications 'Excel' 2026-03-10T09:00:00.0000000+00:00 - 2026-03-10T09:30:00.0000000+00:00", output);
            using var storage = await MigrateCommandTests.OpenMigratedStorageAsync(dataDir, "secret");
            var timelines = storage.Resolve<ITimelineCache>().Timelines;
            Assert.Contains(timelines, t => t.TimelineKey == "client-3f6d1c2a-8b41-4c1e-9a57-0d2c5e7b9a10-1");
            Assert.Contains(timelines, t => t.Schema.Type.Name == "CyveTor/Applications");
        }

        [Fact]
        public void Start_WithADataFolderThatCannotBeCreated_ExitsWithOne()
        {
            var file = Path.GetTempFileName();

            var (exitCode, output, error) = Run("", "-DataDir", Path.Combine(file, "data"));

            Assert.Equal(1, exitCode);
            Assert.Contains("cannot be created", error);
            Assert.DoesNotContain(output, l => l.StartsWith("Started "));
        }
    }
}
