/*
 * Chooses the plugin helper for a source timeline by its source type name and returns that
 * helper's success flag. Every out value is first set from the source timeline or the passed key.
 * A helper replaces only the outputs it writes, and the rest keep these defaults. Unknown source
 * types succeed with the defaults.
 */
using System.Collections.Generic;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins
{
    public static class TimelinePluginsHelper
    {
        public static bool MigrateTargetValues(SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, out string viewTimelineKey, out string sourceAddress, out string schemaName, out Dictionary<string, object> properties)
        {
            viewTimelineKey = timelineKey;
            schemaName = sourceTimeline.TypeName;
            // Properties stays null for server, Skype and unknown types, because only the
            // text-data helpers build a dictionary.
            properties = null;
            sourceAddress = sourceTimeline.SourceAddress;

            switch (sourceTimeline.SourceTypeName)
            {
                case ServerTimeline.ServerTimelineHelper.SourceType:
                    // The server helper sets the key to null when the address fails to split or to
                    // map. Otherwise it sets the key taken from the address.
                    return ServerTimeline.ServerTimelineHelper.MigrateTargetValues(sourceTimeline, out viewTimelineKey, out sourceAddress, migrationInfo);
                case SkypeCalls.SkypeCallsHelper.SourceType:
                    return SkypeCalls.SkypeCallsHelper.MigrateTargetValues(out schemaName);
                case AutoTagTimeline.AutoTagTimelineHelper.SourceType:
                    return AutoTagTimeline.AutoTagTimelineHelper.MigrateTargetValues(sourceTimeline.TextData, out properties);
                case OutlookCalendar.OutlookCalendarHelper.SourceType:
                    return OutlookCalendar.OutlookCalendarHelper.MigrateTargetValues(sourceTimeline.TextData, out properties);
                case ExchangeConversationHistoryCalls.ExchangeConversationHistoryCallsHelper.SourceType:
                    return ExchangeConversationHistoryCalls.ExchangeConversationHistoryCallsHelper.MigrateTargetValues(sourceTimeline.TextData, out properties);
                case GoogleCalendar.GoogleCalendarHelper.SourceType:
                    // Google calendar is the only text-data type that also replaces the view
                    // timeline key.
                    return GoogleCalendar.GoogleCalendarHelper.MigrateTargetValues(sourceTimeline.TextData, out viewTimelineKey, out properties);
                case Moves.MovesHelper.SourceType:
                    return Moves.MovesHelper.MigrateTargetValues(sourceTimeline.TextData, out properties);
                case ExchangeCalendar.ExchangeCalendarHelper.SourceType:
                    return ExchangeCalendar.ExchangeCalendarHelper.MigrateTargetValues(sourceTimeline.TextData, out properties);
                // An unknown source type keeps the source schema name, address and key, and counts
                // as success.
                default:
                    return true;
            }
        }
    }
}
