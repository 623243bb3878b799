/*
 * Exchange call history record with a name, username and encrypted password string, but no Color
 * or id field, unlike ExchangeCalendar.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto
{
    [System.Serializable]
    public class ExchangeConversationHistoryCalls
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Excluded from XmlSerializer output and input, so Url is null after loading from XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Url { get; set; }
    }
}
