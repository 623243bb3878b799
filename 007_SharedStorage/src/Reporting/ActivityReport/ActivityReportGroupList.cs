/*
 * Plain settable record for one report group list: its id, group type number, key and display
 * name.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroupList
    {
        public ActivityReportGroupList()
        {
        }

        public int GroupListId { get; set; }

        public int ReportGroupType { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }
    }
}
