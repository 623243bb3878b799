// Stand-in for the desktop client's password protection (Windows data protection, not available
// here): AES with a key derived from the entropy, the random IV stored before the cipher text.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Common.Servers.Repositories
{
	public class PasswordEncryptor : IPasswordEncryptor
	{
		public string Encrypt(string password, string entropy)
		{
			using (var aes = CreateAes(entropy))
			{
				var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(password), aes.IV);
				return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
			}
		}

		/// <summary>
		/// Throws CryptographicException when the entropy differs from the one used to encrypt.
		/// </summary>
		public string Decrypt(string encryptedPassword, string entropy)
		{
			var bytes = Convert.FromBase64String(encryptedPassword);
			using (var aes = CreateAes(entropy))
				return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
		}

		private static Aes CreateAes(string entropy)
		{
			var aes = Aes.Create();
			aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(entropy ?? ""));
			return aes;
		}
	}
}
