create table Registry (
    RegistryKey nvarchar(450) not null primary key,
    Value text null,
    Timestamp nvarchar(100) not null,
    UpdatedUtcTime datetime not null
);
