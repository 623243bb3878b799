namespace Oblatix.CyveTor.Shared.DocumentTracking
{
    /// <summary>
    /// Also the keys of the built-in folders of the documents timeline.
    /// </summary>
    public static partial class DocumentTypes
    {
        public const string File = "CyveTor/Files";
        public const string WebSite = "CyveTor/WebSites";
    }
}
