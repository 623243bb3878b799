namespace Oblatix.CyveTor.Common.Servers.Web
{
	/// <summary>
	/// Lower-case schemes as read from WWW-Authenticate.
	/// </summary>
	public static class HttpAuthenticationMethods
	{
		public const string Ntlm = "ntlm";
		public const string Bearer = "bearer";
	}
}
