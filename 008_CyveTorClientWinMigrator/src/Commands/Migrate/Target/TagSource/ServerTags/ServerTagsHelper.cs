/*
 * Migrates a server tag source instance document only when its settings name the migration's
 * primary source server; any other server yields null. On a match, the settings JSON is replaced
 * by a fresh ServerTagSourceSettings built from an empty string.
 */
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags
{
    public static class ServerTagsHelper
    {
        public static SourceTagSourceInstanceDocument MigrateDocument(SourceTagSourceInstanceDocument document, MigrationInfo migrationInfo)
        {
            var sourceSettings =
                (SourceServerTagSourceSettings)JsonConvert.DeserializeObject(document.SerializedSettings,
                    typeof(SourceServerTagSourceSettings));

            if (migrationInfo.PrimarySourceServerId != sourceSettings.ServerId)
                return null;

            // None of the source settings carry over.
            var settings = new ServerTagSourceSettings(string.Empty);
            document.SerializedSettings = JsonConvert.SerializeObject(settings, Oblatix.CyveTor.Shared.Json.JsonSettings.Default);
            return document;
        }
    }
}
