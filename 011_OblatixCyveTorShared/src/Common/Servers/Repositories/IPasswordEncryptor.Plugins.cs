namespace Oblatix.CyveTor.Common.Servers.Repositories
{
    /// <summary>
    /// Protects stored passwords; the entropy must be the same for encryption and decryption.
    /// </summary>
    public interface IPasswordEncryptor
    {
        string Encrypt(string password, string entropy);

        string Decrypt(string encryptedPassword, string entropy);
    }
}
