/*
 * Holds what a migration collects: source timeline ids mapped to target timelines, source server
 * ids mapped to target server id strings, an optional primary source server id and the storage
 * user password.
 */
using System.Collections.Generic;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	public class MigrationInfo
	{
		private readonly Dictionary<int, ViewTimeline> sourceTimelineIdToTargetTimelineMap;
		private int? primarySourceServerId;
		private readonly Dictionary<int, string> sourceServerIdToTargetServerIdMap;



		#region ctor
		public MigrationInfo()
		{
			// The maps are created once here and exposed only through getters, so callers fill
			// these same instances.
			this.sourceTimelineIdToTargetTimelineMap = new Dictionary<int, ViewTimeline>();
			this.sourceServerIdToTargetServerIdMap = new Dictionary<int, string>();
		}
		#endregion



		#region Public properties
		public Dictionary<int, string> SourceServerIdToTargetServerIdMap
		{
			get { return this.sourceServerIdToTargetServerIdMap; }
		}

		/// <summary>
		/// Null means no primary server has been chosen. It can only be changed through
		/// SetPrimaryServer.
		/// </summary>
		public int? PrimarySourceServerId
		{
			get { return this.primarySourceServerId; }
			private set { this.primarySourceServerId = value; }
		}

		public Dictionary<int, ViewTimeline> SourceTimelineIdToTargetTimelineMap
		{
			get { return this.sourceTimelineIdToTargetTimelineMap; }
		}

		/// <summary>
		/// The primary server is the one whose password is this one.
		/// </summary>
		public string StorageUserPassword { get; set; }
		#endregion



		#region Public methods
		public void SetPrimaryServer(int? primarySourceServerId)
		{
			this.PrimarySourceServerId = primarySourceServerId;
		}
		#endregion
	}
}
