using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        private readonly string connectionString;

        /// <summary>
        /// The password is wrapped in single quotes, so each quote inside it is doubled: a'b
        /// becomes Password = 'a''b'. A null or empty password leaves the Password part out
        /// entirely, so an unprotected database opens.
        /// </summary>
        public SourceDatabaseReader(string databasePath, string databasePassword)
        {
            var databasePasswordPart =
                String.IsNullOrEmpty(databasePassword)
                    ? string.Empty
                    : $"Password = '{databasePassword.Replace("'", "''")}'";

            // The path is wrapped in double quotes so paths containing spaces or semicolons stay
            // one Data Source value.
            connectionString = string.Format("Data Source=\"{0}\";Persist Security Info=True; {1}",
                databasePath, databasePasswordPart);
        }

        public SourceDatabaseSettings GetDatabaseSettings(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: get database settings"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Newest first, so the scalar read takes the most recent settings row. No row
                    // gives null instead of a deserialized object.
                    const string commandText = @"SELECT JsonValue FROM DatabaseSetting ORDER BY CreationTimeUtc DESC";
                    var json = connection.ExecuteScalar<string>(commandText);
                    return json == null ? null : JsonConvert.DeserializeObject<SourceDatabaseSettings>(json, JsonSettings.Default);
                }
            }
        }

#if SNAKE_CASE_LAYOUT // another version's readers: their rows do not fit the source DTOs (see README)
        public IEnumerable<SourceTimeline> GetTimelines(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: get timelines"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Timelines with a null or empty name are left out, and the rest come back in
                    // id order.
                    const string commandText = @"SELECT name, key, service_id, id_jane_doe, custom_icon FROM timeline WHERE ([name] <> '' AND [name] IS NOT NULL) ORDER BY [id] ";
                    foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Each value is read by position, so the order of the property assignments
                        // must match the SELECT column list exactly. Reordering either one alone
                        // shifts every later value.
                        int index = 0;

                        yield return new SourceTimeline
                        {
                            Name = (string)values[index++],
                            Key = (string)values[index++],
                            ServiceId = (string)values[index++],
                            JaneDoeId = (string)values[index++],
                            CustomIcon = (string)values[index++],
                        };

                    }
                }
            }
        }

        /// <summary>
        /// Returns the folders of one timeline. The timeline id is bound as a parameter.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int timelineId, CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = @"SELECT name, type, key, weekday_date, date_Start, timeline_id FROM service_group WHERE timeline_id = @timeline_id ORDER BY [id]";
                var parameters = new[]
                    {
                        new KeyValuePair<string, object>("timeline_id", timelineId)
                    };

                foreach (var values in connection.ExecuteReader(commandText, parameters))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    yield return new SourceFolder
                    {
                        Name = (string)values[index++],
                        Type = (string)values[index++],
                        Key = (string)values[index++],
                        WeekdayDate = (string)values[index++],
                        DateStart = (DateTime?)values[index++],
                        TimelineId = (int)values[index++],
                    };

                }
            }
        }

        /// <summary>
        /// Because this is an iterator, the null check and every query run only when enumeration
        /// starts, not when the method is called. An empty array yields nothing and opens no
        /// connection.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int[] folderIds, CancellationToken cancellationToken)
        {
            if (folderIds == null)
            {
                throw new ArgumentNullException(nameof(folderIds));
            }

            if (folderIds.Length == 0)
            {
                yield break;
            }

            // Ids are split into batches of 1000 by position. For example, 2500 ids give batches
            // of 1000, 1000 and 500, each with its own connection and query. Rows come back
            // ordered by id within a batch only, not across batches.
            var batches = folderIds.WithIndex().GroupBy(i => i.Index / 1000, i => i.Value);
            foreach (var batch in batches)
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The ids are ints, so they are formatted straight into the OR list. Each one
                    // becomes "[id] = n".
                    string ids = string.Join(" OR ", batch.Select(i => $"[id] = {i}").ToArray());
                    string commandText = $"SELECT name, type, key, weekday_date, date_Start, timeline_id " +
                                         $"FROM service_group WHERE ({ids}) ORDER BY [id]";

                    foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int index = 0;

                        yield return new SourceFolder
                        {
                            Name = (string)values[index++],
                            Type = (string)values[index++],
                            Key = (string)values[index++],
                            WeekdayDate = (string)values[index++],
                            DateStart = (DateTime?)values[index++],
                            TimelineId = (int)values[index++],
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Key lookups use the same 1000-item batching as the id overload. Duplicate keys only
        /// repeat a condition, so a row is still returned once per batch.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(string[] folderKeys, CancellationToken cancellationToken)
        {
            if (folderKeys == null)
            {
                throw new ArgumentNullException(nameof(folderKeys));
            }

            if (folderKeys.Length == 0)
            {
                yield break;
            }

            var batches = folderKeys.WithIndex().GroupBy(i => i.Index / 1000, i => i.Value);
            foreach (var batch in batches)
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var batchKeys = batch.ToArray();
                    // Keys are strings, so each one goes in as a numbered parameter (@key0, @key1,
                    // ...). The numbering restarts in every batch, which keeps the names unique
                    // within one command.
                    string keys = string.Join(" OR ", batchKeys.Select((k, i) => $"[key] = @key{i}").ToArray());
                    var parameters = batchKeys.Select((k, i) => new KeyValuePair<string, object>($"key{i}", k)).ToArray();
                    string commandText = $"SELECT name, type, key, weekday_date, date_Start, timeline_id " +
                                         $"FROM service_group WHERE ({keys}) ORDER BY [id]";

                    foreach (var values in connection.ExecuteReader(commandText, parameters))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int index = 0;

                        yield return new SourceFolder
                        {
                            Name = (string)values[index++],
                            Type = (string)values[index++],
                            Key = (string)values[index++],
                            WeekdayDate = (string)values[index++],
                            DateStart = (DateTime?)values[index++],
                            TimelineId = (int)values[index++],
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Reads service_entry rows by id in batches of 1000, in the same way as the folder
        /// readers.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            if (groupIds == null)
            {
                throw new ArgumentNullException(nameof(groupIds));
            }

            if (groupIds.Length == 0)
            {
                yield break;
            }

            var batches = groupIds.WithIndex().GroupBy(i => i.Index / 1000, i => i.Value);
            foreach (var batch in batches)
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string ids = string.Join(" OR ", batch.Select(i => $"[id] = {i}").ToArray());
                    string commandText = $"SELECT name, type, key, id_data, data, color, is_project, project_state, service_group_id " +
                                         $"FROM service_entry WHERE ({ids}) ORDER BY [id]";

                    foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int index = 0;

                        yield return new SourceGroup
                        {
                            Name = (string)values[index++],
                            Type = (string)values[index++],
                            Key = (string)values[index++],
                            IDData = (string)values[index++],
                            Data = (string)values[index++],
                            Color = (string)values[index++],
                            IsProject = (bool ? )values[index++],
                            ProjectState = (byte)values[index++],
                            FolderId = (int)values[index++],
                        };
                    }
                }
            }
        }

        /// <summary>
        /// This is the key-based twin of the id overload. Keys are passed as parameters and the
        /// batch size is 1000.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            if (groupKeys == null)
            {
                throw new ArgumentNullException(nameof(groupKeys));
            }

            if (groupKeys.Length == 0)
            {
                yield break;
            }

            var batches = groupKeys.WithIndex().GroupBy(i => i.Index / 1000, i => i.Value);
            foreach (var batch in batches)
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var batchKeys = batch.ToArray();
                    string keys = string.Join(" OR ", batchKeys.Select((k, i) => $"[key] = @key{i}").ToArray());
                    var parameters = batchKeys.Select((k, i) => new KeyValuePair<string, object>($"key{i}", k)).ToArray();
                    string commandText = $"SELECT name, type, key, id_data, data, color, is_project, project_state, service_group_id " +
                                         $"FROM service_entry WHERE ({keys}) ORDER BY [id]";

                    foreach (var values in connection.ExecuteReader(commandText, parameters))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int index = 0;

                        yield return new SourceGroup
                        {
                            Name = (string)values[index++],
                            Type = (string)values[index++],
                            Key = (string)values[index++],
                            IDData = (string)values[index++],
                            Data = (string)values[index++],
                            Color = (string)values[index++],
                            IsProject = (bool ? )values[index++],
                            ProjectState = (byte)values[index++],
                            FolderId = (int)values[index++],
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Batches ids of the service_entry_service_group_list table in groups of 1000. No ORDER BY
        /// is given, so the row order within a batch is whatever the database returns.
        /// </summary>
        public IEnumerable<SourceGroupList> GetGroupLists(int[] groupListIds, CancellationToken cancellationToken)
        {
            if (groupListIds == null)
            {
                throw new ArgumentNullException(nameof(groupListIds));
            }

            if (groupListIds.Length == 0)
            {
                yield break;
            }

            var batches = groupListIds.WithIndex().GroupBy(i => i.Index / 1000, i => i.Value);
            foreach (var batch in batches)
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var ids = string.Join(" OR ", batch.Select(i => $"[id] = {i}").ToArray());
                    string commandText = $"SELECT service_entry_id, service_group_id FROM service_entry_service_group_list WHERE ({ids})";

                    foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int index = 0;

                        yield return new SourceGroupList
                        {
                            GroupId = (int)values[index++],
                            FolderId = (int)values[index++],
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same deletion filter and timeline condition as GetActivities, so the count
        /// matches the rows it yields as long as the table does not change in between.
        /// </summary>
        public int CountActivities(int timelineId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: count activities"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var commandText = $"SELECT COUNT(id) FROM activity where {NotMarkedForDeletion()} AND fk_timeline_id={timelineId}";
                    return connection.ExecuteScalar<int>(commandText);
                }
            }
        }

        /// <summary>
        /// Streams one timeline's activities in id order over a single connection. The connection
        /// stays open until enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<SourceActivity> GetActivities(int timelineId, CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var commandText =
                    "SELECT [id], [startTimeUTC], [endTimeUTC], [state], [tf_key], [payloadLost], " +
                    "[isBeingUpdated], [latest_merge_version], [percentDone], [fk_timeline_id] " +
                    $"FROM activity WHERE {NotMarkedForDeletion()} AND fk_timeline_id={timelineId} " +
                    "ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var activity = new SourceActivity
                    {
                        Id = (int?)values[index++],
                        Start = (DateTime)values[index++],
                        End = (DateTime)values[index++],
                        State = (byte)values[index++],
                        Key = (string)values[index++],
                        PayloadLost = (bool)values[index++],
                        BeingUpdated = (bool)values[index++],
                        LatestMergeVersion = (int)values[index++],
                        PercentDone = (int)values[index++],
                        TimelineId = (int)values[index++],
                    };

                    yield return activity;
                }
            }
        }
#endif

        /// <summary>
        /// Opens and closes a connection only to prove the path and password work. Success means
        /// Open did not throw, and no data is read.
        /// </summary>
        public void AssertPassword(CancellationToken cancellationToken)
        {
            using (OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

#if SNAKE_CASE_LAYOUT // another version's readers: their rows do not fit the source DTOs (see README)
        /// <summary>
        /// Statistics tables are read whole, in id order. The ids and group ids of these tables are
        /// cast to byte, so they must fit in 0 to 255.
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GetGroupStatistics(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var commandText = "SELECT id, group_type_id, group_id, user_device_id " +
                                  "FROM auxiliary_statistics_group ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var groupStats = new SourceDbGroupStatistics
                    {
                        Id = (byte)values[index++],
                        GroupTypeId = (byte)values[index++],
                        GroupId = (int)values[index++],
                        Device = (string)values[index++],
                    };

                    yield return groupStats;
                }
            }
        }

        public IEnumerable<SourceDbTopStatistics> GetTopStatistics(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = "SELECT id, title, subtitle, start " +
                                           "FROM auxiliary_statistics_top ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var groupStats = new SourceDbTopStatistics
                    {
                        Id = (byte)values[index++],
                        Title = (string)values[index++],
                        SubTitle = (string)values[index++],
                        Start = (DateTime)values[index++],
                    };

                    yield return groupStats;
                }
            }
        }

        /// <summary>
        /// Link rows that join a statistics group to a top-statistics entry, with the stored
        /// duration read as a TimeSpan.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> GetGroupStatisticsGroup(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = "SELECT id_auxiliary_statistics_group, id_auxiliary_statistics_top, duration " +
                                           "FROM auxiliary_statistics_group_to_ase_group_rel ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var groupStats = new SourceDbGroupStatisticsGroup
                    {
                        GroupId = (byte)values[index++],
                        StatisticsId = (byte)values[index++],
                        Duration = (TimeSpan)values[index++],
                    };

                    yield return groupStats;
                }
            }
        }

        public IEnumerable<SourceDbStatistics> GetStatistics(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = "SELECT id, start, json " +
                                           "FROM auxiliary_statistics ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var stats = new SourceDbStatistics
                    {
                        Id = (byte)values[index++],
                        Start = (DateTime)values[index++],
                        Json = (string)values[index++],
                    };

                    yield return stats;
                }
            }
        }

        /// <summary>
        /// Link rows between auxiliary_statistics and its groups, both sides as byte ids.
        /// </summary>
        public IEnumerable<SourceDbStatisticsGroup> GetStatisticsGroups(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = "SELECT id_auxiliary_statistics, id_auxiliary_statistics_group " +
                                           "FROM auxiliary_statistics_rel ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var stats = new SourceDbStatisticsGroup
                    {
                        StatisticsId = (byte)values[index++],
                        GroupId = (byte) values[index++],
                    };

                    yield return stats;
                }
            }
        }

        /// <summary>
        /// Timesheet ids are stored as text and parsed into a Guid. Text that is not a Guid makes
        /// Guid.Parse throw a FormatException and stops the enumeration.
        /// </summary>
        public IEnumerable<SourceTimeSheet> GetTimesheets(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText = "SELECT id, template_key, last_edit_client_tick_count, json FROM timesheet ORDER BY ([id])";

                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var stats = new SourceTimeSheet
                    {
                        Id = Guid.Parse((string)values[index++]),
                        TemplateKey = (string)values[index++],
                        LastEditClientTicks = (long?)values[index++],
                        Json = (string)values[index++],
                    };

                    yield return stats;
                }
            }
        }

        /// <summary>
        /// Unlike timesheets, the tag shortcut id column is cast directly to Guid.
        /// </summary>
        public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT id, key, name, description, icon, enabled, created FROM tag_shortcut " +
                    "ORDER BY [id]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    yield return new SourceTagShortcut
                    {
                        Id = (Guid)values[index++],
                        Key = (string)values[index++],
                        Name = (string)values[index++],
                        Description = (string)values[index++],
                        Icon = (string)values[index++],
                        Enabled = (bool)values[index++],
                        Created = (DateTime)values[index],
                    };
                }
            }
        }
#endif

        /// <summary>
        /// Reads one JSON setting. ORDER BY [id] makes the scalar take the lowest-id row when a key
        /// appears more than once. No row returns null.
        /// </summary>
        public SourcePinnedTag[] GetPinnedTags(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: pinned tags"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'pinned_tags' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    if (value == null) return null;
                    var doc = JsonConvert.DeserializeObject<SourcePinnedTagsDocument>(value, JsonSettings.Default);
                    // Returns only the array inside the document, which may itself be null if the
                    // JSON has no such member.
                    return doc.PinnedTags;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the other single-setting reads: the first row by id,
        /// deserialized with the shared JSON settings, or null when absent.
        /// </summary>
        public SourceLastActiveTagController GetLastActiveTagController(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: last active tag"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'last_active_tag_controller' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceLastActiveTagController>(value, JsonSettings.Default);
                }
            }
        }

        public SourceLastStopwatchTag GetLastStopwatchTag(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: last stopwatch tag"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'last_stopwatch_tag' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceLastStopwatchTag>(value, JsonSettings.Default);
                }
            }
        }

        public SourceLastTimerDurations GetLastTimerDurations(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: last timer durations"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'last_timer_durations' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceLastTimerDurations>(value, JsonSettings.Default);
                }
            }
        }

        public SourceLastPomodoroTag GetLastPomodoroTag(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: last pomodoro tag"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'last_pomodoro_tag' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceLastPomodoroTag>(value, JsonSettings.Default);
                }
            }
        }

        public SourceRecentSearches GetRecentSearches(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: recent searches"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'recent_searches' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceRecentSearches>(value, JsonSettings.Default);
                }
            }
        }

        public SourceQuickBooksExportSettings GetQuickBooksExportSettings(CancellationToken cancellationToken)
        {
            using (Profiler.Task("database: quickbooks settings"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText =
                        "SELECT VALUE FROM [setting] WHERE [key] = 'quickbooks_export_settings' ORDER BY [id]";
                    var value = connection.ExecuteScalar<string>(commandText);
                    return value == null ? null : JsonConvert.DeserializeObject<SourceQuickBooksExportSettings>(value, JsonSettings.Default);
                }
            }
        }

#if SNAKE_CASE_LAYOUT // another version's readers: their rows do not fit the source DTOs (see README)
        /// <summary>
        /// Every setting whose key starts with this prefix is one document. The row key is copied
        /// onto the deserialized document because the JSON does not carry it.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument> GetTagSourceInstanceDocuments(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [VALUE] AS [Value], [KEY] AS [Key] FROM [setting] " +
                    "WHERE [KEY] LIKE 'tag_source_instance_document%' " +
                    "ORDER BY [ID]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    // The default serializer settings are used here, not JsonSettings.Default as
                    // in the single-setting reads.
                    var doc = JsonConvert.DeserializeObject<SourceTagSourceInstanceDocument>((string)values[index++]);
                    doc.Key = (string)values[index++];
                    yield return doc;
                }
            }
        }

        /// <summary>
        /// Same shape as the instance documents, but with the cache-document key prefix.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceCacheDocument> GetTagSourceInstanceCacheDocuments(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [VALUE] AS [Value], [KEY] AS [Key] FROM [setting] " +
                    "WHERE [KEY] LIKE 'tag_source_instance_cache_document%' " +
                    "ORDER BY [ID]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var doc = JsonConvert.DeserializeObject<SourceTagSourceInstanceCacheDocument>((string)values[index++]);
                    doc.Key = (string)values[index++];
                    yield return doc;
                }
            }
        }

        /// <summary>
        /// Returns every server row as stored, including rows whose json is empty.
        /// </summary>
        public IEnumerable<SourceServer> GetServers(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [url], [personaKey], [json], [timelineKey], [timelineName], [timelineId], " +
                    "[fk_timeline_id], [type_discriminator], [id] " +
                    "FROM serverSyncController ORDER BY [id]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    yield return new SourceServer
                    {
                        Url = (string)values[index++],
                        PersonaKey = (string)values[index++],
                        Json = (string)values[index++],
                        TimelineKey = (string)values[index++],
                        TimelineName = (string)values[index++],
                        TimelineId = (string)values[index++],
                        TimelineLocalId = (int)values[index++],
                        TypeDiscriminator = (string)values[index++],
                        Id = (int)values[index++],
                    };
                }
            }
        }

        /// <summary>
        /// Reads the same rows as GetServers and then pulls user and API details out of the json
        /// column.
        /// </summary>
        public IEnumerable<SourceServerDocument> GetServerDocuments(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [url], [personaKey], [json], [timelineKey], [timelineName], [timelineId], " +
                    "[fk_timeline_id], [type_discriminator], [id] " +
                    "FROM serverSyncController ORDER BY [id]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var serverDocument = new SourceServerDocument
                    {
                        Url = (string)values[index++],
                        PersonaKey = (string)values[index++],
                        Json = (string)values[index++],
                        TimelineKey = (string)values[index++],
                        TimelineName = (string)values[index++],
                        TimelineId = (string)values[index++],
                        TimelineLocalId = (int)values[index++],
                        TypeDiscriminator = (string)values[index++],
                        Id = (int)values[index++],
                    };

                    // Rows without json are skipped and never yielded, so this can return fewer
                    // items than GetServers.
                    if (String.IsNullOrEmpty(serverDocument.Json)) continue;
                    var doc = JsonConvert.DeserializeObject<SourceServerJsonDocument>(serverDocument.Json);
                    serverDocument.UserId = doc.UserPersonaData.UserId;
                    serverDocument.UserCode = doc.UserPersonaData.UserCode;
                    serverDocument.UserDisplayName = doc.UserPersonaData.UserDisplayName;
                    serverDocument.UserType = doc.UserPersonaData.UserType;
                    serverDocument.ImagePath = doc.UserPersonaData.ImagePath;
                    serverDocument.ApiVersion = doc.ApiVersion;

                    yield return serverDocument;
                }
            }
        }

        /// <summary>
        /// One row per shared timeline. The JSON column is passed through unparsed as
        /// ShareSettings.
        /// </summary>
        public IEnumerable<SourceTimelineShare> GetTimelineShares(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [LOCAL_TIMELINE_ID], [REMOTE_SERVER_ID], [REMOTE_TIMELINE_ID], [REMOTE_USER_ID], " +
                    "[REMOTE_OLDEST_ACTIVITY_ENDTIME], [JSON] " +
                    "FROM [TimelineSharing] ORDER BY [ID]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    yield return new SourceTimelineShare
                    {
                        LocalTimelineId = (int)values[index++],
                        RemoteServerId = (int)values[index++],
                        RemoteTimelineId = (string)values[index++],
                        RemoteUserId = (string)values[index++],
                        RemoteOldestActivityEndTime = (DateTime)values[index++],
                        ShareSettings = (string)values[index],
                    };
                }
            }
        }

        /// <summary>
        /// Only the Value column is selected, so these documents carry no setting key.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetFreshBooksDailyTimeEntryPerProjectDocuments(CancellationToken cancellationToken)
        {
            using (var connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                const string commandText =
                    "SELECT [VALUE] AS [Value] FROM [setting] " +
                    "WHERE [KEY] LIKE 'fresh_books_daily_time_entry_per_project_document%' " +
                    "ORDER BY [ID]";
                foreach (var values in connection.ExecuteReader(commandText, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int index = 0;

                    var doc = JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>((string)values[index++]);

                    yield return doc;
                }
            }
        }
#endif

        /// <summary>
        /// Reads the current identity value for the named sequence from the engine's own catalog.
        /// Null means no sequence with that name exists.
        /// </summary>
        public int? GetSequenceValue(string sequenceName, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"database: get sequence value {sequenceName}"))
            {
                using (var connection = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    const string commandText = @"SELECT TOP(1) sequence_number FROM [sys].[identity_sequences] WHERE [name] = @name";

                    // The name is bound as a parameter, and TOP(1) keeps the scalar to a single
                    // row.
                    return connection.ExecuteScalar<int?>(commandText, new KeyValuePair<string, object>(@"name", sequenceName));
                }
            }
        }

        /// <summary>
        /// Every reader opens its own connection and the caller owns and disposes it. Cancellation
        /// is checked before the open, so a cancelled token never touches the file.
        /// </summary>
        private SqlCeConnection OpenConnection(CancellationToken cancellationToken)
        {
            using (Profiler.Task("opening database connection"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = new SqlCeConnection(connectionString);
                // Any failure to open, including a rejected password, surfaces here as the
                // exception from Open.
                connection.Open();
                return connection;
            }
        }
    }
}
