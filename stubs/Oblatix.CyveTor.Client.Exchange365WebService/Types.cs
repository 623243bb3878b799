// Stand-in for the EWS types generated from Exchange Online's service description (the members
// the calendar plug-in uses).
using System;

namespace Oblatix.CyveTor.Client.Exchange365WebService
{
	public enum DateTimePrecisionType { Default }

	public enum DistinguishedFolderIdNameType { calendar }

	public enum ItemQueryTraversalType { Shallow }

	public enum DefaultShapeNamesType { AllProperties }

	public enum ResponseClassType { Success, Warning, Error }

	public enum ResponseCodeType { NoError }

	public abstract class BaseFolderIdType
	{
	}

	public class DistinguishedFolderIdType : BaseFolderIdType
	{
		public DistinguishedFolderIdNameType Id { get; set; }
	}

	public class ItemResponseShapeType
	{
		public DefaultShapeNamesType BaseShape { get; set; }
	}

	public abstract class BasePagingType
	{
		public int MaxEntriesReturned { get; set; }

		public bool MaxEntriesReturnedSpecified { get; set; }
	}

	public class CalendarViewType : BasePagingType
	{
		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }
	}

	public class FindItemType
	{
		public BaseFolderIdType[] ParentFolderIds { get; set; }

		public ItemQueryTraversalType Traversal { get; set; }

		public BasePagingType Item { get; set; }

		public ItemResponseShapeType ItemShape { get; set; }
	}

	public class FindItemResponseType
	{
		public ArrayOfResponseMessagesType ResponseMessages { get; set; }
	}

	public class ArrayOfResponseMessagesType
	{
		public ResponseMessageType[] Items { get; set; }
	}

	public class ResponseMessageType
	{
		public ResponseClassType ResponseClass { get; set; }

		public ResponseCodeType ResponseCode { get; set; }

		public string MessageText { get; set; }
	}

	public class FindItemResponseMessageType : ResponseMessageType
	{
		public FindItemParentType RootFolder { get; set; }
	}

	public class FindItemParentType
	{
		public object Item { get; set; }
	}

	public class ArrayOfRealItemsType
	{
		public ItemType[] Items { get; set; }
	}

	public class ItemIdType
	{
		public string Id { get; set; }
	}

	public class ItemType
	{
		public ItemIdType ItemId { get; set; }

		public string Subject { get; set; }

		public string[] Categories { get; set; }
	}

	public class CalendarItemType : ItemType
	{
		public DateTime Start { get; set; }

		public DateTime End { get; set; }

		public bool IsAllDayEvent { get; set; }

		public string Location { get; set; }
	}
}
