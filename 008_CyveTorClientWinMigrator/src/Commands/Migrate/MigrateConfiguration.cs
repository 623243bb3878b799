/*
 * Immutable holder for the source database path and its password, set once through the constructor
 * and registered in the container by the startup service.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public class MigrateConfiguration
    {
        public MigrateConfiguration(
            string sourceDatabasePath,
            string databasePassword)
        {
            SourceDatabasePath = sourceDatabasePath;
            DatabasePassword = databasePassword;
        }

        public string SourceDatabasePath { get; }
        public string DatabasePassword { get; }
    }
}
