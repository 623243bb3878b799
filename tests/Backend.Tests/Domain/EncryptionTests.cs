using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseEncryption;
using Xunit;

namespace Backend.Tests.Domain
{
    public class EncryptionTests
    {
        [Fact]
        public async Task EncryptedDatabase_OpensOnlyWithItsPassword()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var encryption = storage.Resolve<IDatabaseEncryptionService>();

                await encryption.EncryptAsync("s3cret", true, false, CancellationToken.None);

                Assert.True(await encryption.CheckPasswordAsync("s3cret", CancellationToken.None));
                Assert.False(await encryption.CheckPasswordAsync("wrong", CancellationToken.None));
                Assert.False(await encryption.CheckPasswordAsync(null, CancellationToken.None));
                using (var connection = new SQLiteConnection($"Data Source={storage.CoreDatabasePath}"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "select count(*) from sqlite_master";
                    Assert.Equal(26, Assert.Throws<SQLiteException>(() => command.ExecuteScalar()).ErrorCode);
                }
            }
        }
    }
}
