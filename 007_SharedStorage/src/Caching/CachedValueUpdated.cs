namespace Shared.Storage.Caching
{
    /// <summary>
    /// One change of a cached value: OldValue is null for an added key, NewValue for a removed one.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public CachedValueUpdated(TKey key, TValue oldValue, TValue newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public TKey Key { get; }
        public TValue OldValue { get; }
        public TValue NewValue { get; }
    }
}
