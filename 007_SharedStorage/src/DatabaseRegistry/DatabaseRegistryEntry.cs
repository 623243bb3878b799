/*
 * Immutable registry key/value pair carrying a Timestamp sequence and the UTC time it was last
 * updated, with every value set once in the constructor.
 */
using CyveTor.Storage;
using System;

namespace Shared.Storage.DatabaseRegistry
{
    public class DatabaseRegistryEntry
    {
        public DatabaseRegistryEntry(string key, string value, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            Key = key;
            Value = value;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Key { get; }

        public string Value { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }
    }
}
