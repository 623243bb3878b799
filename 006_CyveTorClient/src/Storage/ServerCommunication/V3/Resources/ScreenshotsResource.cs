namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    public class ScreenshotsResource
    {
        public ScreenshotResource[] Screenshots { get; set; }
    }
}
