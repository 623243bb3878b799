/*
 * Hashes keys case-insensitively: the key is upper-cased invariantly before Base32 hashing, and a
 * null key throws.
 */
using Oblatix.CyveTor.Shared;
using System;


namespace Shared.Storage.Reporting {
    public static class ReportHelper {
        public static String CreateKeyHash(String key)
        {
            if (key == null)
            { 
               throw new ArgumentNullException("key");
            }
            return HashHelper.GetHashAsBase32String(key.ToUpperInvariant());
        }
    }
}
