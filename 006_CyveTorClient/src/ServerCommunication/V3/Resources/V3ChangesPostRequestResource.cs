namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    /// <summary>
    /// The server refuses the changes unless its timeline's environment and last change id are
    /// the expected ones.
    /// </summary>
    public class V3ChangesPostRequestResource
    {
        public V3TimelineSchemaResource Schema { get; set; }
        public string ExpectedEnvironmentId { get; set; }
        public string ExpectedLastChangeId { get; set; }
        public V3ChangeResource[] Changes { get; set; }
    }
}
