/*
 * Plain settable record for one report group: its id, group type number, key, hash of that key and
 * display name.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroup
    {
        public ActivityReportGroup()
        {
        }

        public int GroupId { get; set; }

        public int ReportGroupType { get; set; }

        public string KeyHash { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }
    }
}
