/*
 * Holds the texts of seven table-creation scripts, each read by resource name once on first use of
 * the class. The timeline provider swaps each "{TableName}" in the change, content and source-map
 * scripts for a per-change-log name. The index providers hand their script back unchanged from
 * CreateIndexTableSqlScript.
 */
using Shared.Sp;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs
{
	public static class ChangeLogDbScripts
	{

		public static readonly string CreateChangeLogChangeTable;
		public static readonly string CreateChangeLogContentTable;
		public static readonly string CreateEntityChangeByEntityIdIndexTable;
		public static readonly string CreateEntityChangeByEntityTypeAndIdIndexTable;
		public static readonly string CreateEntityKeyIndexTable;
		public static readonly string CreateEntityReferenceCountIndexTable;
		public static readonly string CreateEntitySourceMapTable;

		/// <summary>
		/// If any resource read throws here, the runtime wraps it in a TypeInitializationException,
		/// and every later access to any of these fields fails the same way.
		/// </summary>
		static ChangeLogDbScripts()
		{
			CreateChangeLogChangeTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogChangeTable.sql");
			CreateChangeLogContentTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogContentTable.sql");
			CreateEntityChangeByEntityIdIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityIdIndexTable.sql");
			CreateEntityChangeByEntityTypeAndIdIndexTable = ResourceHelper.GetStringResource(
				"Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityTypeAndIdIndexTable.sql");
			CreateEntityKeyIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityKeyIndexTable.sql");
			CreateEntityReferenceCountIndexTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityReferenceCountIndexTable.sql");
			CreateEntitySourceMapTable = ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntitySourceMapTable.sql");
		}

	}
}
