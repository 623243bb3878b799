/*
 * Generic key and value holder whose get-only properties are fixed at construction.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Dto {
    public class KeyValuePairDto<TKey, TValue>
    {
        public KeyValuePairDto(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }

        public TValue Value { get;  }
    }
}
