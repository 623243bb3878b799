/*
 * Turns a last-update DTO into a timeline last-update holding its environment and UTC update time;
 * null in gives null out.
 */
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineLastUpdateDtoExtensions
	{
		public static TimelineLastUpdate CreatTimelineLastUpdate(this TimelineLastUpdateDto dto)
		{
			if (dto == null)
			{
				return null;
			}

			return new TimelineLastUpdate(dto.Environment, dto.UpdatedUtcTime);
		}
	}
}
