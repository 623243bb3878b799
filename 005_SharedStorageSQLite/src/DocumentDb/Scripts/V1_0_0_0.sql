create table Document (
    Id nvarchar(450) not null,
    DocumentType nvarchar(450) not null,
    Owner nvarchar(450) null,
    Timestamp nvarchar(100) null,
    Content text null,
    primary key (DocumentType, Id)
);
