create table if not exists {TableName} (LastSequence integer not null primary key, ContentId integer not null);
