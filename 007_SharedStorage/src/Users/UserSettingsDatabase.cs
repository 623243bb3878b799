using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;


namespace Shared.Storage.Users
{
	/// <summary>
	/// Document database of user settings.
	/// </summary>
	public class UserSettingsDatabase : IUserSettingsDatabase
	{
		readonly DocumentDatabase _documentDatabase;


		/// <summary>
		/// Initializes user settings database.
		/// </summary>
		/// <param name="documentDatabase">Document database to be used underlying.</param>
		public UserSettingsDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;

			// This registration must run before any Get, Save or Delete on UserSettings, so it
			// lives in the constructor.
			_documentDatabase.Configure<UserSettings>(
					DocumentConfiguration.Create<UserSettings>()
							.SetDocumentType("UserSettings")
							.SetId(t => t.OwnerId, false)
							.DisableSequence()
							.SetComputedOwner(t => t.OwnerId.ToString())
							.SetComputedTimestamp(t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
							.DoNotSerialize(t => t.Timestamp)
							.SetUpdateDocumentMetadata((t, dm) => {
								// Assumes the stored id is a decimal integer string, as written by
								// OwnerId.ToString(); anything else makes int.Parse throw.
								t.OwnerId = int.Parse(dm.Id);
								t.Timestamp = RandomSequence.Parse(dm.Timestamp);
								return t;
							})
			);
		}



		/// <summary>
		/// Asynchronously gets user settings with defined ownerId.
		/// </summary>
		/// <param name="ownerId">Owner ID</param>
		/// <param name="cancellationToken">Cancellation token used to cancel the task</param>
		/// <returns>Returns task about user settings with defined ownerId</returns>
		public async Task<UserSettings> GetAsync(int ownerId, CancellationToken cancellationToken)
		{
			// The id string must match the one set through SetId, so both use ownerId.ToString().
			UserSettings[] userSettings = await this._documentDatabase.GetAsync<UserSettings>(DocumentQuery.All.WithIds(ownerId.ToString()), cancellationToken).ConfigureAwait(false);
			// Null when the owner has no settings yet.
			return userSettings.SingleOrDefault();
		}


		/// <summary>
		/// Asynchronously saves user settings.
		/// </summary>
		/// <param name="userSettings">UserSettings to be saved</param>
		/// <param name="cancellationToken">Cancellation token used to cancel the task</param>
		public async Task<UserSettings> SaveAsync(UserSettings userSettings, CancellationToken cancellationToken)
		{
			// A null timestamp means the document was never stored, so it is created; otherwise it
			// is updated. A copy whose timestamp was cleared would therefore go through
			// CreateAsync again.
			if (userSettings.Timestamp == null) // document is not yet saved.
				return await this._documentDatabase.CreateAsync(userSettings, cancellationToken).ConfigureAwait(false);
			else
				return await this._documentDatabase.UpdateAsync(userSettings, cancellationToken).ConfigureAwait(false);
		}


		/// <summary>
		/// Asynchronously deletes UserSettings from database.
		/// </summary>
		/// <param name="ownerId">OwnerId</param>
		/// <param name="cancellationToken">Cancellation token used to cancel the task</param>
		/// <returns>Task about how many UserSettings objects were deleted (0 or 1)</returns>
		public Task<int> DeleteAsync(int ownerId, CancellationToken cancellationToken)
		{
			// Returns the delete count, 0 when nothing was stored for the owner.
			return this._documentDatabase.DeleteAsync<UserSettings>(DocumentQuery.All.WithIds(ownerId.ToString()), cancellationToken);
		}
	}
}
