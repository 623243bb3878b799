/*
 * Holds two strings for a Moves source, a credential and its data, with no parsing here.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves
{
	[Serializable()]
	public class MovesTextData
	{
		public string Credential { get; set; }
		public string MovesData { get; set; }
	}
}
