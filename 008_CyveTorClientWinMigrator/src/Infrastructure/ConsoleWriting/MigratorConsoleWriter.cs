using System;

namespace CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting
{
    public static class MigratorConsoleWriter
    {
        private static readonly object Sync = new object();

        public static void Write(IConsoleEntry entry)
        {
            // Steps write from background tasks too, so lines are written one at a time.
            lock (Sync)
            {
                (entry.IsError ? Console.Error : Console.Out).WriteLine(entry.Text);
            }
        }
    }
}
