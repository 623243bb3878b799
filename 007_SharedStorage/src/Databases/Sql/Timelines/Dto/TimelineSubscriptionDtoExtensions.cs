/*
 * Rebuilds a timeline subscription from its stored DTO, parsing the position and timestamp text
 * into sequence values; a null DTO yields null.
 */
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineSubscriptionDtoExtensions
	{
		public static TimelineSubscription CreateTimelineSubscription(this TimelineSubscriptionDto dto)
		{
			if (dto == null)
			{
				return null;
			}

			return new TimelineSubscription(
				dto.SubscriptionKey,
				dto.SubscriptionName,
				dto.TimelineKey,
				dto.TimelinePublishKey,
				CyveTor.Storage.RandomSequence.Parse(dto.SubscriptionPosition),
				dto.UpdatedUtcTime,
				CyveTor.Storage.RandomSequence.Parse(dto.Timestamp));
		}
	}
}
