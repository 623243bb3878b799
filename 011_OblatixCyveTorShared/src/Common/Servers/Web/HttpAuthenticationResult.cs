namespace Oblatix.CyveTor.Common.Servers.Web
{
	public class HttpAuthenticationResult
	{
		public HttpAuthenticationResult(HttpAuthenticationStatus status, string authenticationMethod)
		{
			Status = status;
			AuthenticationMethod = authenticationMethod;
		}

		public HttpAuthenticationStatus Status { get; }

		public string AuthenticationMethod { get; }
	}

	public class OAuthHttpAuthenticationResult : HttpAuthenticationResult
	{
		public OAuthHttpAuthenticationResult(HttpAuthenticationStatus status, string authenticationMethod, string token)
			: base(status, authenticationMethod)
		{
			Token = token;
		}

		public string Token { get; }
	}
}
