namespace Oblatix.CyveTor.Shared.DocumentTracking
{
    /// <summary>
    /// The document a window shows: its name, the group (folder, site) it belongs to, and its type
    /// from DocumentTypes.
    /// </summary>
    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
    }
}
