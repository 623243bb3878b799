using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    /// <summary>
    /// Stored state of a change log, document type "ChangeLog"; ContentSize is how many
    /// sequences one content row may span.
    /// </summary>
    public class ChangeLogDto
    {
        public string ChangeLogKey { get; set; }

        public RandomSequenceRangeDto CommitedRange { get; set; }

        public string ContinuesFrom { get; set; }

        public int EntityId { get; set; }

        public string ChangeLogLockKey { get; set; }

        public int ContentSize { get; set; }

        public string Timestamp { get; set; }

        public static ChangeLogDto CreateFrom(SqlChangeLog sqlChangeLog)
        {
            var changeLog = sqlChangeLog.ChangeLog;
            return new ChangeLogDto
            {
                ChangeLogKey = changeLog.ChangeLogKey,
                CommitedRange = changeLog.CommitedRange == null
                    ? null
                    : new RandomSequenceRangeDto { From = changeLog.CommitedRange.From.Format(), To = changeLog.CommitedRange.To.Format() },
                ContinuesFrom = changeLog.ContinuesFrom?.Format(),
                EntityId = changeLog.EntityId,
                ChangeLogLockKey = changeLog.ChangeLogLockKey,
                ContentSize = sqlChangeLog.ContentSize,
                Timestamp = changeLog.Timestamp?.Format()
            };
        }
    }

    public static class ChangeLogDtoExtensions
    {
        public static SqlChangeLog CreateChangeLog(this ChangeLogDto dto)
        {
            if (dto == null)
            {
                return null;
            }

            return new SqlChangeLog(
                ChangeLog.CreateFromValues(dto.ChangeLogKey, dto.CommitedRange.CreateRandomSequenceRange(), RandomSequence.Parse(dto.ContinuesFrom),
                    dto.EntityId, dto.ChangeLogLockKey, RandomSequence.Parse(dto.Timestamp)),
                dto.ContentSize);
        }
    }
}
