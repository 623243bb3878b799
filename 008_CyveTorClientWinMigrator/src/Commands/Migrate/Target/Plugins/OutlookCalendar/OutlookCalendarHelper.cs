/*
 * Deserializes an Outlook calendar timeline's XML text data and puts the calendar list and
 * category setting into a property dictionary.
 */
using System;
using System.Collections.Generic;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar;
using Oblatix.CyveTor.Shared.Xml;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.OutlookCalendar
{
    public static class OutlookCalendarHelper
    {
        public const string SourceType = "CyveTor/OutlookCalendar";

        public static bool MigrateTargetValues(string textData, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<OutlookCalendarTextData>();
            var outlookTextData = xmlSerializer.Deserialize(textData);

            // The values are stored as deserialized, with no default for either entry.
            properties = new Dictionary<string, object>
            {
                { "OutlookCalendars", outlookTextData.OutlookCalendars },
                { "UseCategories", outlookTextData.UseCategories }
            };

            return true;
        }
    }
}
