/*
 * Read-only public form of one sequence entry.
 */
namespace CyveTor.Client.Screenshots.Storage
{
	public class ScreenshotSequenceDocument
	{
		public int? UserId { get; }
		public string EnvironmentId { get; }
		public long Sequence { get; }

		public ScreenshotSequenceDocument(int? userId, string environmentId, long sequence)
		{
			UserId = userId;
			EnvironmentId = environmentId;
			Sequence = sequence;
		}

		/// <summary>
		/// The returned DTO has no Timestamp, so one made this way carries none of the stored one.
		/// </summary>
		internal ScreenshotSequenceDocumentDto CreateDto()
		{
			return new ScreenshotSequenceDocumentDto(UserId, EnvironmentId, Sequence);
		}
	}
}
