/*
 * Settable record of one recent group list of a report: report id, list id, name, notes and change
 * sequence, set by its only constructor.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class RecentGroupListDbView
    {
        public RecentGroupListDbView(int reportId, int groupListId, string name, string notes, int changeSequence)
        {
            ReportId = reportId;
            GroupListId = groupListId;
            Name = name;
            Notes = notes;
            ChangeSequence = changeSequence;
        }

        public int ReportId { get; set; }

        public int GroupListId { get; set; }

        public string Name { get; set; }

        public string Notes { get; set; }

        public int ChangeSequence { get; set; }
    }
}
