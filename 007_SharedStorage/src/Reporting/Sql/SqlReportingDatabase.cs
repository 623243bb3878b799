/*
 * Stores reports as documents in a SQL-backed document database and keeps an in-memory cache of
 * them. Each report is keyed by a computed key built from its report name and timeline publish
 * key, and is indexed by report name. Every read goes through the private GetReportsAsync, which
 * fetches only metadata first and loads full documents just for ids whose cached copy is missing
 * or older. Writes run inside a caller-owned transaction and defer cache changes and ReportSaved
 * notifications to ExecuteAfterCommit, so neither the cache nor subscribers see work that is not
 * committed. The mapping registered in the constructor keeps id, name, publish key and timestamp
 * out of the serialized body and rebuilds them from document metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
	public class SqlReportingDatabase
	{
		/// <summary>
		/// Receives (previous, current) report pairs after commit: previous is null when a report
		/// was created, and current is null when it was marked for deletion.
		/// </summary>
		private readonly IObserver<ReportSaved> _reportSavedObserver;
		/// <summary>
		/// Keyed by the report id as a string; GetReportsAsync compares its timestamps against
		/// metadata to decide what to reload.
		/// </summary>
		private readonly TimestampedDocumentWithAgeCache<SqlReport> _reportCache;
		private readonly SqlDocumentDatabase _documentDatabase;

		public SqlReportingDatabase(SqlDocumentDatabase documentDatabase, IObserver<ReportSaved> reportSavedObserver, TimestampedDocumentWithAgeCache<SqlReport> reportCache)
		{
			
			this._documentDatabase = documentDatabase;
			this._reportSavedObserver = reportSavedObserver;
			this._reportCache = reportCache;

			// Id, name, publish key and timestamp are all DoNotSerialize, so they live only in
			// metadata; each save computes the new timestamp by parsing the current one and taking
			// Next.
			_documentDatabase.Configure<ReportDto>(DocumentConfiguration.Create<ReportDto>()
																 .SetDocumentType("Report")
																 .SetId(r => r.ReportId, serialize: false)
																 .DoNotSerialize(r => r.ReportId)
																 .SetIndex(r => r.ReportName)
																 .SetComputedKey((ReportDto r) => ReportDto.GetComputedKey(r.ReportName, r.TimelinePublishKey))
																 .DoNotSerialize(r => r.ReportName)
																 .DoNotSerialize(r => r.TimelinePublishKey)
																 .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
																 .DoNotSerialize(t => t.Timestamp)
																 .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
																 .SetUpdateDocumentMetadata((r, dm) =>
																 {
																	 // The document id must be an integer string, since
																	 // int.Parse throws on anything else.
																	 r.ReportId = int.Parse(dm.Id);
																	 // Name and publish key are split back out of the
																	 // computed key because neither is stored in the
																	 // body.
																	 r.ReportName = ReportDto.GetReportNameFromComputedKey(dm.Key);
																	 r.TimelinePublishKey = ReportDto.GetTtimelinePublishKeyFromComputedKey(dm.Key);
																	 r.Timestamp = dm.Timestamp;
																	 r.UpdatedUtcTime = dm.UpdatedUtcTime;
																	 return r;
																 }));
		}

		/// <summary>
		/// Reads by the report-name index and drops reports marked for deletion;
		/// GetReportsMarkedForDeletionAsync below returns the complement of the same read.
		/// </summary>
		public async Task<SqlReport[]> GetReportsAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
		{
			var reports = await this.GetReportsByReportNameAsync(queryable, reportName, cancellationToken).ConfigureAwait(false);
			return reports.Where(r => !r.MarkedForDeletion).ToArray();
		}

		public async Task<SqlReport[]> GetReportsMarkedForDeletionAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
		{
			var reports = await this.GetReportsByReportNameAsync(queryable, reportName, cancellationToken).ConfigureAwait(false);
			return reports.Where(r => r.MarkedForDeletion).ToArray();
		}

		public async Task<SqlReport> GetReportAsync(IDatabaseQueryable queryable, string reportName, string timelinePublishKey, CancellationToken cancellationToken)
		{
			// The computed key selects a single name and publish key pair, so at most one document
			// is expected.
			var query = DocumentQuery.All.WithKeys(ReportDto.GetComputedKey(reportName, timelinePublishKey));
			var reports = await this.GetReportsAsync(queryable, query, cancellationToken).ConfigureAwait(false);
			// The matching report is fetched; if it is marked for deletion, the result is null.
			return reports.Where(r => !r.MarkedForDeletion).FirstOrDefault();
		}

		/// <summary>
		/// Creates the report on first use; otherwise it rewrites it with the new subscription key
		/// and position. The returned report is the saved document.
		/// </summary>
		public async Task<SqlReport> UpdateReportAsync(IDatabaseTransaction transaction, RandomSequence newSubscriptionPosition, DateTime newUpdatedUtcTime, string subscriptionKey, string reportName, string timelinePublishKey, string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
		{
			// The private overload does not skip reports marked for deletion, so such a report is
			// rewritten here rather than a second one being created.
			var report = await this.GetReportAsync(transaction, reportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);

			ReportDto reportDto;
			if (report == null)
			{
				reportDto = await this._documentDatabase.CreateAsync(transaction,
																	 new ReportDto
																		{
																			ReportName = reportName,
																			TimelineKey = timelineKey,
																			TimelinePublishKey = timelinePublishKey,
																			SubscriptionKey = subscriptionKey,
																			SubscriptionPosition = newSubscriptionPosition.Format()
																		}, cancellationToken)
												  .ConfigureAwait(false);
			}
			else
			{
				// Identity, timestamp and updated time are copied from the stored report so the
				// mapping can derive the next timestamp; only the subscription fields take new
				// values.
				reportDto = await this._documentDatabase.UpdateAsync(transaction, 
																	 new ReportDto
																		{
																			ReportId = report.ReportId,
																			ReportName = report.Report.ReportName,
																			TimelineKey = report.Report.TimelineKey,
																			TimelinePublishKey = report.Report.TimelinePublishKey,
																			Timestamp = report.Report.Timestamp.Format(),
																			UpdatedUtcTime = report.Report.UpdatedUtcTime,
																			SubscriptionKey = subscriptionKey,
																			SubscriptionPosition = newSubscriptionPosition.Format(),
																		}, cancellationToken)
												  .ConfigureAwait(false);
			}
            var reportAfterSave = SqlReport.CreateFromDto(reportDto);
			// Cache and observer are touched only after commit, so a rolled-back transaction
			// leaves both unchanged.
			transaction.ExecuteAfterCommit(() => 
				{
					this._reportCache.Update(reportAfterSave, null);
					// report is null on the create path, which the observer sees as a report with
					// no previous state.
					this._reportSavedObserver.OnNext(new ReportSaved(report?.Report, reportAfterSave.Report));
				});
			return reportAfterSave;
		}

		/// <summary>
		/// Soft delete: the document stays stored with MarkedForDeletion set, and the public reads
		/// stop returning it. Expects the report to exist.
		/// </summary>
		public async Task<RandomSequence> MarkReportDeletedAsync(IDatabaseTransaction transaction, DateTime updatedUtcTime,string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
		{
			var report = await this.GetReportAsync(transaction, reportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);
			// Subscription fields are not copied into this DTO, so only the fields listed here are
			// written.
			var reportDto = await this._documentDatabase.UpdateAsync(transaction, 
															  new ReportDto
																{
																	ReportId = report.ReportId,

																	ReportName = report.Report.ReportName,
																	TimelineKey = report.Report.TimelineKey,
																	TimelinePublishKey = report.Report.TimelinePublishKey,
																	Timestamp = report.Report.Timestamp.Format(),


																	MarkedForDeletion = true,
																}, cancellationToken)
														.ConfigureAwait(false);
			transaction.ExecuteAfterCommit(() => 
				{
					this._reportCache.Update(SqlReport.CreateFromDto(reportDto), null);
					// A null current report tells subscribers the report went away.
					this._reportSavedObserver.OnNext(new ReportSaved(report.Report, null));
				});
			// Returns the timestamp of the saved document as UpdateAsync hands it back.
			return RandomSequence.Parse(reportDto.Timestamp);
		}

		/// <summary>
		/// Hard delete by document id; unlike the other writes, it sends no ReportSaved
		/// notification.
		/// </summary>
		public async Task DeleteReportAsync(IDatabaseTransaction transaction, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
		{	
			var report = await this.GetReportAsync(transaction, reportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);
			await this._documentDatabase.DeleteAsync<ReportDto>(transaction, DocumentQuery.All.WithIds(report.ReportId.ToString()), cancellationToken).ConfigureAwait(false);
			transaction.ExecuteAfterCommit(() => 
			{
				// Removes the cache entry after commit so GetReportsAsync cannot return the
				// removed report from cache.
				this._reportCache.Delete(report.ReportId.ToString(), TimeSpan.Zero);
			});
		}

		/// <summary>
		/// Returns a map from report id to timeline publish key for the requested keys. It serves
		/// cached entries first and queries the database only for the keys that are left.
		/// </summary>
		public async Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseConnection connection, string reportName, string[] timelinePublishKeys, TimeSpan? maxCacheAge, CancellationToken cancellationToken)
		{
			var timelinePublishKeyHashSet = new HashSet<string>(timelinePublishKeys);
			// A cached entry is used when maxCacheAge is null or its Age is within the limit. For
			// example, with a limit of 30 seconds, an entry 45 seconds old is skipped and
			// reloaded.
			var reportByTimelinePublishKey = this._reportCache.GetAllEntries().Where(t => (!maxCacheAge.HasValue || (maxCacheAge.HasValue && t.Age <= maxCacheAge.Value)) && timelinePublishKeyHashSet.Contains(t.Document.Report.TimelinePublishKey))
																	 .ToDictionary(t => t.Document.Report.TimelinePublishKey, t => t.Document);

			// Keys answered from the cache are removed here; only the rest become computed keys
			// for the database query.
			var computedKeys = timelinePublishKeys.Where(k => !reportByTimelinePublishKey.ContainsKey(k))
												  .Select(k => ReportDto.GetComputedKey(reportName, k))
												  .ToArray();

			// Computed keys go to the database 100 at a time, so 230 uncached keys take three
			// queries.
			foreach (var timelinePublishKeysBatch in computedKeys.Batch(100))
			{
				var query = DocumentQuery.All.WithKeys(timelinePublishKeysBatch);
				var reports = await this.GetReportsAsync(connection, query, cancellationToken).ConfigureAwait(false);
				foreach (var r in reports)
				{
					reportByTimelinePublishKey.Add(r.Report.TimelinePublishKey, r);
				}
			}

			// Reports marked for deletion are dropped only at this point, so they still count as
			// found above but are absent from the result.
			var reportIdByTimelinePublishKey = reportByTimelinePublishKey.Select(kv => kv.Value)
																	     .Where(kv => !kv.MarkedForDeletion)
																	     .ToDictionary(kv => kv.ReportId, kv => kv.Report.TimelinePublishKey);
			return reportIdByTimelinePublishKey;
		}

		/// <summary>
		/// Unlike the public GetReportAsync, this overload includes reports marked for deletion,
		/// which lets the write methods find and rewrite them.
		/// </summary>
		private async Task<SqlReport> GetReportAsync(IDatabaseTransaction transaction, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
		{
			var query = DocumentQuery.All.WithKeys(ReportDto.GetComputedKey(reportName, timelinePublishKey));
			// Rechecks the publish key on the returned report, so only an exact match is used.
			var report = (await this.GetReportsAsync(transaction, query, cancellationToken).ConfigureAwait(false)).FirstOrDefault(r => r.Report.TimelinePublishKey == timelinePublishKey);

			return report;
		}

		private Task<SqlReport[]> GetReportsByReportNameAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
		{
			var documentQuery = DocumentQuery.All.WithIndex(reportName);
			return this.GetReportsAsync(queryable, documentQuery, cancellationToken);
		}

		/// <summary>
		/// Reads metadata first so full documents are loaded only for ids whose cached copy cannot
		/// be reused.
		/// </summary>
		private async Task<SqlReport[]> GetReportsAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
		{	
			var metadata = await this._documentDatabase.GetMetadataAsync<ReportDto>(queryable, query, cancellationToken).ConfigureAwait(false);

			// A cached copy is kept when its timestamp equals the metadata timestamp or has a
			// higher Sequence. For example, metadata at 5 with cache at 7 keeps the cache, while
			// metadata at 7 with cache at 5 reloads. With no cached entry, the < comparison
			// against null is false.
			var result = metadata.Select(m => new
										 {
											 MetadataTimestamp = RandomSequence.Parse(m.Timestamp),
											 CachedReportEntry = this._reportCache.GetEntry(m.Id)
										 })
								 .Where(x => x.MetadataTimestamp.Equals(x.CachedReportEntry?.Document.Report.Timestamp)
											 || x.MetadataTimestamp.Sequence < x.CachedReportEntry?.Document.Report.Timestamp.Sequence)
								 .ToDictionary(x => x.CachedReportEntry.Document.ReportId.ToString(), x => x.CachedReportEntry.Document);

			// Every id left out of result is either not cached or stale, and is reloaded.
			var reportIdsToLoad = metadata.Where(m => !result.ContainsKey(m.Id))
										  .Select(m => m.Id)
										  .ToArray();

			// Ids are fetched in batches of 100, so 250 stale reports take three GetAsync
			// calls (100, 100, 50).
			foreach (var reportIdBatch in reportIdsToLoad.Batch(100))
			{
				var reports = (await this._documentDatabase.GetAsync<ReportDto>(queryable, DocumentQuery.All.WithIds(reportIdBatch), cancellationToken))
							  .Select(SqlReport.CreateFromDto)
							  .ToArray();
				foreach (var r in reports)
				{
					result.Add(r.ReportId.ToString(), r);
					// Only reads through a connection fill the cache. Documents read through other
					// queryables reach it only through the after-commit callbacks of the write
					// methods.
					if (queryable is IDatabaseConnection)
					{
						this._reportCache.Update(r, null);
					}
				}
			}
			return result.Select(kv => kv.Value).ToArray();
		}
	}
}
