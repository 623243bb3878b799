// Stands in for the product's server: the routes of its HTTP API v3 that the client calls, on the
// wire format of the client's resources (PascalCase JSON, nulls left out, links as {Rel, Href}).
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CyveTor.Server
{
    public static class ServerApp
    {
        public const string ContentType = "application/vnd.cyvetor.v3+json";
        public const string ServerVersion = "3.1";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// The server on the addresses of the "urls" setting (e.g. --urls http://127.0.0.1:5080),
        /// not yet started.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var state = new ServerState(app.Configuration);

            // Every answer names the server's version and environment; all but the token request
            // need a bearer token, and an anonymous home request is told where to get one.
            app.Use(async (context, next) =>
            {
                context.Response.Headers["X-CyveTor-ServerVersion"] = ServerVersion;
                context.Response.Headers["X-CyveTor-ServerEnvironmentId"] = state.EnvironmentId;

                string username;
                lock (state.Lock)
                    username = state.GetUsername(context.Request.Headers.Authorization);

                if (username == null && context.Request.Path != "/token")
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Bearer";
                    if (context.Request.Path == "/")
                        await context.Response.WriteAsJsonAsync(new HomeResource { Links = new[] { Link(context, "cyvetor/token", "token") } }, Json, ContentType);
                    return;
                }

                context.Items["username"] = username;
                await next();
            });

            app.MapGet("/", (HttpContext context) => Resource(new HomeResource
            {
                Links = new[]
                {
                    Link(context, "cyvetor/token", "token"),
                    Link(context, "cyvetor/timelines", "timelines"),
                    Link(context, "cyvetor/environments", "environments"),
                    Link(context, "cyvetor/screenshots", "screenshots"),
                    Link(context, "cyvetor/tagsource", "tagsource")
                }
            }));

            app.MapPost("/token", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                if (form["grant_type"] != "password")
                    return Resource(new TokenResource { Error = "unsupported_grant_type" }, HttpStatusCode.BadRequest);

                string token;
                lock (state.Lock)
                    token = state.CreateToken(form["username"], form["password"]);

                return token == null
                    ? Resource(new TokenResource { Error = "invalid_grant" }, HttpStatusCode.BadRequest)
                    : Resource(new TokenResource { Token = token });
            });

            app.MapGet("/timelines", (HttpContext context) =>
            {
                var query = context.Request.Query;
                var ownedOnly = bool.TryParse(query["ownedOnly"], out var owned) && owned;
                lock (state.Lock)
                {
                    var timelines = state.Timelines.Values
                        .Where(t => string.IsNullOrEmpty(query["timelineKey"]) || t.Timeline.TimelineKey == query["timelineKey"])
                        .Where(t => string.IsNullOrEmpty(query["environmentId"]) || t.Timeline.HomeEnvironment?.EnvironmentId == query["environmentId"])
                        .Where(t => string.IsNullOrEmpty(query["schemaName"]) || t.Timeline.Schema?.Name == query["schemaName"])
                        .Where(t => !ownedOnly || t.Owner == (string)context.Items["username"])
                        .Select(t => CreateTimelineResource(context, t, null))
                        .ToArray();
                    return Resource(new TimelinesResource { Timelines = timelines });
                }
            });

            // Publishing: a new key creates the timeline, homed in the publishing client's
            // environment; an existing one is replaced, without its changes, only when republished.
            app.MapPost("/timelines", async (HttpContext context) =>
            {
                var timeline = await JsonSerializer.DeserializeAsync<TimelineResource>(context.Request.Body, Json);
                if (string.IsNullOrEmpty(timeline?.TimelineKey) || timeline.Schema?.Name == null)
                    return Results.StatusCode((int)HttpStatusCode.BadRequest);

                lock (state.Lock)
                {
                    if (state.Timelines.ContainsKey(timeline.TimelineKey) && !timeline.Republish)
                        return Results.StatusCode((int)HttpStatusCode.Conflict);

                    var stored = new StoredTimeline
                    {
                        Timeline = new TimelineResource
                        {
                            TimelineKey = timeline.TimelineKey,
                            Name = timeline.Name,
                            Schema = timeline.Schema,
                            UpdateProtocol = timeline.UpdateProtocol,
                            Properties = timeline.Properties,
                            HomeEnvironment = new EnvironmentResource
                            {
                                EnvironmentId = context.Request.Headers["X-CyveTor-EnvironmentId"],
                                DeviceName = context.Request.Headers["X-CyveTor-DeviceName"]
                            }
                        },
                        Owner = (string)context.Items["username"]
                    };
                    state.Timelines[timeline.TimelineKey] = stored;
                    return Resource(CreateTimelineResource(context, stored, null));
                }
            });

            app.MapGet("/timelines/{timelineKey}", (string timelineKey, HttpContext context) =>
            {
                lock (state.Lock)
                    return state.Timelines.TryGetValue(timelineKey, out var stored)
                        ? Resource(CreateTimelineResource(context, stored, null))
                        : Results.NotFound();
            });

            app.MapDelete("/timelines/{timelineKey}", (string timelineKey) =>
            {
                lock (state.Lock)
                    return state.Timelines.Remove(timelineKey) ? Results.NoContent() : Results.NotFound();
            });

            // The changes after afterChangeId (from the first without it), at most maxChangeCount;
            // an id the log does not hold is a conflict.
            app.MapGet("/timelines/{timelineKey}/changes", (string timelineKey, HttpContext context) =>
            {
                var afterChangeId = (string)context.Request.Query["afterChangeId"];
                var maxChangeCount = int.TryParse(context.Request.Query["maxChangeCount"], out var max) ? max : int.MaxValue;
                lock (state.Lock)
                {
                    if (!state.Timelines.TryGetValue(timelineKey, out var stored))
                        return Results.NotFound();

                    var start = 0;
                    if (!string.IsNullOrEmpty(afterChangeId))
                    {
                        start = stored.Changes.FindIndex(c => StoredTimeline.GetChangeId(c) == afterChangeId) + 1;
                        if (start == 0)
                            return Results.StatusCode((int)HttpStatusCode.Conflict);
                    }

                    return Resource(CreateTimelineResource(context, stored, stored.Changes.Skip(start).Take(maxChangeCount).ToArray()));
                }
            });

            // Changes are appended only onto the state the client expects: the timeline's home
            // environment and its last change id; else the answer is a conflict.
            app.MapPost("/timelines/{timelineKey}/changes", async (string timelineKey, HttpContext context) =>
            {
                var request = await JsonSerializer.DeserializeAsync<ChangesPostRequestResource>(context.Request.Body, Json);
                lock (state.Lock)
                {
                    if (!state.Timelines.TryGetValue(timelineKey, out var stored))
                        return Results.NotFound();

                    if (request.ExpectedEnvironmentId != stored.Timeline.HomeEnvironment.EnvironmentId || request.ExpectedLastChangeId != stored.LastChangeId)
                        return Results.StatusCode((int)HttpStatusCode.Conflict);

                    var changes = request.Changes ?? new JsonNode[0];
                    stored.Changes.AddRange(changes);
                    return Resource(CreateTimelineResource(context, stored, changes));
                }
            });

            app.MapGet("/environments", (HttpContext context) =>
            {
                var ownedOnly = bool.TryParse(context.Request.Query["ownedOnly"], out var owned) && owned;
                lock (state.Lock)
                    return Resource(new EnvironmentsResource
                    {
                        Environments = state.Environments.Values
                            .Where(e => !ownedOnly || e.Owner == (string)context.Items["username"])
                            .Select(e => e.Environment)
                            .ToArray()
                    });
            });

            app.MapPost("/environments", async (HttpContext context) =>
            {
                var environment = await JsonSerializer.DeserializeAsync<EnvironmentResource>(context.Request.Body, Json);
                if (string.IsNullOrEmpty(environment?.EnvironmentId))
                    return Results.StatusCode((int)HttpStatusCode.BadRequest);

                lock (state.Lock)
                    state.Environments[environment.EnvironmentId] = (environment, (string)context.Items["username"]);
                return Resource(environment);
            });

            // The image is the body; its format is the suffix of the media type
            // ("application/vnd.cyvetor.v3+png"), the rest is in the query.
            app.MapPost("/screenshots/{environmentId}", async (string environmentId, HttpContext context) =>
            {
                var query = context.Request.Query;
                var contentType = context.Request.ContentType ?? "";
                var screenshot = new ScreenshotResource
                {
                    Time = DateTime.Parse(query["time"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Width = int.Parse(query["width"], CultureInfo.InvariantCulture),
                    Height = int.Parse(query["height"], CultureInfo.InvariantCulture),
                    Sequence = long.Parse(query["sequence"], CultureInfo.InvariantCulture),
                    Format = contentType.Substring(contentType.IndexOf('+') + 1)
                };
                using (var image = new System.IO.MemoryStream())
                {
                    await context.Request.Body.CopyToAsync(image);
                    screenshot.Image = image.ToArray();
                }

                lock (state.Lock)
                    state.Screenshots.Add((environmentId, screenshot));
                return Resource(new ScreenshotResource { Time = screenshot.Time, Width = screenshot.Width, Height = screenshot.Height, Sequence = screenshot.Sequence, Format = screenshot.Format });
            });

            app.MapGet("/tagsource", (HttpContext context) =>
                context.Request.Headers.IfNoneMatch == state.TagCombinationsETag
                    ? Results.StatusCode((int)HttpStatusCode.NotModified)
                    : Resource(new TagCombinationListResource { TagCombinations = state.TagCombinations, ETag = state.TagCombinationsETag }));

            return app;
        }

        private static IResult Resource(object resource, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return Results.Json(resource, Json, ContentType, (int)statusCode);
        }

        private static LinkResource Link(HttpContext context, string rel, string path)
        {
            var request = context.Request;
            return new LinkResource { Rel = rel, Href = $"{request.Scheme}://{request.Host}{request.PathBase}/{path}" };
        }

        private static TimelineResource CreateTimelineResource(HttpContext context, StoredTimeline stored, JsonNode[] changes)
        {
            var timeline = stored.Timeline;
            var path = "timelines/" + Uri.EscapeDataString(timeline.TimelineKey);
            return new TimelineResource
            {
                TimelineKey = timeline.TimelineKey,
                Name = timeline.Name,
                Schema = timeline.Schema,
                UpdateProtocol = timeline.UpdateProtocol,
                Properties = timeline.Properties,
                HomeEnvironment = timeline.HomeEnvironment,
                Links = new[]
                {
                    Link(context, "self", path),
                    Link(context, "cyvetor/getchanges", path + "/changes"),
                    Link(context, "cyvetor/addchanges", path + "/changes")
                },
                LastChangeId = stored.LastChangeId,
                Changes = changes
            };
        }
    }
}
