create index if not exists IX_Document_Owner on Document (DocumentType, Owner);
