/*
 * Holds the string identifiers for the activity, group, group list and folder entity kinds as
 * shared read-only values.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public static class EntityTypes
    {
        public static readonly string Activity = "activity";
        public static readonly string Group = "group";
        public static readonly string GroupList = "groupList";

        public static readonly string Folder = "folder";
    }
}
