/*
 * Storage form of a sequence entry, as configured by the capture state database.
 */
namespace CyveTor.Client.Screenshots.Storage
{
	internal class ScreenshotSequenceDocumentDto
	{
		public int? UserId { get; }

		public string EnvironmentId { get; }

		public long Sequence { get; set; }
		/// <summary>
		/// Read by the computed-timestamp setting and set by the metadata callback; the public
		/// document has no such member.
		/// </summary>
		public string Timestamp { get; set; }

		public ScreenshotSequenceDocumentDto(int? userId, string environmentId, long sequence)
		{
			UserId = userId;
			EnvironmentId = environmentId;
			Sequence = sequence;
		}

		internal ScreenshotSequenceDocument CreateDocument()
		{
			return new ScreenshotSequenceDocument(UserId, EnvironmentId, Sequence);
		}
	}
}
