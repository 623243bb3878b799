/*
 * Holds one timeline read from the migration source: its settings are fixed by the constructor,
 * while its activities come from a delegate supplied in an object initializer.
 */
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public class SourceTimeline
	{
		public SourceTimeline( int timelineId, string typeName, string displayName, int displayOrder, string genericTypeName, string sourceTypeName, string sourceAddress, int updateInterval, string textData )
		{
			TimelineId = timelineId;
			TypeName = typeName;
			DisplayName = displayName;
			DisplayOrder = displayOrder;
			GenericTypeName = genericTypeName;
			SourceTypeName = sourceTypeName;
			SourceAddress = sourceAddress;
			UpdateInterval = updateInterval;
			TextData = textData;
		}

		public int TimelineId { get; }

		public string TypeName { get; }

		public string DisplayName { get; }

		public int DisplayOrder { get; }

		public string GenericTypeName { get; }

		public string SourceTypeName { get; }

		public string SourceAddress { get; }

		public int UpdateInterval { get; }

		public string TextData { get; }

		/// <summary>
		/// Unlike the properties above, this can only be set in an object initializer, not through
		/// the constructor.
		/// </summary>
		public DateTime CreatedUtc { get; init; }

		/// <summary>
		/// Must be set before Items is called, because Items invokes it directly; if it is unset,
		/// the call throws a NullReferenceException.
		/// </summary>
		public Func<IEnumerable<SourceActivity>> ReadItems { private get; init; }

		/// <summary>
		/// The timeline's activities, read from the source on each call.
		/// </summary>
		public IEnumerable<SourceActivity> Items() => ReadItems();
	}
}
