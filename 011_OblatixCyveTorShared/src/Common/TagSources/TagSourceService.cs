using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Oblatix.CyveTor.Common.TagSources
{
	/// <summary>
	/// Holds the tag sources and their instances, and runs instance updates into the cache: once
	/// initialized, each instance whose last update is older than the update interval, checked
	/// every minute.
	/// </summary>
	public class TagSourceService : IDisposable
	{
		private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(3);
		private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);
		private readonly IEventHub _eventHub;
		private readonly ITagSourceCache _tagSourceCache;
		private readonly object _syncRoot = new object();
		private readonly List<BasicTagSource> _tagSources = new List<BasicTagSource>();
		private readonly Dictionary<int, TagSourceInstance> _instances = new Dictionary<int, TagSourceInstance>();
		private int _lastInstanceId;
		private Timer _updateTimer;

		public TagSourceService(IEventHub eventHub, ITagSourceCache tagSourceCache)
		{
			_eventHub = eventHub;
			_tagSourceCache = tagSourceCache;
		}

		public void AddTagSource(string id, BasicTagSource tagSource)
		{
			tagSource.ServiceInfo = new TagSourceServiceInfo(id);
			lock (_syncRoot)
				_tagSources.Add(tagSource);
		}

		public void Initialize()
		{
			_eventHub.Publish(new TagSourceServiceInitializedEvent());
			lock (_syncRoot)
				_updateTimer = new Timer(_ => UpdateDueTagSourceInstances(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
		}

		public void Dispose()
		{
			lock (_syncRoot)
			{
				_updateTimer?.Dispose();
				_updateTimer = null;
			}
		}

		public BasicTagSource[] GetTagSources()
		{
			lock (_syncRoot)
				return _tagSources.ToArray();
		}

		public TagSourceInstance[] GetTagSourceInstances()
		{
			lock (_syncRoot)
				return _instances.Values.ToArray();
		}

		public TagSourceInstance SaveTagSourceInstance(TagSourceInstance instance)
		{
			lock (_syncRoot)
			{
				var id = instance.Id == 0 ? ++_lastInstanceId : instance.Id;
				var saved = With(instance, id, instance.LastSuccessUpdateTime, instance.LastUpdateTime, instance.LastUpdateError);
				_instances[id] = saved;
				return saved;
			}
		}

		public void RemoveTagSourceInstance(int id)
		{
			lock (_syncRoot)
				_instances.Remove(id);
			_tagSourceCache.Remove(id);
		}

		/// <summary>
		/// Runs the instance's update from the cached etag and records its outcome; a failure is
		/// rethrown after it is recorded.
		/// </summary>
		public void UpdateTagSourceInstance(int id)
		{
			TagSourceInstance instance;
			lock (_syncRoot)
				instance = _instances[id];

			var now = DateTime.UtcNow;
			try
			{
				instance.TagSource.CreateInstance(id, instance.Settings, _tagSourceCache.GetETag(id)).RunUpdate();
				Record(With(instance, id, now, now, null));
			}
			catch (Exception e)
			{
				Record(With(instance, id, instance.LastSuccessUpdateTime, now, e.Message));
				throw;
			}
		}

		private void UpdateDueTagSourceInstances()
		{
			foreach (var instance in GetTagSourceInstances().Where(i => i.LastUpdateTime == null || DateTime.UtcNow - i.LastUpdateTime >= UpdateInterval))
			{
				try
				{
					UpdateTagSourceInstance(instance.Id);
				}
				catch (Exception)
				{
					// Recorded on the instance; it is tried again after the update interval.
				}
			}

			lock (_syncRoot)
				_updateTimer?.Change(CheckInterval, Timeout.InfiniteTimeSpan);
		}

		private void Record(TagSourceInstance instance)
		{
			lock (_syncRoot)
			{
				if (_instances.ContainsKey(instance.Id))
					_instances[instance.Id] = instance;
			}
		}

		private static TagSourceInstance With(TagSourceInstance i, int id, DateTime? lastSuccessUpdateTime, DateTime? lastUpdateTime, string lastUpdateError)
		{
			return new TagSourceInstance(id, i.TagSource, i.Name, i.Description, i.IsApprovedTagSource, i.Settings,
				lastSuccessUpdateTime, lastUpdateTime, lastUpdateError, i.UpdatedUtcTime, Guid.NewGuid().ToString("N"));
		}
	}
}
