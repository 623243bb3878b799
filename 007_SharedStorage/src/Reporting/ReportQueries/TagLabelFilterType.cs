/*
 * Three label filter modes for tag reports; None is zero, so it is the default.
 */
namespace Shared.Storage.Reporting.ReportQueries
{
    public enum TagLabelFilterType
    {
        None = 0,
        ShouldContainOnly = 1,
        ShouldNotContain = 2,
    }
}
