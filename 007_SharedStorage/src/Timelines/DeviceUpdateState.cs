/*
 * Pairs an update key with its update data and compares instances by value, so two states with the
 * same key and data are equal and hash alike.
 */
namespace Shared.Storage.Timelines
{
    public class DeviceUpdateState
    {
        public DeviceUpdateState( string updateKey, string updateData ) {
            UpdateKey = updateKey;
            UpdateData = updateData;
        }

        public string UpdateKey { get; }
        public string UpdateData { get; }

        public override bool Equals( object obj ) { return Equals( obj as DeviceUpdateState ); }

        public override int GetHashCode() {
            var hashCode = UpdateKey?.GetHashCode() ?? 0;
            // Null members hash as 0, and the key hash is multiplied by 397 before it is XORed
            // with the data hash.
            return ( hashCode * 397 ) ^ ( UpdateData?.GetHashCode() ?? 0 );
        }

        protected bool Equals( DeviceUpdateState other ) {
            return other != null &&
                string.Equals( UpdateKey, other.UpdateKey ) &&
                string.Equals( UpdateData, other.UpdateData );
        }
    }
}
