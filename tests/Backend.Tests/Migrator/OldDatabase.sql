-- A small old client database (SQL Server Compact layout) as a SQLite file for the migrator's
-- stand-in engine: sqlite3 CyveTor.sdf < OldDatabase.sql
-- Column types follow the old engine's, so the values read back with the same .NET types.

CREATE TABLE DatabaseSetting (Id int PRIMARY KEY, JsonValue ntext, CreationTimeUtc datetime);
INSERT INTO DatabaseSetting VALUES (1, '{"DatabaseId":"3f6d1c2a-8b41-4c1e-9a57-0d2c5e7b9a10","InstanceName":"Old laptop","IsDefaultInstanceName":true}', '2019-01-10 08:00:00');
INSERT INTO DatabaseSetting VALUES (2, '{"DatabaseId":"3f6d1c2a-8b41-4c1e-9a57-0d2c5e7b9a10","InstanceName":"Office PC","IsDefaultInstanceName":false}', '2020-01-02 10:00:00');

-- Timelines: type, display name, display order (GroupID), generic type, source type (ShelfID),
-- source address, update interval and plug-in settings (Preset).
CREATE TABLE TimelineItem (ID int PRIMARY KEY, TimelineName nvarchar(256), Name nvarchar(256), GroupID int, ShelfID nvarchar(256), PresetID int, CreatedUtc datetime);
CREATE TABLE EntryGroupItem (EntryGroupItemID int PRIMARY KEY, EntryGroupItemName nvarchar(256), ParentEntryGroupItemID int, DisplayName nvarchar(256));
CREATE TABLE Shelf (ID nvarchar(256) PRIMARY KEY, ShelfName nvarchar(256));
CREATE TABLE Preset (PresetID int PRIMARY KEY, MaximumPeriod int, Description ntext);
INSERT INTO TimelineItem VALUES (1, 'CyveTor/Tags', 'My tags', 1, 'UsersTimeline', 1, '2019-05-01 08:00:00');
INSERT INTO TimelineItem VALUES (2, 'CyveTor/GoogleCalendar', 'Work calendar', 2, 'CyveTor/GoogleCalendar', 2, '2019-06-01 08:00:00');
INSERT INTO EntryGroupItem VALUES (1, 'CyveTor/Generic/GroupList', 0, 'Tags');
INSERT INTO EntryGroupItem VALUES (2, 'CyveTor/Generic/Group', 0, 'Calendar');
INSERT INTO Shelf VALUES ('UsersTimeline', '');
INSERT INTO Shelf VALUES ('CyveTor/GoogleCalendar', 'https://calendar.example.org');
INSERT INTO Preset VALUES (1, 0, NULL);
INSERT INTO Preset VALUES (2, 15, '<?xml version="1.0"?><GoogleCalendarTextData><GroupColor>4359668</GroupColor><TimelineKey>google/jane@example.org</TimelineKey><CalendarsToShow><string>primary</string><string>holidays</string></CalendarsToShow></GoogleCalendarTextData>');

CREATE TABLE Folder (Id int PRIMARY KEY, Name nvarchar(256), Color int, [Key] nvarchar(256), TimelineId int);
INSERT INTO Folder VALUES (1, 'Clients', 255, 'Clients', 1);
INSERT INTO Folder VALUES (2, 'Projects', 65280, 'Projects', 1);

-- Groups: name (Text), color (DownloadIcon), 16 and 32 pixel icons (Icon, Color), folder
-- (ParentId), text data (ElementId), key (ParentGuid), delete when not used (IsTitle), skip color (IsBrowser).
CREATE TABLE [Group] (Id int PRIMARY KEY, Text nvarchar(256), DownloadIcon int, Icon image, Color image, ParentId int, ElementId ntext, ParentGuid nvarchar(256), IsTitle bit, IsBrowser bit);
INSERT INTO [Group] VALUES (1, 'Acme', 16711680, NULL, NULL, 1, NULL, 'Acme', 0, 0);
INSERT INTO [Group] VALUES (2, 'Globex', 255, NULL, NULL, 1, NULL, 'Globex', 0, 0);
INSERT INTO [Group] VALUES (3, 'Website redesign', 65280, NULL, NULL, 2, NULL, 'Website redesign', 0, 1);

-- Group lists: a BaseGroupLink row per list (delete when not used, color) and its groups through
-- GroupLinkA1/GroupLinkA2.
CREATE TABLE BaseGroupLink (Id int PRIMARY KEY, Text bit, GroupId int, BaseId int);
CREATE TABLE GroupLinkA1 (Id int PRIMARY KEY, GroupId int);
CREATE TABLE GroupLinkA2 (Id int, GroupLinkA1Id int);
INSERT INTO BaseGroupLink VALUES (10, 0, 10, NULL);
INSERT INTO BaseGroupLink VALUES (11, 0, 11, NULL);
INSERT INTO BaseGroupLink VALUES (12, 0, 12, NULL);
INSERT INTO GroupLinkA1 VALUES (10, 10);
INSERT INTO GroupLinkA1 VALUES (11, 11);
INSERT INTO GroupLinkA2 VALUES (1, 10);
INSERT INTO GroupLinkA2 VALUES (3, 10);
INSERT INTO GroupLinkA2 VALUES (2, 11);

-- Activities keep each time local and UTC.
CREATE TABLE Activity (Id int PRIMARY KEY, Text nvarchar(256), GroupId int, GroupListId int, StartLocal datetime, StartUtc datetime, EndLocal datetime, EndUtc datetime, Notes ntext, TimelineId int);
INSERT INTO Activity VALUES (1, NULL, NULL, 10, '2020-03-02 09:00:00', '2020-03-02 08:00:00', '2020-03-02 10:30:00', '2020-03-02 09:30:00', 'Kick-off meeting', 1);
INSERT INTO Activity VALUES (2, NULL, NULL, 10, '2020-03-02 11:00:00', '2020-03-02 10:00:00', '2020-03-02 12:00:00', '2020-03-02 11:00:00', NULL, 1);
INSERT INTO Activity VALUES (3, NULL, NULL, 11, '2020-03-03 09:00:00', '2020-03-03 08:00:00', '2020-03-03 17:00:00', '2020-03-03 16:00:00', 'Support', 1);
INSERT INTO Activity VALUES (4, NULL, NULL, 12, '2020-03-04 09:00:00', '2020-03-04 08:00:00', '2020-03-04 09:30:00', '2020-03-04 08:30:00', 'No tags', 1);

CREATE TABLE setting (id int PRIMARY KEY, [key] nvarchar(256), value ntext);
INSERT INTO setting VALUES (1, 'pinned_tags', '{"PinnedTags":[{"Groups":["Acme","Website redesign"],"IsBillable":true,"Notes":"Design work","PinIndex":0}]}');
INSERT INTO setting VALUES (2, 'last_active_tag_controller', '{"ControllerName":"Stopwatch"}');
INSERT INTO setting VALUES (3, 'last_stopwatch_tag', '{"LastTags":["Acme"],"LastNotes":"Call"}');
INSERT INTO setting VALUES (4, 'last_timer_durations', '{"LastTimerDurationList":[{"Key":"short","Value":"00:25:00"}]}');
INSERT INTO setting VALUES (5, 'last_pomodoro_tag', '{"LastWorkTags":["Globex"],"LastWorkNotes":"Focus","LastBreakTags":["Break"],"LastBreakNotes":null}');
INSERT INTO setting VALUES (6, 'recent_searches', '{"Searches":[{"SearchText":"Acme","TimelineId":1},{"SearchText":"gone","TimelineId":99}]}');
INSERT INTO setting VALUES (7, 'quickbooks_export_settings', '{"JobItem":"Customer:Job","JobText":"Acme","EmployeeItem":"Employee","EmployeeText":"Jane","ServiceItemItem":"Service","ServiceItemText":"Consulting","IsItemUnderJob":true,"PayrollItemItem":"Payroll","PayrollItemText":"Hourly","NotesItem":"Notes","NotesText":"Tags","BillableItem":"Billable","Billable":1}');

-- The old engine's catalog of identity sequences, read as [sys].[identity_sequences].
CREATE TABLE identity_sequences (name nvarchar(256), sequence_number int);
INSERT INTO identity_sequences VALUES ('LastActiveTagId', 42);

CREATE TABLE StatisticsGroup (StatisticsGroupId int PRIMARY KEY, Name nvarchar(256), DisplayOrder int, StatisticsGroupType int, GraphType int, GroupBy int, UpdatedTimestamp int, TimelineId int);
CREATE TABLE Statistics (StatisticsId int PRIMARY KEY, Name nvarchar(256), Color int, IsVisible bit, StatisticsType nvarchar(256), StatisticsGroupId int, TimelineId int);
CREATE TABLE GroupStatistics (GroupStatisticsId int PRIMARY KEY, Operator nvarchar(16));
CREATE TABLE GroupStatisticsGroup (StatisticsGroupId int PRIMARY KEY, GroupStatisticsId int, GroupId int, FolderId int);
CREATE TABLE TopStatistics (TopStatisticsId int PRIMARY KEY, TopCount int, TopType nvarchar(256), FolderId int);
INSERT INTO StatisticsGroup VALUES (1, 'Weekly', 1, 0, 1, 2, 0, 1);
INSERT INTO Statistics VALUES (1, 'Acme and projects', 16711680, 1, 'Total', 1, 1);
INSERT INTO Statistics VALUES (2, 'Top clients', 255, 1, 'Top', 1, 1);
INSERT INTO Statistics VALUES (3, 'Everything', 0, 0, 'Total', 1, NULL);
INSERT INTO Statistics VALUES (4, 'Top of a removed timeline', 0, 1, 'Top', 1, 99);
INSERT INTO GroupStatistics VALUES (1, 'Or');
INSERT INTO GroupStatisticsGroup VALUES (1, 1, 1, NULL);
INSERT INTO GroupStatisticsGroup VALUES (2, 1, NULL, 2);
-- The top type names are hidden strings; the migrator reads them as '#StringResource<id>'.
INSERT INTO TopStatistics VALUES (2, 5, '#StringResource1917', 1);
INSERT INTO TopStatistics VALUES (4, 3, '#StringResource1917', NULL);

CREATE TABLE TimeSheetDocuments (Id int PRIMARY KEY, TimeSheetInstance ntext);
INSERT INTO TimeSheetDocuments VALUES (1, '{"DateRangeViewSave":{"DateRangeType":3,"From":1,"To":7},"TotalByViewSave":1,"ColumnsViewSave":{"IncludeComments":true,"HideZeroResultColumns":true,"ColumnTypes":[1,2]},"TimelineSelectViewSave":{"SelectedTimelines":["1","1;team-timeline","2","77"]},"RoundViewSave":{"EnableRounding":true,"RoundingPrecision":15,"RoundingOption":1,"NeverRoundToZero":true},"Filter":"Acme","UseTimeFormat":true,"Name":"Monthly report","NameTranslationKey":null}');

CREATE TABLE TagShortcutDocuments (Id int PRIMARY KEY, TagShortcutInstance ntext);
INSERT INTO TagShortcutDocuments VALUES (1, '{"TagGroups":["Acme","Support"],"Notes":"Hotline","Key":"a"}');

-- Server passwords are protected by the client (here: no entropy, password "secret").
CREATE TABLE Servers (ServerId int PRIMARY KEY, Url nvarchar(256), Username nvarchar(256), Password nvarchar(256), SyncTagsFromServer bit, ApproveServerTags int, AccountType int);
INSERT INTO Servers VALUES (1, 'https://server.example.org', 'jane', 'ABEiM0RVZneImaq7zN3u/z9KszusLYI+O0Fz72y0ahI=', 1, 0, 0);

CREATE TABLE TagSourceDocuments (DocumentId int PRIMARY KEY, TagSourceInstance ntext);
INSERT INTO TagSourceDocuments VALUES (7, '{"ServiceProviderId":"serverTags","Name":"Server tags","StartingTags":["Acme"],"IsApprovedTagSource":true,"SerializedSettings":"{\"ServerId\":1}"}');
INSERT INTO TagSourceDocuments VALUES (8, '{"ServiceProviderId":"csvFile","Name":"Clients list","StartingTags":[],"IsApprovedTagSource":false,"SerializedSettings":"{\"Path\":\"clients.csv\"}"}');

CREATE TABLE TagSourceInstanceCachedDocuments2 (TagSourceInstanceId int PRIMARY KEY, Data ntext);
INSERT INTO TagSourceInstanceCachedDocuments2 VALUES (7, '{"Tags":[{"Tags":["Acme","Support"],"Notes":"Hotline"}],"Timestamp":"2020-01-05T10:00:00Z"}');
