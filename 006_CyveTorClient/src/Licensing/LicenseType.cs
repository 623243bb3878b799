namespace CyveTor.Client.Licensing
{
    public enum LicenseType
    {
        Unlicensed,
        Full
    }
}
