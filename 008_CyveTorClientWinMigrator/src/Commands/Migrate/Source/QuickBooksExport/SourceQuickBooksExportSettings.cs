/*
 * Field mapping for a QuickBooks export that stores job, employee, service item, payroll item and
 * notes as Item/Text string pairs; billable has BillableItem plus an integer Billable instead of a
 * text value.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport
{
    public class SourceQuickBooksExportSettings
    {
		public string JobItem { get; set; }
		public string JobText { get; set; }
		public string EmployeeItem { get; set; }
		public string EmployeeText { get; set; }
		public string ServiceItemItem { get; set; }
		public string ServiceItemText { get; set; }
		public bool IsItemUnderJob { get; set; }
		public string PayrollItemItem { get; set; }
		public string PayrollItemText { get; set; }
		public string NotesItem { get; set; }
		public string NotesText { get; set; }
		public string BillableItem { get; set; }
		public int Billable { get; set; }
	}
}
