create index {tablePrefix}Activity_StartLocalTime on {tablePrefix}Activity (ReportId, StartLocalTime);
