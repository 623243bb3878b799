drop table if exists {tablePrefix}GroupTimeByHour;
drop table if exists {tablePrefix}GroupTimeByDay;
