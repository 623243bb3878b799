// Stands in for the product's server: its users and tokens, timelines with their change logs,
// environments, screenshots and tag combinations, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace CyveTor.Server
{
    internal class LinkResource
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }

    internal class HomeResource
    {
        public LinkResource[] Links { get; set; }
    }

    internal class TokenResource
    {
        public string Token { get; set; }
        public string Error { get; set; }
    }

    internal class SchemaResource
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    internal class PropertyResource
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    internal class EnvironmentResource
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
    }

    internal class EnvironmentsResource
    {
        public EnvironmentResource[] Environments { get; set; }
    }

    internal class TimelineResource
    {
        public string TimelineKey { get; set; }
        public string Name { get; set; }
        public SchemaResource Schema { get; set; }
        public string UpdateProtocol { get; set; }
        public PropertyResource[] Properties { get; set; }
        public bool Republish { get; set; }
        public LinkResource[] Links { get; set; }
        public EnvironmentResource HomeEnvironment { get; set; }
        public string LastChangeId { get; set; }
        public string LastGarbageCollectedChangeId { get; set; }
        public JsonNode[] Changes { get; set; }
    }

    internal class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }
    }

    internal class ChangesPostRequestResource
    {
        public SchemaResource Schema { get; set; }
        public string ExpectedEnvironmentId { get; set; }
        public string ExpectedLastChangeId { get; set; }
        public JsonNode[] Changes { get; set; }
    }

    internal class ScreenshotResource
    {
        public DateTime Time { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Sequence { get; set; }
        public string Format { get; set; }
        public byte[] Image { get; set; }
    }

    internal class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }
        public string ETag { get; set; }
    }

    /// <summary>
    /// A published timeline: its description as published, the user who published it and its
    /// change log in order. Change ids are the changes' own "id" ("sequence,random").
    /// </summary>
    internal class StoredTimeline
    {
        public TimelineResource Timeline { get; set; }
        public string Owner { get; set; }
        public List<JsonNode> Changes { get; } = new List<JsonNode>();

        public string LastChangeId => Changes.Count == 0 ? null : GetChangeId(Changes[Changes.Count - 1]);

        public static string GetChangeId(JsonNode change)
        {
            return (string)change["id"];
        }
    }

    /// <summary>
    /// Users come from the "Users" configuration section (name = password), tag combinations from
    /// "TagCombinations". Callers take Lock around every read and write.
    /// </summary>
    internal class ServerState
    {
        private readonly Dictionary<string, string> _passwordsByUsername;
        private readonly Dictionary<string, string> _usernamesByToken = new Dictionary<string, string>();

        public ServerState(IConfiguration configuration)
        {
            _passwordsByUsername = configuration.GetSection("Users").GetChildren().ToDictionary(u => u.Key, u => u.Value, StringComparer.OrdinalIgnoreCase);
            TagCombinations = configuration.GetSection("TagCombinations").GetChildren().Select(t => t.Value).ToArray();
            TagCombinationsETag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", TagCombinations)))).Substring(0, 16);
        }

        public object Lock { get; } = new object();

        public string EnvironmentId { get; } = Guid.NewGuid().ToString();

        public Dictionary<string, StoredTimeline> Timelines { get; } = new Dictionary<string, StoredTimeline>();

        public Dictionary<string, (EnvironmentResource Environment, string Owner)> Environments { get; } = new Dictionary<string, (EnvironmentResource, string)>();

        public List<(string EnvironmentId, ScreenshotResource Screenshot)> Screenshots { get; } = new List<(string, ScreenshotResource)>();

        public string[] TagCombinations { get; }

        public string TagCombinationsETag { get; }

        /// <summary>
        /// A new token for a known user with the right password, else null.
        /// </summary>
        public string CreateToken(string username, string password)
        {
            if (username == null || !_passwordsByUsername.TryGetValue(username, out var expected) || expected != password)
                return null;

            var token = Guid.NewGuid().ToString("N");
            _usernamesByToken[token] = username;
            return token;
        }

        /// <summary>
        /// The user of an "Authorization: Bearer token" header, or null.
        /// </summary>
        public string GetUsername(string authorization)
        {
            const string scheme = "Bearer ";
            if (authorization == null || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return null;

            return _usernamesByToken.TryGetValue(authorization.Substring(scheme.Length).Trim(), out var username) ? username : null;
        }
    }
}
