using System.Linq;
using Oblatix.CyveTor.Shared;
using CyveTor.Client.Win.Migrator.Commands;

namespace CyveTor.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// Reads "command [switch value]...": -DataDir, -DataFileName and -DatabasePassword set the
    /// settings the migration reads; other switches are skipped.
    /// </summary>
    public class CommandLineParser
    {
        private readonly GlobalAppSettings _appSettings;

        public CommandLineParser(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public CommandLineParserResult ParseArguments(string[] arguments)
        {
            var settings = new DynamicSettings();
            for (var i = 1; i + 1 < arguments.Length; i += 2)
            {
                var arg = arguments[i];
                var value = arguments[i + 1];
                foreach (var pair in new[] { ("-DataDir", Tokens.DataDir), ("-DataFileName", Tokens.DataFileName), ("-DatabasePassword", Tokens.DatabasePassword) })
                {
                    if (CommandArgumentHelper.TryParse(arg, value, pair.Item1, v => !string.IsNullOrEmpty(v), v => settings = settings.Update(pair.Item2, v)))
                        break;
                }
            }

            var result = new CommandLineParserResult(arguments.FirstOrDefault() ?? string.Empty, settings);
            _appSettings.AddSource(result);
            return result;
        }
    }
}
