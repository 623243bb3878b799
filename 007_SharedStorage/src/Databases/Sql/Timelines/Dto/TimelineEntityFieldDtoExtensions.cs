/*
 * Converts a field DTO read from SQL into a change-log entity field, keeping its name and
 * referenced type name.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineEntityFieldDtoExtensions
	{
		public static ChangeLogEntityField CreateTimelineEntityField(this TimelineEntityFieldDto dto)
		{
			// A null DTO yields null rather than throwing.
			if (dto == null)
			{
				return null;
			}

			return new ChangeLogEntityField(dto.Name, dto.ReferencedEntityTypeName);
		}
	}
}
