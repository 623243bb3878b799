namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }
    }
}
