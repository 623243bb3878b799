alter table {tablePrefix}Group add column GroupType text;
