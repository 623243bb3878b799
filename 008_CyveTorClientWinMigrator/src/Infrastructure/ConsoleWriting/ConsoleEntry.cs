namespace CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting
{
    /// <summary>
    /// The kinds of lines the migrator writes.
    /// </summary>
    public static class ConsoleEntry
    {
        public class Info : IConsoleEntry
        {
            public Info(string message)
            {
                Text = message;
            }

            public string Text { get; }
            public bool IsError => false;
        }

        public class Error : IConsoleEntry
        {
            public Error(string message)
            {
                Text = message;
            }

            public string Text { get; }
            public bool IsError => true;
        }

        public class Progress : IConsoleEntry
        {
            public Progress(int percent)
            {
                Percent = percent;
            }

            public int Percent { get; }
            public string Text => $"Progress: {Percent}%";
            public bool IsError => false;
        }
    }
}
