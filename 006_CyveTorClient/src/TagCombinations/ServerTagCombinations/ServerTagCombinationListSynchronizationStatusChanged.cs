/*
 * Status event for synchronizing the server tag combination list. Started, Completed and Canceled
 * are shared instances without an exception, so listeners can receive the very same object many
 * times. ErrorOccured builds a new instance each call to carry its exception. Neither member can
 * change after construction, which is what makes sharing the static instances workable.
 */
namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListSynchronizationStatusChanged
    {
        public static readonly ServerTagCombinationListSynchronizationStatusChanged Started = new ServerTagCombinationListSynchronizationStatusChanged(
            ServerTagCombinationListSynchronizationStatusChangeType.Started, null);

        public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed = new ServerTagCombinationListSynchronizationStatusChanged(
            ServerTagCombinationListSynchronizationStatusChangeType.Completed, null);

        public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled = new ServerTagCombinationListSynchronizationStatusChanged(
            ServerTagCombinationListSynchronizationStatusChangeType.Canceled, null);

        public ServerTagCombinationListSynchronizationStatusChanged(
            ServerTagCombinationListSynchronizationStatusChangeType changeType,
            System.Exception exception)
        {
            ChangeType = changeType;
            Exception = exception;
        }

        /// <summary>
        /// A new object is created every time, because each error carries its own exception.
        /// </summary>
        public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(System.Exception exception)
        {
            return new ServerTagCombinationListSynchronizationStatusChanged(
                ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured, exception);
        }

        public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }
        public System.Exception Exception { get; }
    }
}
