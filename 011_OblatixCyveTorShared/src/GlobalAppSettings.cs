using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// The application's settings: values kept in memory, overlaid by the added sources in the order
    /// added (a later source wins). Updaters commit to the last added source that can store them,
    /// else to the in-memory values.
    /// </summary>
    public class GlobalAppSettings
    {
        private readonly object _sync = new object();
        private readonly List<IDynamicSettingsSource> _sources = new List<IDynamicSettingsSource>();
        private readonly List<IDisposable> _sourceSubscriptions = new List<IDisposable>();
        private readonly BehaviorSubject<IGlobalAppSettingsSnapshot> _changes;
        private readonly AsyncLock _updaterLock = new AsyncLock();
        private DynamicSettings _localSettings;
        private IGlobalAppSettingsSnapshot _snapshot;

        public GlobalAppSettings()
            : this(new DynamicSettings())
        {
        }

        public GlobalAppSettings(DynamicSettings localSettings)
        {
            _localSettings = localSettings;
            _snapshot = new GlobalAppSettingsSnapshot(localSettings);
            _changes = new BehaviorSubject<IGlobalAppSettingsSnapshot>(_snapshot);
        }

        public string InstanceName => GetSnapshot().Get<string>(nameof(InstanceName));

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_sync)
                return _snapshot;
        }

        public void AddSource(IDynamicSettingsSource source)
        {
            lock (_sync)
            {
                _sources.Add(source);
                if (source is IObservable<DynamicSettings> observable)
                    _sourceSubscriptions.Add(observable.Subscribe(_ => Refresh()));
            }
            Refresh();
        }

        /// <summary>
        /// Calls back with the current snapshot at once, then with the new one after each change.
        /// </summary>
        public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            return _changes.Subscribe(onChange);
        }

        public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var releaser = await _updaterLock.LockAsync(cancellationToken).ConfigureAwait(false);
            return new Updater(this, releaser);
        }

        private async Task CommitAsync(IReadOnlyList<KeyValuePair<string, object>> changes, CancellationToken cancellationToken)
        {
            IDynamicSettingsSource target;
            lock (_sync)
                target = _sources.LastOrDefault(s => s is IDynamicSettingsSourceUpdater);

            if (target != null)
            {
                await ((IDynamicSettingsSourceUpdater)target).UpdateAsync(Apply(target.Settings, changes), cancellationToken).ConfigureAwait(false);
                // A source that does not report its own changes is read again here.
                if (!(target is IObservable<DynamicSettings>))
                    Refresh();
                return;
            }

            lock (_sync)
                _localSettings = Apply(_localSettings, changes);
            Refresh();
        }

        private static DynamicSettings Apply(DynamicSettings settings, IEnumerable<KeyValuePair<string, object>> changes)
        {
            return changes.Aggregate(settings ?? new DynamicSettings(), (s, c) => s.Update(c.Key, c.Value));
        }

        private void Refresh()
        {
            IGlobalAppSettingsSnapshot snapshot;
            lock (_sync)
            {
                var settings = _sources.Aggregate(_localSettings, (s, source) => source.Settings == null ? s : s.Merge(source.Settings));
                _snapshot = snapshot = new GlobalAppSettingsSnapshot(settings);
            }
            _changes.OnNext(snapshot);
        }

        private class Updater : IGlobalAppSettingsUpdater
        {
            private readonly GlobalAppSettings _owner;
            private readonly IDisposable _releaser;
            private readonly List<KeyValuePair<string, object>> _changes = new List<KeyValuePair<string, object>>();
            private bool _disposed;

            public Updater(GlobalAppSettings owner, IDisposable releaser)
            {
                _owner = owner;
                _releaser = releaser;
            }

            public void Update(string key, object value)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(IGlobalAppSettingsUpdater));
                _changes.Add(new KeyValuePair<string, object>(key, value));
            }

            public async Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken))
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(IGlobalAppSettingsUpdater));
                var changes = _changes.ToArray();
                _changes.Clear();
                await _owner.CommitAsync(changes, cancellationToken).ConfigureAwait(false);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _releaser.Dispose();
            }
        }
    }
}
