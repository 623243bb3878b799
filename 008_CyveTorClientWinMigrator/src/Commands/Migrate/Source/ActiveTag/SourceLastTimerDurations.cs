using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
	public class SourceLastTimerDurations
	{
		public List<KeyValuePair<string, TimeSpan>> LastTimerDurationList { get; set; }
	}
}
