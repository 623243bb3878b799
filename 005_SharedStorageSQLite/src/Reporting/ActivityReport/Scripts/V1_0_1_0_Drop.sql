drop index if exists {tablePrefix}Activity_GroupId;
drop table if exists {tablePrefix}Activity;
drop table if exists {tablePrefix}CommonGroup;
