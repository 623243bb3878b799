create table {tablePrefix}User (UserId integer not null primary key, UserKey text, Username text, DisplayName text, Name text, UpdatedUtcTime datetime, Timestamp text, Other text);
