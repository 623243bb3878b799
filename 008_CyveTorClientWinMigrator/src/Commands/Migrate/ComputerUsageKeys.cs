using System.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    /// <summary>
    /// Groups every computer usage timeline holds.
    /// </summary>
    public static class ComputerUsageKeys
    {
        public const string Active = "CyveTor/Active";
        public const string Away = "CyveTor/Away";
        public const string SessionLocked = "CyveTor/SessionLocked";
        public const string PowerOff = "CyveTor/PowerOff";

        public static string GetKeyHashFromKey(string key)
        {
            return DocumentFolderKeys.GetKeyHashFromKey(key);
        }

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            return new[] { Active, Away, SessionLocked, PowerOff }.FirstOrDefault(k => GetKeyHashFromKey(k) == keyHash) ?? keyHash;
        }
    }
}
