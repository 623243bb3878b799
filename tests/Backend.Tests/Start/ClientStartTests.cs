using System;
using System.IO;
using System.Linq;
using CyveTor.Client.Start;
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
            var started = output.Where(l => l.StartsWith("Started ")).Select(l => l.Substring(8)).ToArray();
            Assert.Equal(new[] { "StorageConfigurationService", "DatabaseInitializationService", "DatabaseSettingsSourceStartupService" }, started.Take(3));
            Assert.Contains("TimelineMasterAndReplicaChangeService", started);
            Assert.Contains("ReplicationServerStartupService", started);
            Assert.Equal(started.Length, output.Count(l => l.StartsWith("Stopped ")));
            // Written by the last flush, on stop: the input ended before any periodic flush.
            Assert.Contains("Activity CyveTor/Applications 'Excel' 2026-03-10T09:00:00.0000000+00:00 - 2026-03-10T09:30:00.0000000+00:00", output);
            Assert.True(File.Exists(Path.Combine(dataDir, "CyveTorCore.db")));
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
