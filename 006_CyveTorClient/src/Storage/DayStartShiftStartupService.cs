using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Activities.Helpers;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Storage
{
    /// <summary>
    /// Keeps the hours by which a day starts later than midnight (setting "dayStartShift") in
    /// step with the settings.
    /// </summary>
    public class DayStartShiftStartupService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private IDisposable _settingsSubscription;

        public DayStartShiftStartupService(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The subscription delivers the current settings at once.
            _settingsSubscription = _appSettings.Subscribe(SetShift);

            return Task.FromResult(StartupServiceStartResult.Completed);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _settingsSubscription?.Dispose();
            _settingsSubscription = null;

            return Task.CompletedTask;
        }

        private static void SetShift(IGlobalAppSettingsSnapshot snapshot)
        {
            DayStartShiftHelper.ShiftHours = snapshot.Get<int>("dayStartShift");
        }
    }
}
