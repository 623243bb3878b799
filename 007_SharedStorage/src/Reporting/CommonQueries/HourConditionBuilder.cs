using System;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CommonQueries
{
	public static class HourConditionBuilder
	{
		/// <summary>
		/// "Hour between" each pair of parameters, joined by "or"; addWhere puts "where" in front.
		/// </summary>
		public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] hourRanges, bool addWhere)
		{
			var conditions = string.Join(" or ", hourRanges.Select(r => $"(Hour between @{r.Item1.Name} and @{r.Item2.Name})"));
			return addWhere ? $"where ({conditions})" : conditions;
		}
	}
}
