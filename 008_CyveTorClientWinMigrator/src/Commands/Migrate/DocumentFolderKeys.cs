using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    /// <summary>
    /// Folders every documents timeline holds; the old database finds them by the hash of the key.
    /// </summary>
    public static class DocumentFolderKeys
    {
        public const string WebSites = "CyveTor/WebSites";
        public const string Files = "CyveTor/Files";

        public static string GetKeyHashFromKey(string key)
        {
            return HashHelper.GetHashAsBase32String(key);
        }

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            return new[] { WebSites, Files }.FirstOrDefault(k => GetKeyHashFromKey(k) == keyHash) ?? keyHash;
        }
    }
}
