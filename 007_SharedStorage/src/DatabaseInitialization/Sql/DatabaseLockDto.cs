/*
 * Plain data holder pairing a process id with a process name, built empty and then filled through
 * its settable properties.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
    class DatabaseLockDto
    {
        #region Public Constructors

        public DatabaseLockDto()
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        #endregion Public Properties
    }
}
