using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    /// <summary>
    /// Stored timeline, document type "Timeline"; change logs are stored apart and referred to by
    /// key.
    /// </summary>
    public class TimelineDto
    {
        public string TimelineKey { get; set; }
        public string SingleInstanceKey { get; set; }
        public string PublishKey { get; set; }
        public string EnvironmentId { get; set; }
        public int OwnerId { get; set; }
        public string Name { get; set; }
        public TimelineSchemaTypeDto SchemaType { get; set; }
        public TimelineEntityTypeDto[] EntityTypes { get; set; }
        public string PublicChangeLogKey { get; set; }
        public string PrivateChangeLogKey { get; set; }
        public string[] UndoChangeLogKeys { get; set; }
        public Dictionary<string, DateTime> UndoChangeLogUnusedUtcTimes { get; set; }
        public DeviceUpdateState DeviceUpdateState { get; set; }
        public TimelineUpdateProtocol? UpdateProtocol { get; set; }
        public TimelineLastUpdateDto LastUpdate { get; set; }
        public TimelineProperty[] Properties { get; set; }
        public string Timestamp { get; set; }

        public static TimelineDto CreateFrom(Timeline timeline)
        {
            return new TimelineDto
            {
                TimelineKey = timeline.TimelineKey,
                SingleInstanceKey = timeline.SingleInstanceKey,
                PublishKey = timeline.PublishKey,
                EnvironmentId = timeline.EnvironmentId,
                OwnerId = timeline.OwnerId,
                Name = timeline.Name,
                SchemaType = CreateSchemaTypeDto(timeline.Schema.Type),
                EntityTypes = timeline.Schema.EntityTypes.Values.Select(et => new TimelineEntityTypeDto
                {
                    Name = et.Name,
                    KeyFieldName = et.KeyFieldName,
                    Fields = et.Fields.Values.Select(f => new TimelineEntityFieldDto { Name = f.Name, ReferencedEntityTypeName = f.ReferencedEntityTypeName }).ToArray()
                }).ToArray(),
                PublicChangeLogKey = timeline.PublicChangeLogKey,
                PrivateChangeLogKey = timeline.PrivateChangeLogKey,
                UndoChangeLogKeys = timeline.UndoChangeLogs.Select(cl => cl.ChangeLogKey).ToArray(),
                UndoChangeLogUnusedUtcTimes = timeline.UndoChangeLogUnusedUtcTimes.ToDictionary(kv => kv.Key, kv => kv.Value),
                DeviceUpdateState = timeline.DeviceUpdateState,
                UpdateProtocol = timeline.UpdateProtocol,
                LastUpdate = timeline.LastUpdate == null ? null : new TimelineLastUpdateDto { Environment = timeline.LastUpdate.Environment, UpdatedUtcTime = timeline.LastUpdate.UpdatedUtcTime },
                Properties = timeline.Properties.Values.ToArray(),
                Timestamp = timeline.Timestamp?.Format()
            };
        }

        private static TimelineSchemaTypeDto CreateSchemaTypeDto(ChangeLogSchemaType type)
        {
            return type == null ? null : new TimelineSchemaTypeDto { BaseType = CreateSchemaTypeDto(type.BaseType), Name = type.Name, Version = type.Version.ToString() };
        }

        /// <summary>
        /// changeLogs must hold every change log the timeline refers to.
        /// </summary>
        public Timeline CreateTimeline(IDictionary<string, ChangeLog> changeLogs)
        {
            var schema = new ChangeLogSchema(SchemaType.CreateSchemaType(),
                EntityTypes.Select(et => new ChangeLogEntityType(et.Name, et.KeyFieldName, et.Fields.Select(f => f.CreateTimelineEntityField()))));
            return Timeline.CreateFromValues(
                TimelineKey,
                PublishKey,
                SingleInstanceKey,
                EnvironmentId,
                OwnerId,
                Name,
                schema,
                changeLogs[PublicChangeLogKey],
                PrivateChangeLogKey == null ? null : changeLogs[PrivateChangeLogKey],
                (UndoChangeLogKeys ?? new string[0]).Select(k => changeLogs[k]).ToArray(),
                (UndoChangeLogUnusedUtcTimes ?? new Dictionary<string, DateTime>()).ToReadOnlyDictionary(),
                DeviceUpdateState,
                UpdateProtocol,
                LastUpdate.CreatTimelineLastUpdate(),
                Timeline.CreatePropertyDict(Properties),
                RandomSequence.Parse(Timestamp));
        }

        public IEnumerable<string> GetChangeLogKeys()
        {
            return new[] { PublicChangeLogKey, PrivateChangeLogKey }.Concat(UndoChangeLogKeys ?? new string[0]).Where(k => k != null);
        }
    }
}
