using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared
{
    public static partial class HashHelper
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// SHA-1 of the UTF-8 text, written in base 32 without padding.
        /// </summary>
        public static string GetHashAsBase32String(string value)
        {
            byte[] hash;
            using (var sha1 = SHA1.Create())
                hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(value));

            var result = new StringBuilder((hash.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (var b in hash)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            return result.ToString();
        }
    }
}
