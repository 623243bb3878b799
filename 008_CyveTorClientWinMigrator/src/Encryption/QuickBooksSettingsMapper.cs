/*
 * Copies the QuickBooks export settings read from the source database into the shared
 * QuickBooksSettings type. A single read goes through SourceDatabaseReader with the caller's
 * cancellation token. When that read yields null, the method returns null; otherwise each field is
 * copied one to one into a new object.
 */
using Shared.Storage.QuickBooksSettings;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;

namespace Encryption
{
    internal class QuickBooksSettingsMapper
    {
        public static Shared.Storage.QuickBooksSettings.QuickBooksSettings MapQuickBooksSettings(
            SourceDatabaseReader sourceDatabaseReader,
            System.Threading.CancellationToken cancellationToken)
        {
            var sourceQuickBooksExportSettings = sourceDatabaseReader.GetQuickBooksExportSettings(cancellationToken);

            // Callers must handle a null result, which stands for no source settings, not an empty
            // settings object.
            if (sourceQuickBooksExportSettings == null)
            {
                return null;
            }

            // Each value is copied as is with no conversion or defaulting, so nulls or empty
            // values in the source carry over unchanged.
            var result = new Shared.Storage.QuickBooksSettings.QuickBooksSettings
            {
                JobItem = sourceQuickBooksExportSettings.JobItem,
                JobText = sourceQuickBooksExportSettings.JobText,
                EmployeeItem = sourceQuickBooksExportSettings.EmployeeItem,
                EmployeeText = sourceQuickBooksExportSettings.EmployeeText,
                ServiceItemItem = sourceQuickBooksExportSettings.ServiceItemItem,
                ServiceItemText = sourceQuickBooksExportSettings.ServiceItemText,
                IsItemUnderJob = sourceQuickBooksExportSettings.IsItemUnderJob,
                PayrollItemItem = sourceQuickBooksExportSettings.PayrollItemItem,
                PayrollItemText = sourceQuickBooksExportSettings.PayrollItemText,
                NotesItem = sourceQuickBooksExportSettings.NotesItem,
                NotesText = sourceQuickBooksExportSettings.NotesText,
                BillableItem = sourceQuickBooksExportSettings.BillableItem,
                Billable = sourceQuickBooksExportSettings.Billable
            };

            return result;
        }
    }
}
