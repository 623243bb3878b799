namespace CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// The application behind the active window.
    /// </summary>
    public class ApplicationInfo
    {
        /// <summary>
        /// The executable's file name, e.g. "Revu.exe".
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Null when the executable carries no version.
        /// </summary>
        public int? ProductMajorPart { get; set; }

        public string WindowTitle { get; set; }
    }
}
