using System;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineLastUpdateDto
    {
        public SystemEnvironment Environment { get; set; }

        public DateTime UpdatedUtcTime { get; set; }
    }
}
