/*
 * Settings records for a FreshBooks source: SourceFreshBooksTagSourceSettings bundles the OAuth
 * credentials, the chosen projects, an optional date window, rounding options and a grouping
 * option, and it references the other two classes in this file. Of the three classes, only
 * FreshBooksProjectDto carries [Serializable].
 */
using System;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
	public class SourceFreshBooksTagSourceSettings
	{
		public FreshBooksOAuthCredentials FreshBooksOAuthCredentials { get; set; }
		public FreshBooksProjectDto[] ProjectModelItems { get; set; }
		/// <summary>
		/// Both window bounds are nullable, so an unset bound reads as null rather than
		/// DateTime.MinValue.
		/// </summary>
		public DateTime? LastWorkUpdateFrom { get; set; }
		public DateTime? LastWorkUpdateTo { get; set; }
		public bool EnableRounding { get; set; }
		public bool NeverRoundToZero { get; set; }
		public int RoundingPrecisionInMinutes { get; set; }
		public RoundingOption RoundingOption { get; set; }
		public FreshBooksSyncGroupOption GroupByOption { get; set; }
	}

	public class FreshBooksOAuthCredentials
	{
		public string Account { get; set; }
		public string AuthenticationCode { get; set; }
		public string AuthenticationSecret { get; set; }
		public bool IsEncrypted { get; set; }
	}

	[Serializable()]
	public class FreshBooksProjectDto
	{
		public int Id { get; set; }
		public string ProjectName { get; set; }
	}
}
