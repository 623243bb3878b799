using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Common.Messaging
{
	public interface IMessageRequestHandler<in TRequest, TResponse> where TRequest : IMessageRequest<TResponse>
	{
		Task<TResponse> HandleAsync(TRequest request, CancellationToken cancellationToken);
	}
}
