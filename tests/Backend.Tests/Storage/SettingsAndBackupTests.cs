using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.AppSettings;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DocumentDb;
using Xunit;

namespace Backend.Tests.Storage
{
    public class SettingsAndBackupTests
    {
        [Fact]
        public async Task SavedSettings_AreReadByGlobalAppSettings()
        {
            var dataDir = TestStorage.CreateDataDir();
            using (var storage = await TestStorage.CreateAsync(dataDir))
                await storage.Resolve<SettingsDatabase>().UpdateAsync(new DynamicSettings().Update("theme", "dark"), CancellationToken.None);

            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                await storage.Resolve<DatabaseSettingsSourceStartupService>().StartAsync(CancellationToken.None);
                Assert.Equal("dark", storage.AppSettings.GetSnapshot().Get<string>("theme"));
            }
        }

        [Fact]
        public async Task Backup_OpensWithTheSameRows()
        {
            var backupDir = TestStorage.CreateDataDir();
            var backupPath = Path.Combine(backupDir, "CyveTorCore.db");
            using (var storage = await TestStorage.CreateAsync())
            {
                var documents = storage.Resolve<DocumentDatabase>();
                documents.Configure(DocumentTests.NoteConfiguration);
                await documents.CreateAsync(new DocumentTests.Note { Key = "a", Text = "kept" }, CancellationToken.None);

                var backupService = storage.Resolve<IDatabaseBackupService>();
                await backupService.BackupAsync(backupPath, backupPath + ".tmp", false, null, CancellationToken.None);
                await Assert.ThrowsAsync<IOException>(() => backupService.BackupAsync(backupPath, backupPath + ".tmp", false, null, CancellationToken.None));
            }

            using (var backup = await TestStorage.CreateAsync(backupDir))
            {
                var documents = backup.Resolve<DocumentDatabase>();
                documents.Configure(DocumentTests.NoteConfiguration);
                Assert.Equal("kept", (await documents.GetAsync<DocumentTests.Note>(DocumentQuery.All, CancellationToken.None)).Single().Text);
            }
        }
    }
}
