/*
 * Stores timesheets by owner. It reads all timesheets of an owner, saves one and returns a
 * Timesheet, and deletes one by id or all of an owner, each delete returning an int.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Timesheets
{
    public interface ITimesheetDatabase
    {
        Task<Timesheet[]> GetAllByOwnerIdAsync(
            int ownerId,
            CancellationToken cancellationToken);

        Task<Timesheet> SaveAsync(
            Timesheet timesheet,
            CancellationToken cancellationToken);

        Task<int> DeleteAsync(
            int timeSheetId,
            CancellationToken cancellationToken);

        Task<int> DeleteAllByOwnerIdAsync(
            int ownerId,
            CancellationToken cancellationToken);
    }
}
