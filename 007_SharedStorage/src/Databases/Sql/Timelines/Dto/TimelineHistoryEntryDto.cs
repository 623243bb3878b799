using System;
using System.Dynamic;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineHistoryEntryDto
    {
        public int TimelineHistoryEntryId { get; set; }

        public string TimelineKey { get; set; }

        public string TimelinePublishKey { get; set; }

        public string EventType { get; set; }

        public ExpandoObject EventDetails { get; set; }

        public SystemEnvironment Environment { get; set; }

        public DateTime CreatedUtcTime { get; set; }

        public string Timestamp { get; set; }
    }
}
