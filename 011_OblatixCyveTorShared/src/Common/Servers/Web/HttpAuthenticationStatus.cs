namespace Oblatix.CyveTor.Common.Servers.Web
{
	public enum HttpAuthenticationStatus
	{
		Success,
		InvalidCredentials,
		UnsupportedAuthenticationMethod
	}
}
