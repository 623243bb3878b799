// Stand-in for the client generated from Exchange Online's EWS service description: FindItem
// answers from the calendar folder items handed to Exchange365Mailboxes for the signed-in user, and never
// calls the endpoint address.
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace Oblatix.CyveTor.Client.Exchange365WebService
{
	public class ExchangeServicePortTypeClient
	{
		public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
		{
			Binding = binding;
			RemoteAddress = remoteAddress;
		}

		public Binding Binding { get; }

		public EndpointAddress RemoteAddress { get; }

		public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

		public void FindItem(
			object exchangeImpersonation,
			object serializedSecurityContext,
			object mailboxCulture,
			object requestVersion,
			DateTimePrecisionType dateTimePrecision,
			FindItemType findItem,
			out FindItemResponseType findItemResult)
		{
			var mailbox = Exchange365Mailboxes.Find(ClientCredentials.UserName.UserName, ClientCredentials.UserName.Password);
			if (mailbox == null)
				throw new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Basic'.");

			var view = (CalendarViewType)findItem.Item;
			var start = view.StartDate.ToUniversalTime();
			var end = view.EndDate.ToUniversalTime();
			var items = mailbox
				.Where(i => i.Start.ToUniversalTime() < end && i.End.ToUniversalTime() > start)
				.OrderBy(i => i.Start.ToUniversalTime())
				.Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
				.ToArray();
			var message = new FindItemResponseMessageType
			{
				ResponseClass = ResponseClassType.Success,
				ResponseCode = ResponseCodeType.NoError,
				RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
			};

			findItemResult = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } };
		}
	}
}
