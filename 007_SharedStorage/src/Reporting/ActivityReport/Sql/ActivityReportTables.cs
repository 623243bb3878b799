using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTables
    {
        /// <summary>
        /// Group lists (tag combinations) keep their times in tables of their own, "TagListBy…",
        /// addressed with this value in place of a report group type.
        /// </summary>
        public const byte GroupListTimeType = 100;

        public static DbTable ActivityTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Activity", new[]
            {
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<int>("ActivityId"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<int?>("GroupId"),
                DbColumn.Create<int?>("CommonGroupId"),
                DbColumn.Create<int?>("GroupListId"),
                DbColumn.Create<int?>("CommonGroupListId"),
                DbColumn.Create<bool?>("IsActive"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<DateTime>("StartLocalTime"),
                DbColumn.Create<DateTime>("StartUtcTime"),
                DbColumn.Create<DateTime>("EndLocalTime"),
                DbColumn.Create<DateTime>("EndUtcTime"),
                DbColumn.Create<string>("Notes"),
                DbColumn.Create<int?>("RelatedActivityId"),
                DbColumn.Create<string>("SourceId"),
                DbColumn.Create<int>("CurrentChangeSequence"),
                DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other")
            });
        }

        public static string GetActivityTimeTableName(string tablePrefix)
        {
            return $"{tablePrefix}ActivityByHour";
        }

        public static DbTable ActivityTimeTable(string tablePrefix)
        {
            return DbTable.Create(GetActivityTimeTableName(tablePrefix), new[]
            {
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<DateTime>("Hour"),
                DbColumn.Create<int>("ActivityId")
            });
        }

        /// <summary>
        /// CommonId is left to the database.
        /// </summary>
        public static DbTable CommonGroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroup", new[]
            {
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("GroupType"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<string>("UpperKey")
            });
        }

        public static DbTable CommonGroupListTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroupList", new[]
            {
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<string>("UpperKey")
            });
        }

        public static DbTable GroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Group", new[]
            {
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<int>("GroupId"),
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<bool>("SkipColor"),
                DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"),
                DbColumn.Create<int?>("FolderId"),
                DbColumn.Create<string>("GroupType"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<string>("SourceId"),
                DbColumn.Create<int>("CurrentChangeSequence"),
                DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other")
            });
        }

        public static string GetGroupTimeTableName(string tablePrefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            var typeName = reportGroupType == GroupListTimeType ? "TagList" : ((ReportGroupType)reportGroupType).ToString();
            return $"{tablePrefix}{typeName}By{timeGrouping}";
        }

        public static DbTable GroupTimeTable(string tablePrefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            var columns = timeTableRule.ContainsDayOfWeekColumn
                ? new[] { DbColumn.Create<int>("ReportId"), DbColumn.Create<DateTime>("Hour"), DbColumn.Create<int>("DayOfWeek"), DbColumn.Create<int>("CommonId"), DbColumn.Create<int>("TotalSeconds") }
                : new[] { DbColumn.Create<int>("ReportId"), DbColumn.Create<DateTime>("Hour"), DbColumn.Create<int>("CommonId"), DbColumn.Create<int>("TotalSeconds") };
            return DbTable.Create(GetGroupTimeTableName(tablePrefix, timeTableRule.TimeGrouping, reportGroupType), columns);
        }
    }
}
