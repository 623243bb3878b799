/*
 * Maps a stored timeline history DTO onto a diagnostics history entry by copying its seven values
 * in constructor order; a null DTO yields null.
 */
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineHistoryEntryDtoExtensions
	{
		public static TimelineHistoryEntry CreateTimelineHistoryEntry(this TimelineHistoryEntryDto dto)
		{
			if (dto == null)
			{
				return null;
			}

			return new TimelineHistoryEntry(
				dto.TimelineHistoryEntryId,
				dto.TimelineKey,
				dto.TimelinePublishKey,
				dto.EventType,
				dto.EventDetails,
				dto.Environment,
				dto.CreatedUtcTime);
		}
	}
}
