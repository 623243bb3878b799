using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// The command word and the settings its switches gave, a settings layer over the defaults.
    /// </summary>
    public class CommandLineParserResult : IDynamicSettingsSource
    {
        public CommandLineParserResult(string command, DynamicSettings settings)
        {
            Command = command;
            Settings = settings;
        }

        public string Command { get; }

        public DynamicSettings Settings { get; }
    }
}
