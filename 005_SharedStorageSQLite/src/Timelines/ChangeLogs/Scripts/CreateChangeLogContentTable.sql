create table if not exists {TableName} (ContentId integer not null primary key, Content blob not null);
