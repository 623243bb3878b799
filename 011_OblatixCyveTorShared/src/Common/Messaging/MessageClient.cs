using System.Threading;
using System.Threading.Tasks;
using Autofac;

namespace Oblatix.CyveTor.Common.Messaging
{
	/// <summary>
	/// Sends a request to the handler registered in the container for the request's type.
	/// </summary>
	public class MessageClient
	{
		private readonly ILifetimeScope _scope;

		public MessageClient(ILifetimeScope scope)
		{
			_scope = scope;
		}

		public Task<TResponse> GetAsync<TResponse>(IMessageRequest<TResponse> request, CancellationToken cancellationToken)
		{
			var handlerType = typeof(IMessageRequestHandler<,>).MakeGenericType(request.GetType(), typeof(TResponse));
			var handler = _scope.Resolve(handlerType);
			return (Task<TResponse>)handlerType.GetMethod("HandleAsync").Invoke(handler, new object[] { request, cancellationToken });
		}
	}
}
