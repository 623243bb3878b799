/*
 * Moves a report's group time rows from an old common group id and group type to new ones, and
 * applies an activity update's group time deltas. Both work through the caller's transaction.
 */
using Shared.Storage.Databases;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
	public partial class SqlActivityReportDatabase : IActivityReportDatabase
	{
		/// <summary>
		/// For each time table rule, rows are copied to the new id and type before the old rows are
		/// deleted. Reversing the two steps would delete the rows before they could be copied.
		/// </summary>
		async Task CopyGroupTimesAsync(IDatabaseTransaction transaction, int reportId, int oldCommonGroupId, int newCommonGroupId, byte oldGroupType, byte newGroupType, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var rules = ActivityReportTimeTableRules.All;
			for (var i = 0; i < rules.Length; i++)
			{
				var timeTableRule = rules[i];
				cancellationToken.ThrowIfCancellationRequested();
				await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CopyGroupTimesSql(timeTableRule, oldGroupType, newGroupType),
					new[] {
						DbQueryParameter.Create("ReportId", reportId),
						DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
						DbQueryParameter.Create("NewCommonId", newCommonGroupId),
					},
					cancellationToken).ConfigureAwait(false);
				// Checked again between the copy and the delete of the same rule.
				cancellationToken.ThrowIfCancellationRequested();
				await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, oldGroupType),
					new[] {
						DbQueryParameter.Create("ReportId", reportId),
						DbQueryParameter.Create("CommonId", oldCommonGroupId),
					},
					cancellationToken).ConfigureAwait(false);
			}
		}

		async Task UpdateActivityGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
		{
			// The lambda resolves keys to common group ids through the same transaction and token
			// as the update.
			await UpdateGroupTimesAsync(transaction, reportId, update.GroupTimeDeltas,
				keys => GetCommonGroupIds(transaction, keys, cancellationToken),
				cancellationToken).ConfigureAwait(false);
		}
	}
}
