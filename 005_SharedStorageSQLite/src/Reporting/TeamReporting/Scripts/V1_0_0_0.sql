create table {tablePrefix}Team (TeamId integer not null primary key, Name text, UpdatedUtcTime datetime, Timestamp text, Other text);
create table {tablePrefix}TeamMember (TeamId integer not null, UserId integer not null, DeviceDisplayName text);
