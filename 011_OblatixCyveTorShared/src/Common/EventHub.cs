using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace Oblatix.CyveTor.Common
{
	/// <summary>
	/// Delivers each event synchronously to the handlers subscribed to its exact type.
	/// </summary>
	public class EventHub : IEventHub
	{
		private readonly object _syncRoot = new object();
		private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

		public void Publish<T>(T e)
		{
			Delegate[] handlers;
			lock (_syncRoot)
			{
				if (!_handlers.TryGetValue(typeof(T), out var list))
					return;
				handlers = list.ToArray();
			}

			foreach (var handler in handlers.Cast<Action<T>>())
				handler(e);
		}

		public IDisposable Subscribe<T>(Action<T> handler)
		{
			lock (_syncRoot)
			{
				if (!_handlers.TryGetValue(typeof(T), out var list))
					_handlers[typeof(T)] = list = new List<Delegate>();
				list.Add(handler);
			}

			return Disposable.Create(() =>
			{
				lock (_syncRoot)
					_handlers[typeof(T)].Remove(handler);
			});
		}
	}
}
