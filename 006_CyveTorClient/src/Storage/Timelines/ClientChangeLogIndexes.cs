using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace CyveTor.Client.Storage.Timelines
{
	public static class ClientChangeLogIndexes
	{
		/// <summary>
		/// Private logs keep only the entity key index in real time, while merge and undo logs
		/// keep none.
		/// </summary>
		private static readonly Dictionary<ChangeLogType, string[]> AllRealTime = new Dictionary<ChangeLogType, string[]>
		{
			[ChangeLogType.Public] = ChangeLogIndexes.GetAllValid(ChangeLogType.Public),
			[ChangeLogType.Private] = new[] { ChangeLogEntityKeyIndex.Name },
			[ChangeLogType.Merge] = new string[0],
			[ChangeLogType.Undo] = new string[0],
		};

		/// <summary>
		/// Throws KeyNotFoundException for any ChangeLogType not listed in the dictionary.
		/// </summary>
		public static string[] GetAllRealTime(ChangeLogType changeLogType)
		{
			return AllRealTime[changeLogType];
		}
	}
}
