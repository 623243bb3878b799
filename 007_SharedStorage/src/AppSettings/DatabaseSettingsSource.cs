/*
 * Holds the current dynamic settings read from a settings database and pushes each changed value
 * to Rx subscribers. Updates and refreshes run one at a time under an async lock. Each one stores
 * whatever the database returns through the Settings setter, which publishes it.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSource : IDynamicSettingsSource, IObservable<DynamicSettings>, IDynamicSettingsSourceUpdater, IDisposable
    {
        private readonly SettingsDatabase _settingsDatabase;
        private readonly AsyncLock _asyncLock = new AsyncLock();
        /// <summary>
        /// Only values that pass the setter's null and change checks reach this subject, and it
        /// does not replay them, so a late subscriber waits for the next change.
        /// </summary>
        private readonly Subject<DynamicSettings> _subject = new Subject<DynamicSettings>();
        private DynamicSettings _settings;
        public DynamicSettings Settings
        {
            get => _settings;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                // When != reports no change, the value is neither stored nor published.
                if (_settings != value)
                {
                    _settings = value;
                    _subject.OnNext(value);
                }
            }
        }

        public DatabaseSettingsSource(SettingsDatabase settingsDatabase)
        {
            _settingsDatabase = settingsDatabase;
            // Starts from an empty DynamicSettings, which is published before anyone can
            // subscribe, so observers only see later values.
            Settings = new DynamicSettings();
        }

        public IDisposable Subscribe(IObserver<DynamicSettings> observer)
        {
            return _subject.Subscribe(observer);
        }
        public async Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            // The lock keeps an update and a refresh from interleaving, so Settings matches the
            // last database call to finish.
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Stores what the database returns rather than the argument. If the call throws or
                // is cancelled, Settings keeps its old value.
                Settings = await _settingsDatabase.UpdateAsync(settings, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                Settings = await _settingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            // After this, any assignment that changes Settings throws ObjectDisposedException from
            // the subject.
            _subject.Dispose();
        }
    }
}
