namespace CyveTor.Client.Licensing
{
    public class LicenseChanged
    {
        public LicenseChanged(License licenseBeforeChange, License licenseAfterChange)
        {
            LicenseBeforeChange = licenseBeforeChange;
            LicenseAfterChange = licenseAfterChange;
        }

        public License LicenseBeforeChange { get; }

        public License LicenseAfterChange { get; }
    }
}
