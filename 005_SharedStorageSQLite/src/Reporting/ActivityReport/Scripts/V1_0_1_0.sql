create index if not exists {tablePrefix}Activity_GroupId on {tablePrefix}Activity (ReportId, GroupId);
