using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;


namespace Shared.Storage.Users
{
	/// <summary>
	/// User object for web test server. Neither password, nor identityAssertion is checked, it is assumed you as a test server
	/// will provide valid credentials. Usually for web server testing.
	/// </summary>
	public class TestUser : IUserSource
	{
		readonly string _displayName;


		/// <summary>
		/// Unlike CyveTorUser, the key is stored as given and not lower-cased.
		/// </summary>
		private TestUser(string userKey, string username, string displayName, string userType)
		{
			Username = username;
			_displayName = displayName;
			UserKey = userKey;
			UserType = userType;
		}



		/// <summary>
		/// Type of the user - "Test"
		/// </summary>
		public string UserType { get; }


		/// <summary>
		/// Username in the form of user key (lower case)
		/// </summary>
		public string UserKey { get; }

		/// <summary>
		/// Username
		/// </summary>
		public string Username { get; }



		/// <summary>
		/// Returns task of user details.
		/// </summary>
		/// <param name="timeout">Timeout, after it the task is not waited anymore.</param>
		/// <param name="cancellationToken">Cancellation token used to cancel the task.</param>
		public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			// Completes at once, so timeout and cancellationToken are never observed.
			return Task.FromResult(new UserDetails(_displayName));
		}




		/// <summary>
		/// Static method creating the test user.
		/// </summary>
		/// <param name="username">Username</param>
		/// <param name="displayName">Displayed name</param>
		/// <returns>TestUser object</returns>
		public static TestUser Create(string username, string displayName)
		{
			// The key and the username are the same string, with no lower-casing.
			return new TestUser(username, username, displayName, "Test");
		}


		/// <summary>
		/// Creates a test user from a value appearing as a web request header.
		/// </summary>
		/// <param name="headerValue">Header value containing userKey, username, displayName</param>
		public static TestUser CreateFromWebRequestHeaderValue(string headerValue)
		{
			// A missing or empty header gives null, so callers must handle the case of no test
			// user.
			if (string.IsNullOrEmpty(headerValue))
				return null;

			// Fields are comma-separated and trimmed: "k, Ann , Ann B" gives key "k", username
			// "Ann", display "Ann B", type "Test". A fifth or later field is ignored, and a comma
			// inside a field cannot be escaped.
			var splittedValues = headerValue.Split(',').Select(v => v.Trim()).ToArray();
			// Missing trailing fields become null, except the type, which defaults to "Test".
			return new TestUser(splittedValues.Length > 0 ? splittedValues[0] : null,
								splittedValues.Length > 1 ? splittedValues[1] : null,
								splittedValues.Length > 2 ? splittedValues[2] : null,
								splittedValues.Length > 3 ? splittedValues[3] : "Test");
		}
	}
}
