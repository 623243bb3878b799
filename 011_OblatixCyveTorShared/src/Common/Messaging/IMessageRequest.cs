namespace Oblatix.CyveTor.Common.Messaging
{
	/// <summary>
	/// A request that MessageClient hands to the handler registered for its type.
	/// </summary>
	public interface IMessageRequest<TResponse>
	{
	}
}
