using System.IO;
using Xunit;

namespace Backend.Tests.Migrator
{
    [Collection(nameof(MigratorProgram))]
    public class MigratorStartTests
    {
        [Fact]
        public void UnknownCommandWritesErrorAndExitsWithOne()
        {
            var (exitCode, _, error) = MigratorProgram.Run("Frobnicate");

            Assert.Equal(1, exitCode);
            Assert.Contains("Unknown command 'Frobnicate'", error);
        }

        [Fact]
        public void MigrateWithoutSourceFileWritesErrorAndExitsWithOne()
        {
            var dataDir = TestStorage.CreateDataDir();

            var (exitCode, _, error) = MigratorProgram.Run("migrate", "-DataDir", dataDir);

            Assert.Equal(1, exitCode);
            Assert.Contains($"Source file to migrate from '{Path.Combine(dataDir, "CyveTor.sdf")}' is not found.", error);
        }

        [Fact]
        public void MigrateWithARelativeDataFolderWritesTheNewDatabaseThere()
        {
            var dataDir = TestStorage.CreateDataDir();
            MigrateCommandTests.CreateOldDatabase(Path.Combine(dataDir, "CyveTor.sdf"));
            var currentDirectory = Directory.GetCurrentDirectory();
            // Tests run one at a time, so no other test sees the changed current folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(dataDir));
            try
            {
                var (exitCode, _, error) = MigratorProgram.Run("Migrate", "-DataDir", Path.GetFileName(dataDir), "-DataFileName", "CyveTor.sdf", "-DatabasePassword", "secret");

                Assert.Equal((0, ""), (exitCode, error));
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
            }
            Assert.True(File.Exists(Path.Combine(dataDir, "CyveTorCore.db")));
        }
    }
}
