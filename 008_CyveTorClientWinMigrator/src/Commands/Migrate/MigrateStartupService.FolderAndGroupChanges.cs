/*
 * Builds the change records that bring source folders and groups into a migrated timeline.
 * GetChanges handles two timeline types: for documents it loads two fixed folders by key hash, and
 * for computer usage it loads four fixed groups plus any of their folders not yet in mappedIds.
 * Each folder or group goes to TryMigrateFolder or TryMigrateGroup, together with a shared change
 * list and a random sequence and index passed by ref, so state carries from one call to the next.
 * GetFolderChanges does the same for every folder of one timeline. Other timeline types yield no
 * changes.
 */
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.Timelines.ChangeLogs;
using System;
using System.Collections.Generic;
using System.Linq;
using Encryption;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	public partial class MigrateStartupService : IStartupService
	{
		private Change[] GetChanges(string timelineTypeName, ChangeLogSchema schema, Dictionary<int, int> mappedIds,
			Dictionary<int, int> targetGroups, Dictionary<int, string> keysById, Dictionary<string, int> idsByKey,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task(StringResources.ReadString(1358), null))
			{
				if (timelineTypeName == ChangeLogSchemas.Document.Type.Name)
				{
					string[] keyHashes =
					{
						DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.WebSites),
						DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.Files)
					};
					Dictionary<int, SourceFolder> folders = sourceDatabaseReader.GetFolders(keyHashes, cancellationToken)
						.ToDictionary(f => f.FolderId);
					// Each key hash with no loaded folder is collected by its display key. Even
					// one missing key stops the migration with an exception that lists all of
					// them, joined by a resource separator.
					string[] missingKeys = keyHashes
						.Where(k => folders.Values.All(f => f.KeyHash != k))
						.Select(k => DocumentFolderKeys.GetDisplayKeyFromKeyHash(k))
						.ToArray();
					if (missingKeys.Any())
					{
						throw new InvalidOperationException(string.Format(StringResources.ReadString(1415),
							string.Join(StringResources.ReadString(1460), missingKeys)));
					}

					var changes = new List<Change>();
					// The sequence starts as null with index 0. Both are passed by ref, so each
					// call sees the state left by the previous call.
					RandomSequence sequence = null;
					int sequenceIndex = 0;
					// Looping over keyHashes, not the dictionary, keeps the fixed key order.
					// Single throws if two loaded folders share one key hash.
					foreach (SourceFolder folder in keyHashes.Select(k => folders.Values.Single(f => f.KeyHash == k)))
					{
						TryMigrateFolder(timelineTypeName, folder.FolderId, mappedIds, folders, changes, ref sequence, ref sequenceIndex);
					}
					return changes.ToArray();
				}

				if (timelineTypeName == ChangeLogSchemas.ComputerUsage.Type.Name)
				{
					string[] keyHashes =
					{
						ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Active),
						ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Away),
						ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.SessionLocked),
						ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.PowerOff)
					};
					Dictionary<int, SourceGroup> groups = sourceDatabaseReader.GetGroups(keyHashes, cancellationToken)
						.ToDictionary(g => g.GroupId);
					string[] missingKeys = keyHashes
						.Where(k => groups.Values.All(g => g.KeyHash != k))
						.Select(k => ComputerUsageKeys.GetDisplayKeyFromKeyHash(k))
						.ToArray();
					if (missingKeys.Any())
					{
						throw new InvalidOperationException(string.Format(StringResources.ReadString(1465),
							string.Join(StringResources.ReadString(1460), missingKeys)));
					}

					var changes = new List<Change>();
					RandomSequence sequence = null;
					int sequenceIndex = 0;
					// Only folders referenced by groups and not already mapped are fetched. For
					// example, group folder ids 5, 5 and 7, with 7 mapped, give [5]. With none,
					// the reader is not called and folders stays empty.
					int[] unmappedFolderIds = groups.Values
						.Where(g => g.FolderId.HasValue)
						.Select(g => g.FolderId.Value)
						.Distinct()
						.Where(id => !mappedIds.ContainsKey(id))
						.ToArray();
					var folders = new Dictionary<int, SourceFolder>();
					if (unmappedFolderIds.Any())
					{
						folders.AddRange(sourceDatabaseReader.GetFolders(unmappedFolderIds, cancellationToken)
							.ToDictionary(f => f.FolderId));
					}

					foreach (SourceGroup group in keyHashes.Select(k => groups.Values.Single(g => g.KeyHash == k)))
					{
						TryMigrateGroup(timelineTypeName, schema, group.GroupId, mappedIds, targetGroups, keysById,
							groups, folders, changes, idsByKey, ref sequence, ref sequenceIndex);
					}
					return changes.ToArray();
				}

				// Timeline types other than documents and computer usage produce an empty array.
				return new Change[0];
			}
		}

		/// <summary>
		/// Here the sequence and index are value parameters, so changes to them made by
		/// TryMigrateFolder stay inside this call and do not reach the caller.
		/// </summary>
		private Change[] GetFolderChanges(string timelineTypeName, int timelineId, Dictionary<int, int> mappedIds,
			RandomSequence sequence, int sequenceIndex, CancellationToken cancellationToken)
		{
			using (Profiler.Task(StringResources.ReadString(1508), null))
			{
				SourceFolder[] sourceFolders = sourceDatabaseReader.GetFolders(timelineId, cancellationToken).ToArray();
				int[] unmappedFolderIds = sourceFolders
					.Select(f => f.FolderId)
					.Distinct()
					.Where(id => !mappedIds.ContainsKey(id))
					.ToArray();
				// If every folder of the timeline is already mapped, no folder is processed and
				// the result is empty.
				if (!unmappedFolderIds.Any())
					return new Change[0];

				var changes = new List<Change>();
				foreach (SourceFolder folder in sourceFolders)
				{
					// Every source folder is passed, mapped or not, but the lookup dictionary
					// holds only unmapped folders. That dictionary is rebuilt on each loop pass.
					TryMigrateFolder(timelineTypeName, folder.FolderId, mappedIds,
						sourceFolders.Where(f => unmappedFolderIds.Contains(f.FolderId)).ToDictionary(f => f.FolderId),
						changes, ref sequence, ref sequenceIndex);
				}
				return changes.ToArray();
			}
		}
	}
}
