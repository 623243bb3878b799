/*
 * Wrapper holding one ExchangeCalendar; the property stays null unless it is set or deserialized.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto
{
    [Serializable()]
    public class ExchangeCalendarTextData
    {
        public ExchangeCalendar ExchangeCalendar { get; set; }
    }
}
