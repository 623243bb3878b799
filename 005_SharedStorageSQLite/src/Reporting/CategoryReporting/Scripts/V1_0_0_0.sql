create table {tablePrefix}Category (CategoryId integer not null primary key, Name text, UpdatedUtcTime datetime, Timestamp text, Other text);
create table {tablePrefix}CategoryGroup (CategoryGroupId text not null primary key, ReportGroupType tinyint, GroupKeyHash text, SchemaName text, GroupKey text, CategoryId integer, UpdatedUtcTime datetime, Timestamp text, Other text);
