using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared
{
    public static partial class TaskHelper
    {
        /// <summary>
        /// Lets a task run on without waiting for it; a failure is written to the log.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
