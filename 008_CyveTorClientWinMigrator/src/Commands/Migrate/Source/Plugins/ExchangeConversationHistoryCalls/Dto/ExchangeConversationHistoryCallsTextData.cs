/*
 * Single-property wrapper around ExchangeConversationHistoryCalls, shaped like
 * ExchangeCalendarTextData so both serialize as a nested object.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto
{
    [System.Serializable()]
    public class ExchangeConversationHistoryCallsTextData
    {
        public ExchangeConversationHistoryCalls ExchangeConversationHistoryCalls { get; set; }
    }
}
