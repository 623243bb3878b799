drop table if exists {tablePrefix}Timeline;
drop table if exists {tablePrefix}Folder;
drop table if exists {tablePrefix}Group;
drop table if exists {tablePrefix}GroupList;
drop table if exists {tablePrefix}GroupListItem;
