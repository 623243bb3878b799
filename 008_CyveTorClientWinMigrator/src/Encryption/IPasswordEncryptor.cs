namespace CyveTor.Client.Win.Migrator.Encryption
{
    /// <summary>
    /// Reads the server passwords the old client stored protected.
    /// </summary>
    public interface IPasswordEncryptor
    {
        string Decrypt(string encryptedPassword);
    }
}
