using System;
using System.Collections.Generic;

namespace CyveTor.Client.Storage.ServerCommunication
{
    /// <summary>
    /// Server features by the server version that first has them.
    /// </summary>
    public static class ServerFeatures
    {
        public const string ServerTagTimeline = "ServerTagTimeline";
        public const string CreateServerTagTimeline = "CreateServerTagTimeline";

        private static readonly Dictionary<string, Version> MinServerVersions = new Dictionary<string, Version>
        {
            [ServerTagTimeline] = new Version(3, 0),
            [CreateServerTagTimeline] = new Version(3, 1),
        };

        public static bool SupportsFeature(string feature, Version serverVersion)
        {
            return serverVersion != null && serverVersion >= GetMinServerVersionForFeature(feature);
        }

        public static Version GetMinServerVersionForFeature(string feature)
        {
            return MinServerVersions[feature];
        }
    }
}
