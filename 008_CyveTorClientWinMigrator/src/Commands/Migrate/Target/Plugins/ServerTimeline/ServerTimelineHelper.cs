/*
 * Rewrites a server timeline's address from the source server to the target server. The address
 * must split on ';' into exactly two parts: a numeric source server id and a timeline key. The id
 * is mapped through MigrationInfo, and the timeline is rejected if its key already appears among
 * the mapped target timelines.
 */
using System;
using System.Linq;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ServerTimeline
{
    public static class ServerTimelineHelper
    {
        public const string SourceType = "CyveTor/ServerTimeline";

        public static bool MigrateTargetValues(SourceTimeline sourceTimeline, out string timelineKey, out string sourceAddress, MigrationInfo migrationInfo)
        {
            timelineKey = null;

            sourceAddress = sourceTimeline.SourceAddress;

            // Example: "7;abc" splits into "7" and "abc". Both "7;abc;x" and "7" fail the length
            // check.
            var sourceAddressParts = sourceAddress.Split(new [] {';'});

            if (sourceAddressParts.Length != 2)
            {
                return false;
            }

            int sourceServerId;
            if (!Int32.TryParse(sourceAddressParts[0], out sourceServerId))
            {
                return false;
            }

            string targetServerId;
            if (!migrationInfo.SourceServerIdToTargetServerIdMap.TryGetValue(sourceServerId, out targetServerId))
            {
                return false;
            }
            var key = sourceAddressParts[1];
            timelineKey = key;

            // timelineKey is already set to the key here, so a caller still receives it on this
            // false result.
            if (migrationInfo.SourceTimelineIdToTargetTimelineMap.Values.Any(t => t.TimelineKey.Equals(key)))
            {
                return false;
            }
      
            // With source server 7 mapped to target "srv2", "7;abc" becomes "srv2;abc". On every
            // false path sourceAddress keeps the source value.
            sourceAddress = string.Format("{0};{1}", targetServerId, timelineKey);

            return true;
        }
    }
}
