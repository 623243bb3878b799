create table if not exists {TableName} (EntityId integer not null primary key, CurrentChangeSequence integer not null, CurrentChangeType integer not null);
