/*
 * Plain settings record for an Exchange calendar, with get/set properties and no logic of its own.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto
{
    [System.Serializable]
    public class ExchangeCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }
        public string ExchangeCalendarId { get; set; }

        /// <summary>
        /// XmlSerializer skips Url on both writing and reading, so after XML deserialization it
        /// stays null until code sets it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Url { get; set; }
    }
}
