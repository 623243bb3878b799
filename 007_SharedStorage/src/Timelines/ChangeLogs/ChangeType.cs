/*
 * Kinds of change stored as bytes from one to three; default(ChangeType) is zero, which names no
 * member.
 */
namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType : byte
    {
        Create = 1,
        Update = 2,
        Delete = 3
    }
}
