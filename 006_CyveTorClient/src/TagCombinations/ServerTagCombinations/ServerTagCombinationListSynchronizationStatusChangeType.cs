namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    public enum ServerTagCombinationListSynchronizationStatusChangeType
    {
        Started,
        Completed,
        Canceled,
        ErrorOccured
    }
}
