namespace CyveTor.Client.Win.Migrator.Encryption
{
    /// <summary>
    /// The old client protected server passwords without entropy, through the client's own
    /// password protection.
    /// </summary>
    public class PasswordEncryptor : IPasswordEncryptor
    {
        private readonly Oblatix.CyveTor.Common.Servers.Repositories.IPasswordEncryptor _passwordEncryptor =
            new Oblatix.CyveTor.Common.Servers.Repositories.PasswordEncryptor();

        public string Decrypt(string encryptedPassword)
        {
            return _passwordEncryptor.Decrypt(encryptedPassword, null);
        }
    }
}
