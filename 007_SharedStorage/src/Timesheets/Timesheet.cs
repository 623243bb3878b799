/*
 * Holds one stored timesheet report definition: its period, name, data source, grouping and
 * rounding options, along with a filter. TimesheetDatabase fills its identity fields from document
 * metadata rather than from the serialized body.
 */
using CyveTor.Storage;

namespace Shared.Storage.Timesheets
{
    public class Timesheet
    {
        // ctor for serialization support
        public Timesheet() {}

        /// <summary>
        /// Zero marks a timesheet that is not stored yet, so SaveAsync creates it; any other value
        /// makes SaveAsync update the existing document.
        /// </summary>
        public int TimesheetId { get; set; }
        /// <summary>
        /// Not serialized; it is read back from the document owner in metadata.
        /// </summary>
        public int OwnerId { get; set; }

        /// <summary>
        /// Not serialized; it is restored from the metadata timestamp after each read or write.
        /// </summary>
        public RandomSequence Timestamp { get; set; }

        public int DateRangeType { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Name { get; set; }
        public string NameTranslationKey { get; set; }
        public int UserType { get; set; }
        public int DataFrom { get; set; }
        public string DataFromIds { get; set; }
        public string SourceName { get; set; }
        public int TotalBy { get; set; }
        public string GroupBy { get; set; }
        public bool IncludeNotes { get; set; }
        public bool HideZeroResultColumns { get; set; }
        public bool UseDecimalFormat { get; set; }
        public bool EnableRounding { get; set; }
        public bool NeverRoundToZero { get; set; }
        public int RoundAccuracy { get; set; }
        public int RoundType { get; set; }
        public string Filter { get; set; }
        public bool OnlyBillable { get; set; }
    }
}
