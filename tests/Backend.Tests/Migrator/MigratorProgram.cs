using System;
using System.IO;
using CyveTor.Client.Win.Migrator;
using CyveTor.Client.Win.Migrator.Commands.Migrate;
using Xunit;

namespace Backend.Tests.Migrator
{
    /// <summary>
    /// Runs the migrator's own Main with the given arguments and keeps what it writes.
    /// </summary>
    internal static class MigratorProgram
    {
        public static (int ExitCode, string Output, string Error) Run(params string[] arguments)
        {
            MigrationResult.Completed = false;
            var output = new StringWriter();
            var error = new StringWriter();
            var (previousOutput, previousError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var exitCode = (int)typeof(ApplicationController).Assembly.EntryPoint.Invoke(null, new object[] { arguments });
                return (exitCode, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(previousOutput);
                Console.SetError(previousError);
            }
        }
    }

    /// <summary>
    /// The migrator's runs share the console and a process-wide result flag.
    /// </summary>
    [CollectionDefinition(nameof(MigratorProgram), DisableParallelization = true)]
    public class MigratorProgramCollection
    {
    }
}
