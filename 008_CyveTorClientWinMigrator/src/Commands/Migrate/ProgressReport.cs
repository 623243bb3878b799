/*
 * Combines several weighted progress counters into one overall percentage, which is written to the
 * console only when it changes. Each reporter owns a share of the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	public class ProgressReport
	{
		private readonly List<ProgressCounter> progressReports = new List<ProgressCounter>();

		private int currentPercent;



		#region ctor
		public ProgressReport()
		{

		}
		#endregion



		#region Public methods
		public Action<long> GetReporter(long totalValue, double totalPct)
		{
			var counter = new ProgressCounter();
			progressReports.Add(counter);
			return s =>
			       {
						  // The value is clamped to the range 0 to totalValue and scaled to this
						  // share. For example, totalValue 200, totalPct 40 and s 50 give 10. A
						  // totalValue of 0 counts as the full share.
						  counter.CurrentPct = totalValue == 0L ? totalPct : Math.Max(Math.Min(s, totalValue), 0L) * totalPct / totalValue;
				       this.Report(Convert.ToInt32(progressReports.Sum(v => v.CurrentPct)));
			       };
		}

		public void ReportCompleted()
		{
			this.Report(100);
		}
		#endregion



		#region Private methods
		private void Report(int progressPercent)
		{
			// Skips the console write when the rounded sum has not changed.
			if (this.currentPercent != progressPercent)
			{
				this.currentPercent = progressPercent;
				MigratorConsoleWriter.Write(new ConsoleEntry.Progress(progressPercent));
			}
		}
		#endregion


		private class ProgressCounter
		{
			public double CurrentPct { get; set; }
		}
	}
}
