using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// The primary server is kept under "server", further servers under "servers"; a server is
    /// valid when it has an id and a URL.
    /// </summary>
    public static class SettingsServerGlobalAppSettingsSnapshotExtensions
    {
        public static SettingsServer GetServer(this IGlobalAppSettingsSnapshot snapshot)
        {
            var server = snapshot.Get<SettingsServer>("server");
            return IsValid(server) ? server : null;
        }

        public static IEnumerable<SettingsServer> GetAllValidServers(this IGlobalAppSettingsSnapshot snapshot)
        {
            return new[] { snapshot.Get<SettingsServer>("server") }
                .Concat(snapshot.Get<SettingsServer[]>("servers") ?? new SettingsServer[0])
                .Where(IsValid);
        }

        public static LegacyServerTimelineAction GetLegacyServerTimelineAction(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<LegacyServerTimelineAction?>("legacyServerTimelineAction") ?? LegacyServerTimelineAction.Keep;
        }

        private static bool IsValid(SettingsServer server)
        {
            return !string.IsNullOrEmpty(server?.Id) && !string.IsNullOrEmpty(server.Url);
        }
    }
}
