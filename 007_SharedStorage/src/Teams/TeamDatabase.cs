/*
 * Stores teams as documents of type "Team" in a DocumentDatabase and reports each successful save
 * or delete to an observer as a TeamSaved event. The constructor registers the DTO mapping once,
 * so the other methods can pass TeamDto objects directly to the database. SaveAsync turns a Team
 * into a TeamDto, creates or updates it, then converts the stored result back to a Team. Reads
 * follow the same path in reverse.
 */
using System;
using System.Data;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Teams
{
	public class TeamDatabase
	{
		private readonly DocumentDatabase _documentDatabase;
		private readonly IObserver<TeamSaved> _teamSavedObserver;

		public TeamDatabase(
			DocumentDatabase documentDatabase,
			IObserver<TeamSaved> teamSavedObserver)
		{
			_documentDatabase = documentDatabase;
			_teamSavedObserver = teamSavedObserver;

			// TeamId becomes the document id. The next timestamp is derived by parsing the current
			// one and formatting its Next value. Timestamp is left out of the serialized body and
			// restored from document metadata, which is why TeamId is parsed back from the string
			// id.
			_documentDatabase.Configure(
				DocumentConfiguration.Create<TeamDto>()
					.SetDocumentType("Team")
					.SetId(u => u.TeamId)
					.SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
					.SetUpdatedUtcTime(t => t.UpdatedUtcTime)
					.DoNotSerialize(t => t.Timestamp)
					.SetUpdateDocumentMetadata((ct, dm) =>
						{
							ct.TeamId = int.Parse(dm.Id);
							ct.Timestamp = dm.Timestamp;
							ct.UpdatedUtcTime = dm.UpdatedUtcTime;

							return ct;
						})
					);
		}

		public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
		{
			var teamDto = TeamDto.Create(team);

			TeamDto updatedDto;
			Team oldTeam;
			// A null timestamp marks a team that was never stored, so it is created. Otherwise the
			// current copy is loaded first, both to reject a team that no longer exists and to
			// report it as the before state.
			if (team.Timestamp == null)
			{
				oldTeam = null;
				updatedDto = await _documentDatabase.CreateAsync(teamDto, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				oldTeam = await GetAsync(team.TeamId, cancellationToken).ConfigureAwait(false);
				if (oldTeam == null)
					throw new DBConcurrencyException(string.Format("Team not found: {0}", team.TeamId));

				updatedDto = await _documentDatabase.UpdateAsync(teamDto, cancellationToken).ConfigureAwait(false);
			}

			var updatedTeam = updatedDto?.CreateTeam();
			_teamSavedObserver.OnNext(new TeamSaved(oldTeam, updatedTeam));
			return updatedTeam;
		}

		public async Task DeleteAsync(int teamId, CancellationToken cancellationToken)
		{
			var team = await GetAsync(teamId, cancellationToken).ConfigureAwait(false);
			if (team != null)
			{
				await _documentDatabase.DeleteAsync<TeamDto>(
					DocumentQuery.All.WithIds(teamId.ToString()),
					cancellationToken
					).ConfigureAwait(false);

				// A null after state tells observers the team was deleted. An id with no stored
				// team sends no event.
				_teamSavedObserver.OnNext(new TeamSaved(team, null));
			}
		}

		public async Task<Team> GetAsync(int teamId, CancellationToken cancellationToken)
		{
			var documentDtos = await _documentDatabase.GetAsync<TeamDto>(
				DocumentQuery.All.WithIds(teamId.ToString()),
				cancellationToken
				).ConfigureAwait(false);

			// SingleOrDefault yields null when no team has the id, and throws if more than one
			// does.
			return documentDtos.Select(t => t.CreateTeam()).SingleOrDefault();
		}

		public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
		{
			var documentDtos = await _documentDatabase.GetAsync<TeamDto>(
				DocumentQuery.All,
				cancellationToken
				).ConfigureAwait(false);

			return documentDtos.Select(t => t.CreateTeam()).ToArray();
		}
	}
}
