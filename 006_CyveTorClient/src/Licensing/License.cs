using System;
using System.Reactive.Linq;

namespace CyveTor.Client.Licensing
{
    /// <summary>
    /// The client's licence. There is no licence key here, so the current licence is always the
    /// unlicensed one and never changes.
    /// </summary>
    public class License
    {
        public static readonly License Unlicensed = new License(LicenseType.Unlicensed);

        public static License Current { get; } = Unlicensed;

        public static IObservable<LicenseChanged> Changes { get; } = Observable.Never<LicenseChanged>();

        public License(LicenseType type)
        {
            Type = type;
        }

        public LicenseType Type { get; }

        public bool SupportsAllFeatures()
        {
            return Type == LicenseType.Full;
        }
    }
}
