/*
 * Copies the credentials of an Exchange conversation-history calls timeline from its XML text data
 * into a property dictionary. It deserializes the text and takes the username and encrypted
 * password.
 */
using Oblatix.CyveTor.Shared.Xml;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto;
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeConversationHistoryCalls
{
    public static class ExchangeConversationHistoryCallsHelper
    {
        public const string SourceType = "CyveTor/ExchangeConversationHistoryCalls";

        public static bool MigrateTargetValues(string textData, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<ExchangeConversationHistoryCallsTextData>();
            var exchangeConversationHistoryCallsTextData = xmlSerializer.Deserialize(textData);

            // The nested ExchangeConversationHistoryCalls object must be non-null, or this throws.
            // The password keeps its encrypted form.
            properties = new Dictionary<string, object>
            {
                { "Username", exchangeConversationHistoryCallsTextData.ExchangeConversationHistoryCalls.Username },
                { "EncryptedPassword", exchangeConversationHistoryCallsTextData.ExchangeConversationHistoryCalls.EncryptedPassword }
            };

            return true;
        }
    }
}
