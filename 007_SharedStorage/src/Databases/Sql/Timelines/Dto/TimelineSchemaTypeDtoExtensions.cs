/*
 * Builds a change-log schema type from its DTO, recursing through the base-type chain until a null
 * base ends it.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineSchemaTypeDtoExtensions
	{
		public static ChangeLogSchemaType CreateSchemaType(this TimelineSchemaTypeDto dto)
		{
			if (dto == null)
			{
				return null;
			}

			// System.Version throws if the stored version text is not a valid version.
			return new ChangeLogSchemaType(CreateSchemaType(dto.BaseType), dto.Name, new System.Version(dto.Version));
		}
	}
}
