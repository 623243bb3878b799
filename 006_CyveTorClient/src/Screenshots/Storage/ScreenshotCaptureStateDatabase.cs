/*
 * Keeps a screenshot sequence counter for each pair of user id and environment id in a document
 * database. The constructor registers how the storage DTO's id is built from that pair and how its
 * Timestamp string is derived and written back. IncrementSequenceAsync reads the stored DTO by id,
 * adds one, then creates or updates it. GetSequenceAsync only reads. Both return the public
 * document form, and GetSequenceAsync returns null when nothing is stored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Screenshots.Storage
{
	public class ScreenshotCaptureStateDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public ScreenshotCaptureStateDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;

			_documentDatabase.Configure<ScreenshotSequenceDocumentDto>(
				DocumentConfiguration
					.Create<ScreenshotSequenceDocumentDto>()
					.SetComputedId(d => ComputeId(d.UserId, d.EnvironmentId))
					.SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
					.SetUpdateDocumentMetadata(
						(e, dm) =>
					{
						// Copies the timestamp from the database's document metadata onto the DTO
						// and returns that same instance.
						e.Timestamp = dm.Timestamp;
						return e;
					})
					.DisableSequence()
					.SetDocumentType("ScreenshotCaptureState"));
		}

		public async Task<ScreenshotSequenceDocument> IncrementSequenceAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			var existingStateDto = (await _documentDatabase.GetAsync<ScreenshotSequenceDocumentDto>(DocumentQuery.All.WithIds(new[] { ComputeId(userId, environmentId) }), cancellationToken).ConfigureAwait(false)).FirstOrDefault();
			// A missing entry counts as 0, so the first call stores 1; a stored 4 becomes 5.
			var sequence = (existingStateDto?.Sequence ?? 0L) + 1;
			var stateDto = new ScreenshotSequenceDocumentDto(userId, environmentId, sequence);

			// The read and the write are separate awaits, so two concurrent calls for the same
			// pair can both read the same value; the stored timestamp goes with an update so the
			// later write is checked against it.
			if (existingStateDto == null)
			{
				await _documentDatabase.CreateAsync(stateDto, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				stateDto.Timestamp = existingStateDto.Timestamp;
				await _documentDatabase.UpdateAsync(stateDto, cancellationToken).ConfigureAwait(false);
			}

			return stateDto.CreateDocument();
		}

		public async Task<ScreenshotSequenceDocument> GetSequenceAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			var existingStateDto = (await _documentDatabase.GetAsync<ScreenshotSequenceDocumentDto>(DocumentQuery.All.WithIds(new[] { ComputeId(userId, environmentId) }), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

			// Null when no entry exists for the pair.
			return existingStateDto?.CreateDocument();
		}

		/// <summary>
		/// User 7 and environment "prod" give "7;prod"; a null user id interpolates as empty,
		/// giving ";prod".
		/// </summary>
		private string ComputeId(int? userId, string environmentId)
		{
			return $"{userId};{environmentId}";
		}
	}
}
