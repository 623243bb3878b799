/*
 * Console entry point: it turns Ctrl+C into a cancellation token, builds the service locator from
 * this assembly, parses the arguments and passes them to ApplicationController. Main blocks on
 * that asynchronous run, and the returned integer becomes the process exit code.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator;
using CyveTor.Client.Win.Migrator.CommandLineParsing;
using CyveTor.Client.Win.Migrator.Infrastructure;

namespace Encryption
{
    internal class Program
    {
        private static bool _isDebug;

        /// <summary>
        /// Started during type initialization, so its elapsed time spans nearly the whole run when
        /// handed to ProfilerController.Stop.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Stopwatch = System.Diagnostics.Stopwatch.StartNew();

        private static int Main(string[] arguments)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            System.Console.CancelKeyPress += (s, e) =>
            {
                // Setting Cancel keeps the process from being killed on Ctrl+C; the token is
                // cancelled instead, so the running services can wind down and the stop step still
                // runs.
                e.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            // Blocking with Result means an exception from RunAsync reaches Main wrapped in an
            // AggregateException.
            var result = RunAsync(arguments, cancellationTokenSource.Token).Result;

            if (_isDebug)
            {
                ProfilerController.Stop(() => Stopwatch.Elapsed);
                ApplicationLog.WriteInfo(string.Format("ExitCode: {0}", result));
                ApplicationLog.WriteShutdownInfo();
            }

            return result;
        }

        private static async Task<int> RunAsync(string[] arguments, CancellationToken cancellationToken)
        {
            // Only this program's assembly is added, so its modules decide which services,
            // including CommandLineParser, the locator can provide.
            var serviceLocator = new ApplicationConfigurator()
                .WithAssembly(typeof(Program).Assembly)
                .Configure();

            var commandLineParser = serviceLocator.Get<CommandLineParser>();
            var commandLineParserResult = commandLineParser.ParseArguments(arguments);

            var applicationController = new ApplicationController(
                serviceLocator.Get<StartupServiceController>(),
                commandLineParserResult,
                serviceLocator.Get<IStartupServiceRegistry>());

            // Returns 0 or 1, or ApplicationController's own code for an unknown command.
            return await applicationController.RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
