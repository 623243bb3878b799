create index if not exists IX_Document_UpdatedUtcTime on Document (DocumentType, UpdatedUtcTime);
