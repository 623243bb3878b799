/*
 * Fetches calendar items from Exchange Web Services over SOAP. GetCalendarItems builds a client
 * with HTTPS transport security and basic authentication for the given user, and sets a calendar
 * view for the window. GetCalendarItemsFromExchange then sends one FindItem request against the
 * calendar folder and unwraps the items.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using System.Collections.Generic;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using System.Linq;
	using Oblatix.CyveTor.Client.Exchange365WebService;

	public class ExchangeCalendarService 
	{
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			// The endpoint is fixed, so no server discovery is done for the account.
			var endUri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

			BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
			basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
			basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

			EndpointAddress endpointAddress = new EndpointAddress(endUri);
			var exchangeService = new ExchangeServicePortTypeClient(basicHttpBinding,endpointAddress);
			exchangeService.ClientCredentials.UserName.UserName = username;
			exchangeService.ClientCredentials.UserName.Password = password;

			// A calendar view returns each occurrence of a recurring series that overlaps the
			// window. MaxEntriesReturned caps the result at 99 items, and the Specified flag must
			// be set or the cap is not serialized.
			var calendarView = new CalendarViewType {StartDate = from, EndDate = to};
			calendarView.MaxEntriesReturned = 99;
			calendarView.MaxEntriesReturnedSpecified = true;

			return GetCalendarItemsFromExchange(exchangeService, calendarView);
		}

		private static IEnumerable<CalendarItemType> GetCalendarItemsFromExchange(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
		{
			// Identify which folders to search for items.
			FindItemType findFolderRequest = new FindItemType();
			findFolderRequest.ParentFolderIds =
				new BaseFolderIdType[]
				{
					new DistinguishedFolderIdType()
				};

		 

			// Identify the folder to search.
			((DistinguishedFolderIdType)(findFolderRequest.ParentFolderIds[0])).Id = DistinguishedFolderIdNameType.calendar;

			// Identify the type of search to perform.
			findFolderRequest.Traversal = ItemQueryTraversalType.Shallow;

			// Identify the type of properties to return on each item.
			var itemProperties = new ItemResponseShapeType();
			itemProperties.BaseShape = DefaultShapeNamesType.AllProperties;

			findFolderRequest.Item = calendarView;
			findFolderRequest.ItemShape = itemProperties;

			FindItemResponseType findFolderResponse = null;

			// The optional SOAP headers are passed as null, and the response comes back through
			// the out parameter.
			client.FindItem(null, null, null, null, DateTimePrecisionType.Default, findFolderRequest, out findFolderResponse);


			// Only the first response message is checked, which matches the single folder
			// requested. A non-success result becomes an exception carrying the response code and
			// message text.
			if (findFolderResponse.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
				throw new Exception($"Error:\r\n{findFolderResponse.ResponseMessages.Items[0].ResponseCode}\r\n{findFolderResponse.ResponseMessages.Items[0].MessageText}");

			var calendarItems = ((ArrayOfRealItemsType)((FindItemResponseMessageType)findFolderResponse.ResponseMessages.Items[0]).RootFolder.Item);

			// A window with no items yields an empty sequence rather than null.
			if (calendarItems.Items == null)
				return new CalendarItemType[] { };

			// Cast is lazy, so each item is converted only as the caller enumerates.
			return calendarItems.Items.Cast<CalendarItemType>();
		}
	}
}
