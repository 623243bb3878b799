using System;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Common
{
	/// <summary>
	/// The application's event publisher, to which handlers can also subscribe.
	/// </summary>
	public interface IEventHub : IEventPublisher
	{
		IDisposable Subscribe<T>(Action<T> handler);
	}
}
