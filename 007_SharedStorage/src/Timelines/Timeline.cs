/*
 * Holds one timeline as an immutable value: its identity keys, owner and environment, schema, the
 * public, private and undo change logs, properties, timestamp and last-update stamp. CreateMaster
 * and CreateReplica build starting states through CreateFromValues. Each Set, Update, Mark, Clear
 * and Delete method clones the instance and changes only the copy, so a caller must keep the
 * returned Timeline. Clone copies references, so instances share arrays and dictionaries, but the
 * shown methods always swap in new collections instead of changing shared ones. Several methods
 * return the same instance when nothing would change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyveTor.Storage;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Instances come only from the static factories, and all setters are private, so state changes
    /// only by building a new Timeline.
    /// </summary>
    public class Timeline
    {
        /// <summary>
        /// TimelineKey is unique ID for timeline. We can expect this ID to be unique across all users, all servers.
        /// </summary>
        public string TimelineKey { get; private set; }

        /// <summary>
        /// Public identificator of the timeline. Reduced length key from TimelineKey and UUID. This String is to be used on links.
        /// </summary>
        public string PublishKey { get; private set; }

        /// <summary>
        /// Identifies timeline instance within the machine.
        /// This is mainly for native ttimelines, which are identified by schema and publishKey (since native timelines are in sql)
        /// </summary>
        public string SingleInstanceKey { get; private set; }

        /// <summary>
        /// EnvironmentId identifies machine
        /// </summary>
        public string EnvironmentId { get; private set; }

        /// <summary>
        /// OwnerId identifies user, on whose behalf all timeline is stored. In native world this is not used.
        /// </summary>
        public int OwnerId { get; private set; }

        /// <summary>
        /// Display name of timeline
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Schema.Type.Name is what GetDisplayName falls back to when Name is null.
        /// </summary>
        public ChangeLogSchema Schema { get; private set; }

        /// <summary>
        /// Changelog that contains information about timeline.
        /// </summary>
        public ChangeLog PublicChangeLog { get; private set; }

        /// <summary>
        /// Change log on which new entries are saved.
        /// </summary>
        public ChangeLog PrivateChangeLog { get; private set; }

        /// <summary>
        /// Each entry is found by ChangeLogKey. UpdateChangeLog and MarkUndoChangeLogAsUnused throw
        /// if the key is absent.
        /// </summary>
        public ChangeLog[] UndoChangeLogs { get; private set; }

        /// <summary>
        /// Usage times of each undo changelog
        /// </summary>
        public ReadOnlyDictionary<string, DateTime> UndoChangeLogUnusedUtcTimes { get; private set; }

        /// <summary>
        /// Indicates that this instance of timeline is actual, contains latests changelogs
        /// </summary>
        public DeviceUpdateState DeviceUpdateState { get; private set; }

        /// <summary>
        /// Indicated point in time when last change occurrd.
        /// Timestamps should be orderable
        /// This property is used to decide where to sync from.
        /// </summary>
        public RandomSequence Timestamp { get; private set; }

        /// <summary>
        /// Protocol of the timeline instance. Can be Http, Sql or File.
        /// </summary>
        public TimelineUpdateProtocol? UpdateProtocol { get; private set; }

        /// <summary>
        /// Last device that updated timeline and time when it did so.
        /// This property is not used internally.
        /// </summary>
        public TimelineLastUpdate LastUpdate { get; private set; }

        /// <summary>
        /// Never null when built through CreateFromValues, because a null argument becomes
        /// NoProperties.
        /// </summary>
        public ReadOnlyDictionary<string, TimelineProperty> Properties { get; private set; }

        /// <summary>
        /// Dereferences PublicChangeLog directly, so a public change log must be set. The private
        /// key below returns null instead when there is no private log.
        /// </summary>
        public string PublicChangeLogKey
        {
            get { return PublicChangeLog.ChangeLogKey; }
        }

        public string PrivateChangeLogKey
        {
            get { return PrivateChangeLog?.ChangeLogKey; }
        }

        /// <summary>
        /// Last modified time (amount of milis since 700). This is sequantial, so it is not the same as time. We can use it to sync changes.
        /// </summary>
        public int EntityId
        {
            get
            {
                // The private log counts only once it has a committed range or continues from
                // another log. A private log that is set but has neither still reports the public
                // log's EntityId.
                var entityId = PrivateChangeLog?.CommitedRange != null || PrivateChangeLog?.ContinuesFrom != null
                    ? PrivateChangeLog.EntityId
                    : PublicChangeLog.EntityId;

                return entityId;
            }
        }

        /// <summary>
        /// Shallow copy: the change log objects, the undo array and the dictionaries are shared
        /// with the new instance, not duplicated.
        /// </summary>
        private Timeline Clone()
        {
            return CreateFromValues(
                TimelineKey,
                PublishKey,
                SingleInstanceKey,
                EnvironmentId,
                OwnerId,
                Name,
                Schema,
                PublicChangeLog,
                PrivateChangeLog,
                UndoChangeLogs,
                UndoChangeLogUnusedUtcTimes,
                DeviceUpdateState,
                UpdateProtocol,
                LastUpdate,
                Properties,
                Timestamp);
        }

        /// <summary>
        /// The single construction path. Every factory and every clone ends here, so a null
        /// properties argument always turns into the shared empty dictionary.
        /// </summary>
        public static Timeline CreateFromValues(
            string timelineKey,
            string publishKey,
            string singleInstanceKey,
            string environmentId,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            ChangeLog publicChangeLog,
            ChangeLog privateChangeLog,
            ChangeLog[] undoChangeLogs,
            ReadOnlyDictionary<string, DateTime> undoChangeLogUnusedUtcTimes,
            DeviceUpdateState deviceUpdateState,
            TimelineUpdateProtocol? updateProtocol,
            TimelineLastUpdate lastUpdate,
            ReadOnlyDictionary<string, TimelineProperty> properties,
            RandomSequence timestamp)
        {
            return new Timeline
            {
                TimelineKey = timelineKey,
                PublishKey = publishKey,
                SingleInstanceKey = singleInstanceKey,
                EnvironmentId = environmentId,
                OwnerId = ownerId,
                Name = name,
                Schema = schema,
                PublicChangeLog = publicChangeLog,
                PrivateChangeLog = privateChangeLog,
                UndoChangeLogs = undoChangeLogs,
                UndoChangeLogUnusedUtcTimes = undoChangeLogUnusedUtcTimes,
                DeviceUpdateState = deviceUpdateState,
                UpdateProtocol = updateProtocol,
                LastUpdate = lastUpdate,
                Properties = properties ?? NoProperties,
                Timestamp = timestamp,
            };
        }

        /// <summary>
        /// A shared empty dictionary. It is built without the case-insensitive comparer that
        /// CreatePropertyDict uses, which makes no difference while it has no entries.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, TimelineProperty> NoProperties = new ReadOnlyDictionary<string, TimelineProperty>(new KeyValuePair<string, TimelineProperty>[0]);

        /// <summary>
        /// A master starts with no private change log, an empty undo array and no unused times.
        /// DeviceUpdateState and Timestamp are null. LastUpdate is stamped with the given
        /// environment and the current UTC time.
        /// </summary>
        public static Timeline CreateMaster(
            string timelineKey,
            string publishKey,
            string singleInstanceKey,
            string environmentId,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            ChangeLog publicChangeLog,
            TimelineUpdateProtocol? updateProtocol,
            SystemEnvironment environment,
            IEnumerable<TimelineProperty> properties)
        {
            return CreateFromValues(
                timelineKey,
                publishKey,
                singleInstanceKey,
                environmentId,
                ownerId,
                name,
                schema,
                publicChangeLog,
                null, // privateChangeLog
                new ChangeLog[0], // undoChangeLogs
                ReadOnlyDictionary<string, DateTime>.Empty, // undoChangeLogUnusedTimes
                null, // deviceUpdateState
                updateProtocol,
                new TimelineLastUpdate(environment, DateTime.UtcNow),
                CreatePropertyDict(properties),
                null); //timestamp
        }

        /// <summary>
        /// A replica carries a private change log from the start but has no SingleInstanceKey and
        /// no UpdateProtocol. The undo state, DeviceUpdateState and Timestamp start empty or null,
        /// as in CreateMaster.
        /// </summary>
        public static Timeline CreateReplica(
            string timelineKey,
            string publishKey,
            string environmentId,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            ChangeLog publicChangeLog,
            ChangeLog privateChangeLog,
            SystemEnvironment environment,
            IEnumerable<TimelineProperty> properties)
        {
            return CreateFromValues(
                timelineKey,
                publishKey,
                null, // singleInstanceKey
                environmentId,
                ownerId,
                name,
                schema,
                publicChangeLog,
                privateChangeLog,
                new ChangeLog[0],
                ReadOnlyDictionary<string, DateTime>.Empty,
                null,
                null, // updateProtocol
                new TimelineLastUpdate(environment, DateTime.UtcNow),
                CreatePropertyDict(properties),
                null); // timestamp
        }

        /// <summary>
        /// Replaces the whole undo set. Unused times are looked up in this instance's dictionary
        /// and kept only for keys that are still present. Example: existing times for A and B with
        /// new logs B and C give times for B only.
        /// </summary>
        public Timeline SetUndoChangeLogs(IEnumerable<ChangeLog> undoChangeLogs)
        {
            var newValue = Clone();
            // ToArray takes a snapshot, so later changes to the caller's sequence do not reach the
            // timeline.
            newValue.UndoChangeLogs = undoChangeLogs.ToArray();

            // Discard unused time information for gone change logs
            newValue.UndoChangeLogUnusedUtcTimes =
                newValue.UndoChangeLogs
                    .Select(cl => new
                    {
                        ChangeLogKey = cl.ChangeLogKey,
                        UnusedTime = UndoChangeLogUnusedUtcTimes.ContainsKey(cl.ChangeLogKey)
                            ? UndoChangeLogUnusedUtcTimes[cl.ChangeLogKey]
                            : (DateTime?)null
                    })
                    .Where(x => x.UnusedTime.HasValue)
                    .ToReadOnlyDictionary(x => x.ChangeLogKey, x => x.UnusedTime.Value);

            return newValue;
        }

        public Timeline SetPublicChangeLog(ChangeLog publicChangeLog)
        {
            var newTimeline = Clone();
            newTimeline.PublicChangeLog = publicChangeLog;
            return newTimeline;
        }

        public Timeline SetPrivateChangeLog(ChangeLog privateChangeLog)
        {
            var newTimeline = Clone();
            newTimeline.PrivateChangeLog = privateChangeLog;
            return newTimeline;
        }

        public Timeline SetTimestamp(RandomSequence timestamp)
        {
            var newTimeline = Clone();
            newTimeline.Timestamp = timestamp;
            return newTimeline;
        }

        public Timeline SetLastUpdate(TimelineLastUpdate lastUpdate)
        {
            var newTimeline = Clone();
            newTimeline.LastUpdate = lastUpdate;
            return newTimeline;
        }

        /// <summary>
        /// Starts a new sequence when there is none yet. Otherwise it advances from the current
        /// timestamp with Next.
        /// </summary>
        public Timeline SetNextTimestamp()
        {
            var newTimeline = Clone();
            newTimeline.Timestamp = Timestamp == null ? RandomSequence.CreateNew() : Timestamp.Next();
            return newTimeline;
        }

        /// <summary>
        /// Routes by ChangeLogKey: the public log first, then the private log, then the undo logs.
        /// It returns this same instance when Equals finds the stored log unchanged.
        /// </summary>
        public Timeline UpdateChangeLog(ChangeLog changeLog)
        {
            var newTimeline = Clone();
            if (changeLog.ChangeLogKey == PublicChangeLog.ChangeLogKey)
            {
                if (Equals(changeLog, PublicChangeLog))
                    return this;
                newTimeline.PublicChangeLog = changeLog;
            }
            else if (PrivateChangeLog != null && changeLog.ChangeLogKey == PrivateChangeLog.ChangeLogKey)
            {
                if (Equals(changeLog, PrivateChangeLog))
                    return this;
                newTimeline.PrivateChangeLog = changeLog;
            }
            else
            {
                // SingleOrDefault throws if two undo logs share the key. A key that matches no log
                // at all throws InvalidOperationException just below.
                var existingChangeLogState = UndoChangeLogs.SingleOrDefault(cls => cls.ChangeLogKey == changeLog.ChangeLogKey);
                if (existingChangeLogState == null)
                    throw new InvalidOperationException("Change log state not found: " + changeLog.ChangeLogKey);
                if (Equals(changeLog, existingChangeLogState))
                    return this;
                // The old entry is removed and the new one appended, so an updated undo log moves
                // to the end of the array.
                newTimeline.UndoChangeLogs = newTimeline.UndoChangeLogs
                    .Where(cls => cls.ChangeLogKey != changeLog.ChangeLogKey)
                    .Append(changeLog)
                    .ToArray();
            }
            return newTimeline;
        }

        /// <summary>
        /// The key must belong to a current undo log, or this throws. Marking an already marked log
        /// replaces its time with Clock.DateTimeUtcNow(), so the stored time is always the latest
        /// mark.
        /// </summary>
        public Timeline MarkUndoChangeLogAsUnused(string changeLogKey)
        {
            if (UndoChangeLogs.All(cl => cl.ChangeLogKey != changeLogKey))
                throw new InvalidOperationException("Change log does not exist: " + changeLogKey);

            var newTimeline = Clone();
            newTimeline.UndoChangeLogUnusedUtcTimes =
                newTimeline.UndoChangeLogUnusedUtcTimes.Where(kv => kv.Key != changeLogKey)
                    .Append(new KeyValuePair<string, DateTime>(changeLogKey, Clock.DateTimeUtcNow()))
                    .ToReadOnlyDictionary();
            return newTimeline;
        }

        /// <summary>
        /// Returns the same instance when no unused time is stored for the key.
        /// </summary>
        public Timeline ClearUnduChangeLogUnusedTime(string changeLogKey)
        {
            if (!Clone().UndoChangeLogUnusedUtcTimes.ContainsKey(changeLogKey))
                return this;

            var newTimeline = Clone();
            newTimeline.UndoChangeLogUnusedUtcTimes = newTimeline.UndoChangeLogUnusedUtcTimes.Where(kv => kv.Key != changeLogKey).ToReadOnlyDictionary();
            return newTimeline;
        }

        /// <summary>
        /// Returns the same instance when the id is unchanged, so calling this with the current
        /// value creates no copy.
        /// </summary>
        public Timeline SetEnvironmentId(string environmentId)
        {
            if (environmentId == EnvironmentId)
                return this;
            var newTimeline = Clone();
            newTimeline.EnvironmentId = environmentId;
            return newTimeline;
        }

        public Timeline SetProperty(string name, string value, bool isPublic)
        {
            return SetProperty(TimelineProperty.Create(name, value, isPublic));
        }

        /// <summary>
        /// Drops the stored property found under the same name, compared by reference, then appends
        /// the new one. The property is therefore added or replaced as a whole.
        /// </summary>
        public Timeline SetProperty(TimelineProperty property)
        {
            var existingProperty = Properties.GetValueOrDefault(property.Name);

            var newTimeline = Clone();
            newTimeline.Properties = CreatePropertyDict(Properties.Values.Where(p => p != existingProperty).Append(property));
            return newTimeline;
        }

        /// <summary>
        /// Replaces the entire property set and does not merge. Null with an empty current set
        /// returns this. Null with existing properties clears them to NoProperties.
        /// </summary>
        public Timeline SetProperties(TimelineProperty[] properties)
        {
            if (properties == null && !Properties.Any())
                return this;

            var newTimeline = Clone();
            newTimeline.Properties = CreatePropertyDict(properties);
            return newTimeline;
        }

        /// <summary>
        /// Returns the same instance when no property has that name.
        /// </summary>
        public Timeline DeleteProperty(string name)
        {
            var property = Properties.GetValueOrDefault(name);
            if (property == null)
                return this;

            var newTimeline = Clone();
            newTimeline.Properties = CreatePropertyDict(newTimeline.Properties.Values.Where(p => p != property));
            return newTimeline;
        }

        /// <summary>
        /// The private committed range starts the timeline only when the private log does not
        /// continue from another log. Otherwise the public log's start is used, which is null when
        /// the public log has no committed range.
        /// </summary>
        public RandomSequence GetFirstChangeId()
        {
            if (PrivateChangeLog != null && PrivateChangeLog.ContinuesFrom == null && PrivateChangeLog.CommitedRange != null)
                return PrivateChangeLog.CommitedRange.From;

            return PublicChangeLog.CommitedRange?.From;
        }

        /// <summary>
        /// Takes the private range end when present and falls back to the public one. Unlike
        /// GetFirstChangeId, ContinuesFrom is not checked here.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            var id = PrivateChangeLog?.CommitedRange?.To;

            if (id == null)
                id = PublicChangeLog.CommitedRange?.To;

            return id;
        }

        public Timeline SetDeviceUpdateState(DeviceUpdateState deviceUpdateState)
        {
            var newTimeline = Clone();
            newTimeline.DeviceUpdateState = deviceUpdateState;
            return newTimeline;
        }

        /// <summary>
        /// Prefers the given environment's display name and falls back to the device name recorded
        /// in LastUpdate. LastUpdate is dereferenced, so it must not be null.
        /// </summary>
        public string GetDeviceDisplayName(TimelineEnvironment timelineEnvironment)
        {
            var deviceName = timelineEnvironment?.GetDisplayName() ?? LastUpdate.Environment?.DeviceName;
            return deviceName;
        }

        public string GetDeviceOperatingSystemName(TimelineEnvironment timelineEnvironment)
        {
            // Same fallback as the device name: the given environment's OS name first, then the
            // one recorded at the last update.
            var osName = timelineEnvironment?.Environment?.OperatingSystemName ?? LastUpdate.Environment?.OperatingSystemName;
            return osName;
        }

        public string GetDisplayName()
        {
            // Fallback order is the explicit Name, then the display name registered for the schema
            // type, then the raw schema type name.
            return Name ?? ChangeLogSchemas.GetDisplayName(Schema.Type.Name) ?? Schema.Type.Name;
        }

        public static ReadOnlyDictionary<string, TimelineProperty> CreatePropertyDict(IEnumerable<TimelineProperty> properties)
        {
            // Keys each property by its Name with StringComparer.OrdinalIgnoreCase, so names that
            // differ only in case refer to the same entry. A null input gives NoProperties.
            return properties == null ? NoProperties : new ReadOnlyDictionary<string, TimelineProperty>(properties.Select(p => new KeyValuePair<string, TimelineProperty>(p.Name, p)), StringComparer.OrdinalIgnoreCase);
        }
    }
}
