/*
 * Reads a Google calendar timeline's XML text data and returns two things: the group colour and
 * calendar selection as properties, and the timeline key stored in that text.
 */
using System;
using System.Collections.Generic;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.GoogleCalendar;
using Oblatix.CyveTor.Shared.Xml;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.GoogleCalendar
{
    public static class GoogleCalendarHelper
    {
        public const string SourceType = "CyveTor/GoogleCalendar";

        public static bool MigrateTargetValues(string textData, out string viewTimelineKey, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<GoogleCalendarTextData>();
            var googleTextData = xmlSerializer.Deserialize(textData);

            // This key from the text data replaces the key the dispatcher would otherwise keep for
            // this timeline.
            viewTimelineKey = googleTextData.TimelineKey;

            properties = new Dictionary<string, object>
            {
                { "GroupColor", googleTextData.GroupColor },
                { "CalendarsToShow", googleTextData.CalendarsToShow }
            };

            return true;
        }
    }
}
