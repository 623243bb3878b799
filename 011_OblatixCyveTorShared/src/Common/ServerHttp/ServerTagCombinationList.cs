namespace Oblatix.CyveTor.Common.ServerHttp
{
	/// <summary>
	/// The server's tag combinations; null TagCombinations means unchanged since the sent ETag.
	/// </summary>
	public class ServerTagCombinationList
	{
		public string[] TagCombinations { get; set; }

		public string ETag { get; set; }
	}
}
