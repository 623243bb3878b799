/*
 * Describes one change to a team. A null before state means the team was created, a null after
 * state means it was deleted, and both being null is rejected.
 */
using System;

namespace Shared.Storage.Teams
{
	public class TeamSaved
	{
		public TeamSaved(Team teamBeforeSave, Team teamAfterSave)
		{
			if (teamBeforeSave == null && teamAfterSave == null)
				throw new ArgumentNullException(nameof(teamAfterSave));

			TeamBeforeSave = teamBeforeSave;
			TeamAfterSave = teamAfterSave;
		}

		public int TeamId
		{
			get { return TeamBeforeSave?.TeamId ?? TeamAfterSave.TeamId; }
		}

		public Team TeamBeforeSave { get; }

		public Team TeamAfterSave { get; }
	}
}
