namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineEntityTypeDto
    {
        public string Name { get; set; }

        public string KeyFieldName { get; set; }

        public TimelineEntityFieldDto[] Fields { get; set; }
    }
}
