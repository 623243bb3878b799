alter table {tablePrefix}CommonGroup add column UpperKey text;
alter table {tablePrefix}CommonGroupList add column UpperKey text;
