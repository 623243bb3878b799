namespace Oblatix.CyveTor.Common.Plugins.Timelines.Tags
{
	/// <summary>
	/// Published before the server tag source moves to another server URL; a null old URL marks
	/// a new instance.
	/// </summary>
	public class ServerTagSourceServerBeforeChangeEvent
	{
		public ServerTagSourceServerBeforeChangeEvent(string newServerUrl, string oldServerUrl)
		{
			NewServerUrl = newServerUrl;
			OldServerUrl = oldServerUrl;
		}

		public string NewServerUrl { get; }

		public string OldServerUrl { get; }
	}
}
