/*
 * Reads timesheet definitions from the source database and turns each into a storage Timesheet by
 * flattening its saved view settings: enums become ints and lists become ';'-joined strings.
 * Timeline references are rewritten through the server and timeline maps in MigrationInfo, so
 * those maps need to be filled before ReadTimesheets runs. References that no mapping accepts are
 * left out of the data source list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Client.Win.Migrator.Commands.Migrate;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using Shared.Storage.Timesheets;

namespace Encryption
{
    internal static class TimesheetMigrator
    {
        /// <summary>
        /// Converts every source timesheet at once, keeping the order in which the reader returns
        /// them.
        /// </summary>
        public static Timesheet[] ReadTimesheets(SourceDatabaseReader reader, MigrationInfo info, CancellationToken token)
        {
            return reader.GetTimesheets(token).Select(x => ConvertTimesheet(x, info)).ToArray();
        }

        private static Timesheet ConvertTimesheet(SourceTimeSheet sourceTimesheet, MigrationInfo info)
        {
            return new Timesheet
                   {
                       DateRangeType = (int?)sourceTimesheet.DateRangeViewSave?.DateRangeType ?? -1,
                       From = sourceTimesheet.DateRangeViewSave?.From.ToString(),
                       To = sourceTimesheet.DateRangeViewSave?.To.ToString(),
                       TotalBy = (int)sourceTimesheet.TotalByViewSave,
                       IncludeNotes = sourceTimesheet.ColumnsViewSave.IncludeComments,
                       HideZeroResultColumns = sourceTimesheet.ColumnsViewSave.HideZeroResultColumns,
                       GroupBy = string.Join(";", sourceTimesheet.ColumnsViewSave.ColumnTypes),
                       DataFromIds = string.Join(";", GetTimesheetDataSources(sourceTimesheet.TimelineSelectViewSave.SelectedTimelines, info)),
                       EnableRounding = sourceTimesheet.RoundViewSave.EnableRounding,
                       RoundAccuracy = sourceTimesheet.RoundViewSave.RoundingPrecision,
                       RoundType = (int)sourceTimesheet.RoundViewSave.RoundingOption,
                       NeverRoundToZero = sourceTimesheet.RoundViewSave.NeverRoundToZero,
                       Filter = sourceTimesheet.Filter,
                       UseDecimalFormat = !sourceTimesheet.UseTimeFormat,
                       Name = sourceTimesheet.Name,
                       NameTranslationKey = sourceTimesheet.NameTranslationKey,
                       OnlyBillable = false,
                   };
        }

        private static IEnumerable<string> GetTimesheetDataSources(string[] timelines, MigrationInfo info)
        {
            foreach (var timeline in timelines)
            {
                string converted;
                // The remote form is tried first. An entry that neither converter accepts is
                // skipped, so the result can be shorter than the input.
                if (TryConvertRemote(timeline, info, out converted) ||
                    TryConvertLocal(timeline, info, out converted))
                {
                    yield return converted;
                }
            }
        }

        /// <summary>
        /// Accepts only "serverId;timelineKey" with an integer server id that has a target mapping,
        /// so "1;a;b" fails; any other shape returns false with converted null.
        /// </summary>
        private static bool TryConvertRemote(string source, MigrationInfo info, out string converted)
        {
            converted = null;

            // Remote server.
            if(!source.Contains(";"))
            {
                return false;
            }

            string[] split = source.Split(';');
            if (split.Length != 2)
            {
                return false;
            }

            int serverId;
            if (!int.TryParse(split[0], out serverId))
            {
                return false;
            }

            string mappedServerId;
            if (!info.SourceServerIdToTargetServerIdMap.TryGetValue(serverId, out mappedServerId))
            {
                return false;
            }

            // The key stays bare when any mapped target timeline already has it. For example,
            // "3;abc" with server 3 mapped to "S9" gives "abc" if such a timeline exists, and
            // "S9;abc" otherwise.
            var remoteTimelineKey = split[1];
            converted = remoteTimelineKey;

            // Check if the timeline exists locally.
            if (info.SourceTimelineIdToTargetTimelineMap.Values.Any(x => x.TimelineKey == remoteTimelineKey))
            {
                return true;
            }

            converted = $"{mappedServerId};{converted}";
            return true;
        }

        /// <summary>
        /// Accepts only an integer id found in the timeline map; the form of the result depends on
        /// the target timeline's SourceType.
        /// </summary>
        private static bool TryConvertLocal(string source, MigrationInfo info, out string converted)
        {
            converted = null;

            // Local timeline.
            var parsed = int.TryParse(source, out int timelineId);
            if (!parsed || !info.SourceTimelineIdToTargetTimelineMap.ContainsKey(timelineId))
            {
                return false;
            }

            var targetTimeline = info.SourceTimelineIdToTargetTimelineMap[timelineId];

            // The first resource match yields the schema name, and the second yields the timeline
            // key prefixed with "_CyveTor/".
            if (targetTimeline.SourceType.EqualsIgnoringCase(StringResources.ReadString(1699)))
            {
                converted = $"{targetTimeline.SchemaName}";
            }

            else if (targetTimeline.SourceType.EqualsIgnoringCase(StringResources.ReadString(1743)))
            {
                converted = $"_CyveTor/{targetTimeline.TimelineKey}";
            }
            // Assume path.
            else
            {
                // Any other SourceType is written as "[Path] " followed by the source address.
                converted = $"[Path] {targetTimeline.SourceAddress}";
            }
            return true;
        }
    }
}
