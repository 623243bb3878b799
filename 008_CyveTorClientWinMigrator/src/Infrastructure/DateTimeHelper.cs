using System;

namespace CyveTor.Client.Win.Migrator.Infrastructure
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// The old database keeps each time twice, local and UTC; their difference is the offset.
        /// </summary>
        public static DateTimeOffset CreateDateTimeOffset(DateTime localTimestamp, DateTime utcTimestamp)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(localTimestamp, DateTimeKind.Unspecified), localTimestamp - utcTimestamp);
        }
    }
}
