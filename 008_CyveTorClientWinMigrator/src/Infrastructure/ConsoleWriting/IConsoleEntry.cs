namespace CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting
{
    /// <summary>
    /// One line for the console; errors go to the error stream.
    /// </summary>
    public interface IConsoleEntry
    {
        string Text { get; }
        bool IsError { get; }
    }
}
