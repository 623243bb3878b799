/*
 * Copies an Exchange calendar timeline's settings from its XML text data into a property
 * dictionary. The text is deserialized into the source DTO, and four fields of its nested
 * ExchangeCalendar object are copied.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Xml;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeCalendar
{
    public static class ExchangeCalendarHelper
    {
        public const string SourceType = "CyveTor/ExchangeCalendar";

        public static bool MigrateTargetValues(string textData, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<ExchangeCalendarTextData>();
            var exchangeCalendarTextData = xmlSerializer.Deserialize(textData);

            // The password is carried over in its encrypted form, as read. The nested
            // ExchangeCalendar object must be non-null, or building the dictionary throws.
            properties = new Dictionary<string, object>
            {
                { "Color", exchangeCalendarTextData.ExchangeCalendar.Color },
                { "Username", exchangeCalendarTextData.ExchangeCalendar.Username },
                { "EncryptedPassword", exchangeCalendarTextData.ExchangeCalendar.EncryptedPassword },
                { "ExchangeCalendarId", exchangeCalendarTextData.ExchangeCalendar.ExchangeCalendarId }
            };

            return true;
        }
    }
}
