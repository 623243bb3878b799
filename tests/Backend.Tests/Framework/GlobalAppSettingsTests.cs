using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Xunit;

namespace Backend.Tests.Framework
{
    public class GlobalAppSettingsTests
    {
        private class StoringSource : IDynamicSettingsSource, IDynamicSettingsSourceUpdater, IObservable<DynamicSettings>
        {
            private readonly Subject<DynamicSettings> _subject = new Subject<DynamicSettings>();

            public DynamicSettings Settings { get; private set; } = new DynamicSettings("{\"tracking\":{\"localStore\":{\"maxLogSize\":5}}}");

            public Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
            {
                Settings = settings;
                _subject.OnNext(settings);
                return Task.CompletedTask;
            }

            public IDisposable Subscribe(IObserver<DynamicSettings> observer) => _subject.Subscribe(observer);
        }

        [Fact]
        public async Task Commits_go_to_memory_until_a_storing_source_is_added_and_sources_win_over_memory()
        {
            var settings = new GlobalAppSettings();
            using (var updater = await settings.GetUpdaterAsync())
            {
                updater.Update(Tokens.DataDir, "/data");
                updater.Update("InstanceName", "memory");
                await updater.CommitAsync();
            }

            var source = new StoringSource();
            settings.AddSource(source);
            IGlobalAppSettingsSnapshot notified = null;
            settings.Subscribe(s => notified = s);
            using (var updater = await settings.GetUpdaterAsync())
            {
                updater.Update("InstanceName", "stored");
                await updater.CommitAsync();
            }

            var snapshot = settings.GetSnapshot();
            Assert.Equal("/data", snapshot.DataDir());
            Assert.Equal(5, snapshot.Get<int>("tracking.localStore.maxLogSize"));
            Assert.Equal("stored", settings.InstanceName);
            Assert.Equal("stored", source.Settings.Get<string>("InstanceName"));
            Assert.Null(source.Settings.Get(Tokens.DataDir));
            Assert.Same(snapshot, notified);
        }
    }
}
