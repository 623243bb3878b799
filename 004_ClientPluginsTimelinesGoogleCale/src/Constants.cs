namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Names of the Google calendar timeline's stored settings.
    /// </summary>
    public static class Constants
    {
        public const string GroupColor = "GroupColor";

        public const string CalendarsToShow = "CalendarsToShow";
    }
}
