using System.Dynamic;
using CyveTor.Storage;

namespace Shared.Storage.Reporting
{
	public class ReportFolder
	{
		public int FolderId { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public string Color { get; set; }
		public string SourceId { get; set; }
		public RandomSequence CurrentChangeId { get; set; }
		public ExpandoObject Other { get; set; }
	}

	public class ReportGroup
	{
		public int GroupId { get; set; }
		public byte ReportGroupType { get; set; }
		public string KeyHash { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public string Color { get; set; }
		public bool SkipColor { get; set; }
		public byte[] Icon16 { get; set; }
		public byte[] Icon32 { get; set; }
		public int? FolderId { get; set; }
		public string GroupType { get; set; }
		public bool? IsBillable { get; set; }
		public int CommonId { get; set; }
		public string SourceId { get; set; }
		public RandomSequence CurrentChangeId { get; set; }
		public ExpandoObject Other { get; set; }
	}

	public class ReportGroupList
	{
		public int GroupListId { get; set; }
		public byte ReportGroupType { get; set; }
		public string KeyHash { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public string Color { get; set; }
		public bool? IsBillable { get; set; }
		public int CommonId { get; set; }
		public string SourceId { get; set; }
		public RandomSequence CurrentChangeId { get; set; }
		public ExpandoObject Other { get; set; }
		/// <summary>
		/// In display order.
		/// </summary>
		public int[] GroupIds { get; set; }
	}
}
