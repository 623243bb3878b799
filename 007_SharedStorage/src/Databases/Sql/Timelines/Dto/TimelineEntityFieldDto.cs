namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class TimelineEntityFieldDto
    {
        public string Name { get; set; }

        public string ReferencedEntityTypeName { get; set; }
    }
}
