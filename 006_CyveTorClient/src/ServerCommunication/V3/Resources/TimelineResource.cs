namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    /// <summary>
    /// A server timeline; change ids are in RandomSequence's "sequence,random" form. Changes is
    /// filled only by the get-changes and add-changes answers.
    /// </summary>
    public class TimelineResource
    {
        public string TimelineKey { get; set; }
        public string Name { get; set; }
        public V3TimelineSchemaResource Schema { get; set; }
        public string UpdateProtocol { get; set; }
        public V3TimelinePropertyResource[] Properties { get; set; }
        public bool Republish { get; set; }
        public LinkResource[] Links { get; set; }
        public V3EnvironmentResource HomeEnvironment { get; set; }
        public string LastChangeId { get; set; }
        public string LastGarbageCollectedChangeId { get; set; }
        public V3ChangeResource[] Changes { get; set; }
    }
}
