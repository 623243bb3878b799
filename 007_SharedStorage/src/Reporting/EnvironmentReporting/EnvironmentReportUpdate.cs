/*
 * Bundles one batch of environment report changes under a RandomSequence timestamp: environments
 * to create, environments to update, and strings naming environments to delete.
 */
using CyveTor.Storage;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    public class EnvironmentReportUpdate
    {
        /// <summary>
        /// The array references are stored without null checks or copying, so later changes to the
        /// arrays show through.
        /// </summary>
        public EnvironmentReportUpdate(RandomSequence timestamp, ReportEnvironment[] createEnvironments, ReportEnvironment[] updateEnvironments, string[] deleteEnvironments)
        {
            Timestamp = timestamp;
            CreateEnvironments = createEnvironments;
            UpdateEnvironments = updateEnvironments;
            DeleteEnvironments = deleteEnvironments;
        }

        public RandomSequence Timestamp { get; }

        public ReportEnvironment[] CreateEnvironments { get; }

        public ReportEnvironment[] UpdateEnvironments { get; }

        public string[] DeleteEnvironments { get; }
    }
}
