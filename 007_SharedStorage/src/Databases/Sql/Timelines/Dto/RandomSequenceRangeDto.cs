namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class RandomSequenceRangeDto
    {
        public string From { get; set; }

        public string To { get; set; }
    }
}
