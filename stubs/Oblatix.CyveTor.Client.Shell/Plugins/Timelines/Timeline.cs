// Stand-in for the desktop UI shell's timeline model (WPF client, not rebuilt): a timeline with its
// type and its settings bag.
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Plugins.Timelines
{
	public class Timeline
	{
		private readonly Func<Timeline, string> _getDefaultDisplayName;

		public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
		{
			TimelineType = timelineType;
			TypeName = typeName;
			GenericTypeName = genericTypeName;
			_getDefaultDisplayName = getDefaultDisplayName;
		}

		public TimelineType TimelineType { get; }

		public string TypeName { get; }

		public string GenericTypeName { get; }

		public string Key { get; set; }

		public string DisplayName
		{
			get { return _displayName ?? _getDefaultDisplayName?.Invoke(this); }
			set { _displayName = value; }
		}

		private string _displayName;

		/// <summary>
		/// Keys are matched ignoring case.
		/// </summary>
		public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public T GetPropertyValueOrDefault<T>(string name)
		{
			object value;
			if (!Properties.TryGetValue(name, out value) || value == null)
				return default(T);
			if (value is T)
				return (T)value;
			return (T)Convert.ChangeType(value, typeof(T));
		}

		/// <summary>
		/// A default value removes the setting.
		/// </summary>
		public void SetPropertyValueOrDefault<T>(string name, T value)
		{
			if (EqualityComparer<T>.Default.Equals(value, default(T)))
				Properties.Remove(name);
			else
				Properties[name] = value;
		}
	}
}
