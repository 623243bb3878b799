using CyveTor.Storage;

namespace Shared.Storage.QuickBooksSettings
{
    /// <summary>
    /// The QuickBooks export field mapping in Item/Text pairs, stored as a single document.
    /// </summary>
    public class QuickBooksSettings
    {
        // ctor for serialization support
        public QuickBooksSettings() { }

        public RandomSequence Timestamp { get; set; }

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
