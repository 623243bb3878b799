/*
 * Represents a Windows account as a user source, keyed by its security identifier string. Create
 * builds one from a WindowsIdentity and rejects anonymous identities that have no User SID.
 * GetUserDetailsAsync runs the optional display-name lookup under a time limit and falls back to
 * the stored account name.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	public class WindowsUser : IUserSource
	{
		/// <summary>
		/// This field is optional; when it is null, GetUserDetailsAsync uses Username directly.
		/// </summary>
		private readonly Func<string, CancellationToken, Task<string>> _getDisplayNameBySidAsync;

		public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
		{
			UserKey = securityId;
			Username = username;
			_getDisplayNameBySidAsync = getDisplayNameBySidAsync;
		}

		public string UserType => "Windows";
		public string UserKey { get; }
		public string Username { get; }

		public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
		{
			if (windowsIdentity == null)
				throw new ArgumentNullException(nameof(windowsIdentity));

			if (windowsIdentity.User == null)
				throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

			return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
		}

		public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			// Linking the source to the caller's token means either caller cancellation or the
			// timeout cancels the lookup. The using block disposes the source once the details are
			// built.
			using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				cancellationTokenSource.CancelAfter(timeout);
				var token = cancellationTokenSource.Token;

				string username = null;
				if (_getDisplayNameBySidAsync != null)
				{
					username = await _getDisplayNameBySidAsync(UserKey, token);
				}

				// A null or empty lookup result, or having no callback at all, falls back to
				// Username.
				if (string.IsNullOrEmpty(username))
				{
					username = Username;
				}

				return new UserDetails(username);
			}
		}
	}
}
