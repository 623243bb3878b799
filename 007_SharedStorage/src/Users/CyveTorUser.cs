using System;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	/// <summary>
	/// User object for CyveTor server
	/// </summary>
	public class CyveTorUser : IUserSource
	{
		readonly string _displayName;


		/// <summary>
		/// Initializes CyveTorUser object.
		/// </summary>
		/// <param name="displayName">Displayed name of the user</param>
		/// <param name="username">Username</param>
		/// <param name="lockSecret">Secret key used in lock tokens</param>
		public CyveTorUser(string username, string displayName, string lockSecret)
		{
			_displayName = displayName;
			Username = username;
			UserKey = username.ToLower();
			LockSecret = lockSecret;
		}


		/// <summary>
		/// Initializes CyveTorUser object.
		/// </summary>
		/// <param name="displayName">Displayed name of the user</param>
		/// <param name="username">Username</param>
		/// <param name="password">Password</param>
		/// <param name="token">User token</param>
		/// <param name="cookieSecret">Secret key used in cookies</param>
		/// <param name="lockSecret">Secret key used in lock tokens</param>
		/// <param name="passwordResetSecret">Secret key used in password resets</param>
		public CyveTorUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret, string passwordResetSecret)
		{
			_displayName = displayName;
			Username = username;
			UserKey = username.ToLower();
			Password = password;
			Token = token;
			CookieSecret = cookieSecret;
			LockSecret = lockSecret;
			PasswordResetSecret = passwordResetSecret;
		}

		/// <summary>
		/// Reset-only account: display name, password, token, cookie and lock secrets all stay
		/// null, and PasswordResetDate is set only here.
		/// </summary>
		public CyveTorUser(string username, string passwordResetSecret, DateTime passwordResetDate)
		{
			Username = username;
			UserKey = username.ToLower();
			PasswordResetSecret = passwordResetSecret;
			PasswordResetDate = passwordResetDate;
		}


		/// <summary>
		/// Type of the user - "CyveTor"
		/// </summary>
		public string UserType
		{
			get { return "CyveTor"; }
		}


		/// <summary>
		/// Username in the form of user key (lower case)
		/// </summary>
		public string UserKey { get; }

		/// <summary>
		/// Username
		/// </summary>
		public string Username { get; }

		/// <summary>
		/// Displayed name of the user
		/// </summary>
		public string DisplayName
		{
			get { return _displayName; }
		}

		/// <summary>
		/// Password
		/// </summary>
		public string Password { get; }

		/// <summary>
		/// User token
		/// </summary>
		public string Token { get; }

		/// <summary>
		/// Cookie secret
		/// </summary>
		public string CookieSecret { get; }

		/// <summary>
		/// Password reset secret
		/// </summary>
		public string PasswordResetSecret { get; }

		/// <summary>
		/// Password reset date
		/// </summary>
		public DateTime? PasswordResetDate { get; }

		/// <summary>
		/// Lock secret
		/// </summary>
		public string LockSecret { get; }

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
		/// Static method which creates a CyveTor object from user claims identity.
		/// </summary>
		/// <param name="identity">Claims identity</param>
		/// <returns>CyveTorUser object</returns>
		/// <exception cref="ArgumentNullException">identity is null</exception>
		public static CyveTorUser Create(ClaimsIdentity identity)
		{
			if (identity == null)
				throw new ArgumentNullException(nameof(identity));

			// FindFirst returns null when the claim is missing, so an identity without
			// NameIdentifier or Name claims throws NullReferenceException here. The lock secret is
			// the empty string, not null.
			return new CyveTorUser(identity.FindFirst(c => c.Type == ClaimTypes.NameIdentifier).Value,
				identity.FindFirst(c => c.Type == ClaimTypes.Name).Value,
				string.Empty);
		}


		/// <summary>
		/// Static method which creates a CyveTor object from email without password.
		/// </summary>
		/// <param name="email">Email</param>
		/// <returns>CyveTorUser object</returns>
		public static CyveTorUser Create(string email)
		{
			// Display name and lock secret are null, so GetUserDetailsAsync returns details with a
			// null name.
			return new CyveTorUser(email, null, null);
		}


		/// <summary>
		/// Static method which creates a CyveTor object from email with password.
		/// </summary>
		/// <param name="email">Email</param>
		/// <param name="password">Password</param>
		/// <returns>CyveTorUser object</returns>
		public static CyveTorUser Create(string email, string password)
		{
			// Only Username, UserKey and Password are set; every secret and the display name are
			// null.
			return new CyveTorUser(email, null, password, null, null, null, null);
		}


		/// <summary>
		/// Validates the email
		/// </summary>
		/// <returns>True if email is valid</returns>
		public bool ValidateEmail()
		{
			// Null or empty is rejected before the regex, because Regex.IsMatch throws on null.
			if (string.IsNullOrEmpty(Username))
				return false;

			string regex = "^[a-z0-9!#$%&'*+/=?^_`{|}~.-]+@[a-z0-9-]+(\\.[a-z0-9-]+)*$";

			// IgnoreCase lets the lower-case character classes accept upper-case letters, so
			// Username is matched as given, not UserKey.
			Regex r = new Regex(regex, RegexOptions.IgnoreCase);
			return r.IsMatch(Username);
		}
	}
}
