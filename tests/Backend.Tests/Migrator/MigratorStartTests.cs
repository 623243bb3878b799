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
    }
}
