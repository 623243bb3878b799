/*
 * Holds the parameters of a tag report and the shape of its result. The parameters are a date
 * range, day-of-week and hour-of-day filters, starting tags, a total grouping, a label filter and
 * shared query options. The result carries column headers, grouped rows and a jagged array of
 * second totals.
 */
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using System;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
    public class GetTagsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public GetTagsQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, string startTags,
            TagReportTotalBy totalBy, TagLabelFilter tagLabelFilter, CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;

            StartTags = startTags;

            TotalBy = totalBy;
            ReportQuery = reportQuery;
            TagLabelFilter = tagLabelFilter;

            // The hour and day checks run only after every property is assigned, so they see the
            // values just passed in.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }

        public Date FromDate { get; }
        public Date ToDate { get; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }

        public string StartTags { get; }

        public TagReportTotalBy TotalBy { get; }

        public CommonReportQuery ReportQuery { get; }
        public TagLabelFilter TagLabelFilter { get; }
    }

    public class TagReportResult
    {
        public TagReportResult()
        {
        }

        /// <summary>
        /// Columns is typed object[], so header values are not limited to strings.
        /// </summary>
        public object[] Columns { get; set; }

        public ActivityReportCommonGroupList[] Rows { get; set; }

        public long[][] TotalSeconds { get; set; }
    }
}
