using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CyveTor.Client.Screenshots.Storage;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;
using Xunit;

namespace Backend.Tests.Storage
{
    public class DocumentTests
    {
        public class Note
        {
            public int Id { get; set; }
            public string Key { get; set; }
            public string Timestamp { get; set; }
            public string Text { get; set; }
        }

        public static readonly DocumentConfiguration<Note> NoteConfiguration = DocumentConfiguration.Create<Note>()
            .SetId(n => n.Id)
            .SetKey(n => n.Key)
            .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .DoNotSerialize(n => n.Timestamp)
            .SetUpdateDocumentMetadata((n, m) =>
            {
                n.Timestamp = m.Timestamp;
                return n;
            });

        [Fact]
        public async Task SavedDocument_ReadsBackAfterReopen()
        {
            var dataDir = TestStorage.CreateDataDir();
            Note created;
            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                var documents = storage.Resolve<DocumentDatabase>();
                documents.Configure(NoteConfiguration);
                created = await documents.CreateAsync(new Note { Key = "a", Text = "hello" }, CancellationToken.None);
            }

            using (var storage = await TestStorage.CreateAsync(dataDir))
            {
                var documents = storage.Resolve<DocumentDatabase>();
                documents.Configure(NoteConfiguration);
                var read = (await documents.GetAsync<Note>(DocumentQuery.All.WithIds(created.Id.ToString()), CancellationToken.None)).Single();
                Assert.Equal((1, "a", "hello", created.Timestamp), (read.Id, read.Key, read.Text, read.Timestamp));
            }
        }

        [Fact]
        public async Task Update_WithStaleTimestamp_IsRefused()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var documents = storage.Resolve<DocumentDatabase>();
                documents.Configure(NoteConfiguration);
                var note = await documents.CreateAsync(new Note { Key = "a", Text = "first" }, CancellationToken.None);
                var stale = new Note { Id = note.Id, Key = note.Key, Text = "stale", Timestamp = note.Timestamp };

                await documents.UpdateAsync(note, CancellationToken.None);

                await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(stale, CancellationToken.None));
                Assert.Equal("first", (await documents.GetAsync<Note>(DocumentQuery.All, CancellationToken.None)).Single().Text);
            }
        }

        [Fact]
        public async Task ScreenshotSequence_CountsOnAcrossUpdates()
        {
            using (var storage = await TestStorage.CreateAsync(register: b => b.RegisterModule<ScreenshotStorageModule>()))
            {
                var states = storage.Resolve<ScreenshotCaptureStateDatabase>();
                var sequences = new List<long>();
                for (var i = 0; i < 3; i++)
                    sequences.Add((await states.IncrementSequenceAsync(7, "env-1", CancellationToken.None)).Sequence);

                Assert.Equal(new long[] { 1, 2, 3 }, sequences);
            }
        }
    }
}
