/*
 * Implements the remote side of timeline synchronization over the server's HTTP API. Each call
 * builds a fresh HTTP client from the factory, using the URL, credentials and default headers
 * given at construction, and disposes it afterwards. Each call also runs inside a profiler task
 * and checks cancellation before sending. Server timeline resources become
 * TimelineSynchronizationState through one shared converter. A response without a resource becomes
 * a null result. Lock keys for the public change log are rejected: AddPublicChangesAsync throws
 * for a non-null one, and UnlockPublicIfLockedAsync always throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.ServerCommunication.V3.Resources;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using CyveTor.Client.ServerCommunication.V3;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client.Synchronization
{
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        /// <summary>
        /// Passed to the factory on every request together with the URL and credentials.
        /// </summary>
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;

        public WebRemoteTimelineSynchronizationDatabase(
            ServerHttpClientFactory serverHttpClientFactory,
            string serverUrl,
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        /// <summary>
        /// Publishes a master timeline on the server and returns the state the server reports for
        /// it. It returns null when the response has no resource.
        /// </summary>
        public async Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.CreateTimelineMaster"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // A read-only timeline sends a single property, isReadOnly set to "true". Any
                    // other timeline sends no property list at all.
                    var propertyResource = isReadOnly ?
                        new[] { new V3TimelinePropertyResource() { Name = "isReadOnly", Value = "true" } } :
                        null;

                    // overwriteIfExists is forwarded unchanged, so this call decides whether an
                    // existing timeline with the key may be replaced.
                    var response = await httpClient.PublishTimelineAsync(
                        timelineKey, name, V3TimelineSchemaResource.Create(schemaType), propertyResource, overwriteIfExists, cancellationToken).ConfigureAwait(false);

                    return response.Resource != null ?
                        WebRemoteTimelineSynchronizationDatabase.CreateTimelineSynchronizationState(response.Resource) :
                        null;
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the server response carries no resource for the
        /// key.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetTimelineState"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    var response = await httpClient.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                    return response.Resource != null ?
                        WebRemoteTimelineSynchronizationDatabase.CreateTimelineSynchronizationState(response.Resource) :
                        null;
                }
            }
        }

        /// <summary>
        /// Finds the server's own timeline for a schema: its home environment must be the server
        /// environment, and it must accept changes through the cyvetor/addchanges link.
        /// SingleOrDefault throws if more than one timeline matches.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetServerTimelineState"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // Only the schema name filter is set here. The other arguments go as null or
                    // false.
                    var timelines = await httpClient.GetTimelinesAsync(
                        null, false, null, schemaName, cancellationToken).ConfigureAwait(false);

                    // ServerEnvironmentId comes from the list response itself, so a match is
                    // judged against the server that answered.
                    var timeline = timelines.Resource.Timelines.SingleOrDefault(t =>
                        t.HomeEnvironment.EnvironmentId == timelines.ServerEnvironmentId &&
                        t.Schema.Name == schemaName &&
                        t.Links.Url("cyvetor/addchanges") != null);

                    return timeline != null ?
                        WebRemoteTimelineSynchronizationDatabase.CreateTimelineSynchronizationState(timeline) :
                        null;
                }
            }
        }

        /// <summary>
        /// Fetches at most maxChangeCount public changes after afterChangeId. A null afterChangeId
        /// is sent as null instead of being formatted.
        /// </summary>
        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetNewPublicChanges"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    var response = await httpClient.GetChangesAsync(
                        timelineKey, afterChangeId?.Format(), maxChangeCount, cancellationToken).ConfigureAwait(false);

                    // The state and the changes come from one response, so they describe the same
                    // moment of the timeline. Changes keep the order the server returned.
                    return response.Resource != null ?
                        new TimelineSynchroniationChanges(
                            WebRemoteTimelineSynchronizationDatabase.CreateTimelineSynchronizationState(response.Resource),
                            response.Resource.Changes.Select(c => c.CreateChange()).ToArray()) :
                        null;
                }
            }
        }

        /// <summary>
        /// The response is not read, so this method reports nothing about whether anything was
        /// deleted.
        /// </summary>
        public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.DeleteTimeline"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    await httpClient.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.AddPublicChanges"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The check runs before any HTTP client is created, so a lock key fails without a
                // request being sent.
                if (publicChangeLogLockKey != null)
                {
                    throw new NotImplementedException("Public change lock key not supported.");
                }

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // The expected environment id and last change id go to the server together
                    // with the schema and the changes. A null expectedLastChangeId is sent as
                    // null.
                    var request = new V3ChangesPostRequestResource()
                    {
                        Schema = V3TimelineSchemaResource.Create(schemaType),
                        ExpectedEnvironmentId = expectedEnvironmentId,
                        ExpectedLastChangeId = expectedLastChangeId?.Format(),
                        Changes = changes.Select(V3ChangeResource.Create).ToArray(),
                    };

                    var response = await httpClient.SendChangesAsync(timelineKey, request, cancellationToken).ConfigureAwait(false);

                    return response.Resource != null ?
                        WebRemoteTimelineSynchronizationDatabase.CreateTimelineSynchronizationState(response.Resource) :
                        null;
                }
            }
        }

        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The server does not report the value in the sixth argument, so it is always 0 here, and
        /// the second-to-last flag is always true.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(TimelineResource timeline)
        {
            // Only the environment id and device name come from the resource's home environment;
            // other SystemEnvironment members keep their defaults. The update protocol text is
            // parsed into its enum-like value through TimelineUpdateProtocolParser.
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                new SystemEnvironment()
                {
                    EnvironmentId = timeline.HomeEnvironment.EnvironmentId,
                    DeviceName = timeline.HomeEnvironment.DeviceName,
                },
                timeline.Schema.CreateSchemaType(),
                RandomSequence.Parse(timeline.LastChangeId),
                0,
                RandomSequence.Parse(timeline.LastGarbageCollectedChangeId),
                true,
                TimelineUpdateProtocolParser.Parse(timeline.UpdateProtocol));
        }
    }
}
