namespace Oblatix.CyveTor.Common.ServerHttp
{
	public class ServerHttpGetTagSourceResponse
	{
		public ServerHttpGetTagSourceResponse(ServerTagCombinationList serverTagCombinationList)
		{
			ServerTagCombinationList = serverTagCombinationList;
		}

		public ServerTagCombinationList ServerTagCombinationList { get; }
	}
}
