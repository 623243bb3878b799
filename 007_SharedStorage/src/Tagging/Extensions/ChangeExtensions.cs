using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging.Extensions
{
	public static class ChangeExtensions
	{
		/// <summary>
		/// One change per entity, under the id of its last change: a create stays a create of the
		/// last values, a create later deleted goes away, updates keep the first old values.
		/// </summary>
		public static IEnumerable<Change> Squash(this IEnumerable<Change> changes)
		{
			return changes
				.GroupBy(c => new { c.EntityType, c.EntityId })
				.Select(g =>
				{
					var first = g.First();
					var last = g.Last();
					if (ReferenceEquals(first, last) || last.ChangeType == ChangeType.Delete && first.ChangeType != ChangeType.Create)
						return last;
					if (first.ChangeType == ChangeType.Create)
						return last.ChangeType == ChangeType.Delete ? null : Change.CreateNew(last.ChangeId, last.EntityType, last.EntityId, last.NewValues);
					return last.WithValues(last.NewValues, first.OldValues);
				})
				.Where(c => c != null)
				.OrderBy(c => c.ChangeId.Sequence);
		}
	}
}
