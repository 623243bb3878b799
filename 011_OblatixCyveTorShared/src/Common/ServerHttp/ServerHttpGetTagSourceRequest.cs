using Oblatix.CyveTor.Common.Messaging;

namespace Oblatix.CyveTor.Common.ServerHttp
{
	/// <summary>
	/// Asks the primary server for its tag combinations; ETag is the one from the last answer.
	/// </summary>
	public class ServerHttpGetTagSourceRequest : IMessageRequest<ServerHttpGetTagSourceResponse>
	{
		public string ETag { get; set; }
	}
}
