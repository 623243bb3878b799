/*
 * A property bag that FreshBooksHelper.MigrateDocument fills field by field from the source
 * FreshBooks settings and then serializes with Newtonsoft.Json. Because of that, the public
 * property names and types decide the shape of the migrated settings JSON. No property validates
 * or derives anything; each one stores exactly what it is given.
 */
using System;
using Oblatix.CyveTor.Shared.TimeSheet;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public class FreshBooksTagSourceSettings
    {
        private FreshBooksOAuthCredentials freshBooksOAuthCredentials;
        private FreshBooksProjectDto[] projectModelItems;
        private DateTime? lastWorkUpdateFrom;
        private DateTime? lastWorkUpdateTo;
        private bool enableRounding;
        private bool neverRoundToZero;
        private int roundingPrecisionInMinutes;
        private RoundingOption roundingOption;
        private FreshBooksSyncGroupOption groupByOption;
        private FreshBooksDailyTimeEntryPerProjectDocument[] documents;

        /// <summary>
        /// The parameterless constructor lets the object be built with an object initializer, as
        /// MigrateDocument does, and by JSON deserialization.
        /// </summary>
        public FreshBooksTagSourceSettings()
        {
        }

        public FreshBooksOAuthCredentials FreshBooksOAuthCredentials
        {
            get => freshBooksOAuthCredentials;
            set => freshBooksOAuthCredentials = value;
        }

        /// <summary>
        /// Assigned directly from the source settings, with no per-item conversion, so the same
        /// array instance is shared.
        /// </summary>
        public FreshBooksProjectDto[] ProjectModelItems
        {
            get => projectModelItems;
            set => projectModelItems = value;
        }

        /// <summary>
        /// Both bounds are nullable and copied as they are, so a missing bound stays null.
        /// </summary>
        public DateTime? LastWorkUpdateFrom
        {
            get => lastWorkUpdateFrom;
            set => lastWorkUpdateFrom = value;
        }

        public DateTime? LastWorkUpdateTo
        {
            get => lastWorkUpdateTo;
            set => lastWorkUpdateTo = value;
        }

        public bool EnableRounding
        {
            get => enableRounding;
            set => enableRounding = value;
        }

        public bool NeverRoundToZero
        {
            get => neverRoundToZero;
            set => neverRoundToZero = value;
        }

        /// <summary>
        /// Copied from the source without a range check, so a zero or negative value passes through
        /// unchanged.
        /// </summary>
        public int RoundingPrecisionInMinutes
        {
            get => roundingPrecisionInMinutes;
            set => roundingPrecisionInMinutes = value;
        }

        public RoundingOption RoundingOption
        {
            get => roundingOption;
            set => roundingOption = value;
        }

        public FreshBooksSyncGroupOption GroupByOption
        {
            get => groupByOption;
            set => groupByOption = value;
        }

        /// <summary>
        /// Filled from the separately read daily documents rather than from the source settings
        /// JSON, and each Index is in date;projectId form.
        /// </summary>
        public FreshBooksDailyTimeEntryPerProjectDocument[] Documents
        {
            get => documents;
            set => documents = value;
        }
    }
}
