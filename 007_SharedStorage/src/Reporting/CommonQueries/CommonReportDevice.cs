/*
 * Holds a device name together with its report timelines.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportDevice
    {
        public CommonReportDevice(string deviceName, IEnumerable<CommonReportTimeline> timelines)
        {
            DeviceName = deviceName;
            // ToArray enumerates the sequence once, here, and stores the result as a fixed array.
            Timelines = timelines.ToArray();
        }

        public string DeviceName { get; private set; }
        public CommonReportTimeline[] Timelines { get; private set; }
    }
}
