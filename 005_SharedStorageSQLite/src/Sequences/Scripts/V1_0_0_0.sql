create table Sequence (
    Name nvarchar(450) not null primary key,
    Value integer not null
);
