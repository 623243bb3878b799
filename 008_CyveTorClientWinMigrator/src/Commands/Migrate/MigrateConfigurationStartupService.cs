/*
 * Prepares a migration run. It resolves the source database path from the app settings, checks the
 * password against the source, and registers the resulting MigrateConfiguration in the shared
 * Autofac container. It then copies the source into the temp directory with progress reporting,
 * points the stored connection string at a new database file in the temp directory, and commits
 * that to the settings. StopAsync finishes the run: only when MigrationResult.Completed is set
 * does it move that temp database to CyveTorCore.db in the data directory and, when no data file
 * name is configured, delete the source. StartAsync must run before StopAsync, because StopAsync
 * reads the paths that StartAsync fills in.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using CyveTor.Client.Win.Migrator.Infrastructure;
using Autofac;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public class MigrateConfigurationStartupService
        : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly IContainer _container;
        private readonly ProgressReport _progressReport;
        private readonly TempFileHandler _tempFileHandler;
        /// <summary>
        /// These paths and the password are set at the start of StartAsync and read again in
        /// StopAsync.
        /// </summary>
        private string _sourceFilePath;
        private string _targetFilePath;
        private string _intermediateFilePath;
        private string _intermediateFilePathBeforeMove;
        private string _databasePassword;

        private const string _sourceFileName = "CyveTor.sdf";
        private const string _targetFileName = "CyveTorCore.db";

        public MigrateConfigurationStartupService(
            GlobalAppSettings appSettings,
            IContainer container,
            ProgressReport progressReport,
            TempFileHandler tempFileHandler)
        {
            _appSettings = appSettings;
            _container = container;
            _progressReport = progressReport;
            _tempFileHandler = tempFileHandler;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var snapshot = _appSettings.GetSnapshot();

            // A configured data file name overrides the default, so an unset setting gives DataDir
            // combined with CyveTor.sdf.
            string dataFileName = snapshot.Get(Tokens.DataFileName)?.ToString() ?? _sourceFileName;
            _sourceFilePath = Path.Combine(snapshot.DataDir(), dataFileName);
            _intermediateFilePath = Path.Combine(snapshot.TempDir(), GetIntermediateFilePath(dataFileName));
            _targetFilePath = Path.Combine(snapshot.DataDir(), _targetFileName);
            // The migrated database is first built at this temp path and is only moved to
            // _targetFilePath once migration completes.
            _intermediateFilePathBeforeMove = Path.Combine(snapshot.TempDir(), GetIntermediateFilePath(_targetFileName));
            _databasePassword = snapshot.Get(Tokens.DatabasePassword)?.ToString();

            if (!File.Exists(_sourceFilePath))
            {
                MigratorConsoleWriter.Write(
                    new ConsoleEntry.Error($"Source file to migrate from '{_sourceFilePath}' is not found."));
                return StartupServiceStartResult.Error;
            }

            var migrateConfiguration = new MigrateConfiguration(_sourceFilePath, _databasePassword);

            // The password is checked against the source before any copying or settings change
            // happens.
            AssertPassword(migrateConfiguration, cancellationToken);

            var containerBuilder = new ContainerBuilder();
            containerBuilder.RegisterInstance(migrateConfiguration);
            // Update adds the instance to the already-built container, so services resolved after
            // this point can receive MigrateConfiguration.
            containerBuilder.Update(_container);

            MigratorConsoleWriter.Write(new ConsoleEntry.Info("Copying file to temp location..."));

            using (Profiler.Task(nameof(MigrateConfigurationStartupService) + ".CopyDatabaseFile"))
            {
                var fileSize = new FileInfo(_sourceFilePath).Length;
                var reporter = _progressReport.GetReporter(fileSize, totalPct: 3);

                // The temp directory is created first so the copy has somewhere to write.
                if(Directory.Exists(snapshot.TempDir()) == false)
                {
                    Directory.CreateDirectory(snapshot.TempDir());
                }
                await FileHelper.CopyAsync(
                    _sourceFilePath,
                    _intermediateFilePath,
                    overwrite: true,
                    bytesCopiedCallback: reporter,
                    cancellationToken: cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A leftover file from an earlier run is removed so the connection string points at a
            // new file rather than old data.
            if (File.Exists(_intermediateFilePathBeforeMove))
            {
                File.Delete(_intermediateFilePathBeforeMove);
            }

            string connectionString = new SQLiteConnectionStringBuilder
                {
                    DataSource = _intermediateFilePathBeforeMove,
                }.ConnectionString;

            if (!string.IsNullOrEmpty(_databasePassword))
            {
                // The password is appended by hand, quoted by EscapeTwice, rather than set through
                // the builder.
                connectionString = $"{connectionString};Password={EscapeTwice(_databasePassword)}";
            }

            IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterAsync().ConfigureAwait(continueOnCapturedContext: false);
            using (updater)
            {
                updater.Update("StorageVersion", "1.0.x");
                updater.Update(Tokens.ConnectionString, connectionString);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            return StartupServiceStartResult.Ok;
        }

        private void AssertPassword(MigrateConfiguration configuration, CancellationToken cancellationToken)
        {
            var reader = new SourceDatabaseReader(configuration.SourceDatabasePath, configuration.DatabasePassword);
            reader.AssertPassword(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Without a completed migration the temp database stays where it is and the target is
            // untouched, but progress is still reported as complete.
            if (MigrationResult.Completed)
            {
                var snapshot = _appSettings.GetSnapshot();
                MigratorConsoleWriter.Write(
                    new ConsoleEntry.Info($"Moving migrated file {_intermediateFilePathBeforeMove} to {_targetFilePath}"));

                // File.Move throws if a file already exists at the target path, so an existing
                // CyveTorCore.db in the data directory stops the move.
                File.Move(
                    _intermediateFilePathBeforeMove,
                    _targetFilePath);

                if (string.IsNullOrEmpty((string)snapshot.Get(Tokens.DataFileName)))
                {
                    // if default file name is presumed, previously logic was copy source file to temp, migrate and delete original source file from data folder
                    MigratorConsoleWriter.Write(
                       new ConsoleEntry.Info($"remove source file {_sourceFilePath}"));
                    File.Delete(_sourceFilePath);
                }

                MigratorConsoleWriter.Write(
                    new ConsoleEntry.Info("Finished CyveTor rule migration."));
            }

            _progressReport.ReportCompleted();
            return Task.FromResult(true);
        }

        private string GetIntermediateFilePath(string fileName)
        {
            var tempPath = _tempFileHandler.GetFullPath(fileName);
            const string format = "{0}_migration_intermediate_db";

            return PathGenerator.GetNextFreeFilePath(tempPath, format);
        }

        /// <summary>
        /// Wraps the password in double quotes and doubles each embedded quote, so ab"c becomes
        /// "ab""c". Semicolons and quotes then stay inside the connection string value.
        /// </summary>
        private static string EscapeTwice(string password)
        {
            const string format = "\"{0}\"";
            return string.Format(format, password?.Replace("\"", "\"\""));
        }
    }
}
