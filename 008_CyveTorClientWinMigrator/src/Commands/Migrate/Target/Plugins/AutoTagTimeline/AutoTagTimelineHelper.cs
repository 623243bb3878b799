/*
 * Turns an auto-tag timeline's XML text data into a property dictionary. The text is deserialized
 * into the source DTO. Four entries are always written. Each optional flag is added only when the
 * source gave it a value.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Xml;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.AutoTagTimeline
{
    public static class AutoTagTimelineHelper
    {
        public const string SourceType = "CyveTor/AutoTagTimeline";

        public static bool MigrateTargetValues(string textData, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<AutoTagTimelineTextData>();
            var autoTagTimelineTextData = xmlSerializer.Deserialize(textData);

            // AutoFill falls back to 60 when the source has no value. AutoTags, AutoTagGroups and
            // AutoTagsDataTimelines are copied as read, even when null.
            properties = new Dictionary<string, object>
            {
                { "AutoTags", autoTagTimelineTextData.AutoTags },
                { "AutoTagGroups", autoTagTimelineTextData.AutoTagGroups },
                { "AutoTagsDataTimelines", autoTagTimelineTextData.AutoTagsDataTimelines },
                { "AutoFill", autoTagTimelineTextData.AutoFill ?? 60 }
            };

            // Unset flags are left out rather than stored as null, so a GetPropertyValueOrDefault
            // lookup on such a dictionary returns default(T) for them.
            if (autoTagTimelineTextData.EnableAutoFill.HasValue)
            {
                properties.Add("EnableAutoFill", autoTagTimelineTextData.EnableAutoFill);
            }

            if (autoTagTimelineTextData.CopyTagsToAutoTags.HasValue)
            {
                properties.Add("CopyTagsToAutoTags", autoTagTimelineTextData.CopyTagsToAutoTags);
            }

            if (autoTagTimelineTextData.MarkConjecture.HasValue)
            {
                properties.Add("MarkConjecture", autoTagTimelineTextData.MarkConjecture);
            }

            if (autoTagTimelineTextData.MatchFirst.HasValue)
            {
                properties.Add("MatchFirst", autoTagTimelineTextData.MatchFirst);
            }

            if (autoTagTimelineTextData.AppendRuleData.HasValue)
            {
                properties.Add("AppendRuleData", autoTagTimelineTextData.AppendRuleData);
            }

            // There is no path that returns false, so a caller cannot use the result to tell
            // whether the text data was usable.
            return true;
        }
    }
}
