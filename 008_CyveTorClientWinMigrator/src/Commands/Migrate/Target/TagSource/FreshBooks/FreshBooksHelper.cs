/*
 * Converts a FreshBooks tag source instance document into the target settings shape. It
 * deserializes the source settings JSON and reads the daily per-project documents from the source
 * database. It then copies each setting across unchanged and serializes the result back into the
 * same document, which it returns. The daily documents are not taken from the settings JSON; they
 * are loaded separately and embedded in the new settings as Documents.
 */
using System;
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public static class FreshBooksHelper
    {
        public static SourceTagSourceInstanceDocument MigrateDocument(SourceTagSourceInstanceDocument document, SourceDatabaseReader sourceDatabaseReader, CancellationToken cancellationToken)
        {
            var sourceSettings =
                (SourceFreshBooksTagSourceSettings)JsonConvert.DeserializeObject(document.SerializedSettings,
                    typeof(SourceFreshBooksTagSourceSettings));

            // The read takes no instance key, so every FreshBooks instance migrated by this method
            // embeds the same set of daily documents.
            var documents = sourceDatabaseReader.ReadSourceFreshBooksDailyTimeEntryPerProjectDocuments(cancellationToken);

            // Index1 and Index2 are joined with a semicolon, so Index1 must hold the date text and
            // Index2 the project id for GetDate and GetProjectId to read them back. For example,
            // Index2 "42" makes GetProjectId return 42.
            var settings = new FreshBooksTagSourceSettings()
            {
                FreshBooksOAuthCredentials = sourceSettings.FreshBooksOAuthCredentials,
                ProjectModelItems = sourceSettings.ProjectModelItems,
                LastWorkUpdateFrom = sourceSettings.LastWorkUpdateFrom,
                LastWorkUpdateTo = sourceSettings.LastWorkUpdateTo,
                EnableRounding = sourceSettings.EnableRounding,
                NeverRoundToZero = sourceSettings.NeverRoundToZero,
                RoundingPrecisionInMinutes = sourceSettings.RoundingPrecisionInMinutes,
                RoundingOption = sourceSettings.RoundingOption,
                GroupByOption = sourceSettings.GroupByOption,
                Documents = documents.Select(d => new FreshBooksDailyTimeEntryPerProjectDocument()
                {
                    PluginOwnedTimeEntryIds = d.PluginOwnedTimeEntryIds,
                    Index = $"{d.Index1};{d.Index2}",
                }).ToArray()
            };
            // The migrated JSON overwrites the source JSON on the passed document itself, so the
            // caller's instance is changed as well as returned.
            document.SerializedSettings = JsonConvert.SerializeObject(settings, Oblatix.CyveTor.Shared.Json.JsonSettings.Default);
            return document;
        }
    }
}
