/*
 * Kinds of report group, stored as a byte to match the reportGroupType parameters.
 */
namespace Shared.Storage.Reporting {
	public enum ReportGroupType : byte {
		Unknown = 0,
		Application = 1,
		Document = 2,
		WebSite = 3,
		ComputerUsage = 4,
		Tag = 5
	}
}
