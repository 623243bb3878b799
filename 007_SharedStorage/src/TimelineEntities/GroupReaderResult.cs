/*
 * Holds two keyed collections, one of report groups and one of report folders, each keyed by an
 * integer and created empty with the object.
 */
#region Using Directives

using System.Collections.Generic;
using Shared.Storage.Reporting;

#endregion

namespace Shared.Storage.TimelineEntities
{
    public class GroupReaderResult
    {
        #region Properties

        public IDictionary<int, ReportGroup> Groups { get; } = new Dictionary<int, ReportGroup>();

        public IDictionary<int, ReportFolder> Folders { get; } = new Dictionary<int, ReportFolder>();

        #endregion
    }
}
