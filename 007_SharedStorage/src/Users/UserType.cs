/*
 * String constants for user types, each equal to its own field name.
 */
namespace Shared.Storage.Users
{
    public static class UserType
    {
        public const string Test = "Test";
        public const string Windows = "Windows";
        public const string CyveTor = "CyveTor";
    }
}
