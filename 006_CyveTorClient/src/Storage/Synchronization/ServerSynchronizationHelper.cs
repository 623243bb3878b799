/*
 * Builds "serverId;part" keys for the synchronization entities of a server. For Timeline the part
 * is the given key, and a null key leaves nothing after the semicolon. For other types a missing
 * key falls back to the enum member's name, so "s1" with a non-timeline type and no key becomes
 * "s1;" plus that name.
 */
using System;
using CyveTor.Client.Synchronization;

namespace CyveTor.Client.Storage.Synchronization
{
	public static class ServerSynchronizationHelper
	{
		public static string GetSynchronizationEntityKey(string serverId, SynchronizationEntityType entityType, string entityKey = null)
		{
			if (entityType == SynchronizationEntityType.Timeline)
			{
				return GetServerTimelineKey(serverId, entityKey);
			}

			return $"{serverId};{entityKey ?? Enum.GetName(typeof(SynchronizationEntityType), entityType)}";
		}

		private static string GetServerTimelineKey(string serverId, string timelineSchemaName)
		{
			return $"{serverId};{timelineSchemaName}";
		}
	}
}
