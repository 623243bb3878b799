/*
 * Gives Skype call timelines the fixed schema name "Skype" and always succeeds.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.SkypeCalls
{
    public static class SkypeCallsHelper
    {
        public const string SourceType = "CyveTor/SkypeCalls";

        public static bool MigrateTargetValues(out string schemaName)
        {
            schemaName = "Skype";

            return true;
        }
    }
}
