/*
 * Receives notices when a database upgrade starts and when database initialization completes.
 */
namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdateNotifier
    {
        void UpgradeStarted();

        void DatabaseInitializationCompleted();
    }
}
