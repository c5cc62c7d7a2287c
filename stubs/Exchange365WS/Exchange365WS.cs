// Stand-in of the Exchange web service proxy (the generated Exchange365WS client): the called types only.
// No network call: FindItem answers from the mailbox file that EXCHANGE_WS_MAILBOX names,
// {"user", "password", "items": [CalendarItemType...]}, with times in UTC.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Newtonsoft.Json;

namespace Exchange365WS
{
    public class ExchangeServicePortTypeClient
    {
        /// <summary>
        /// Binding and address are ignored in this stub; the generated WCF client sends each call
        /// to that address over that binding.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
        }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>The calendar items that overlap the view, at most MaxEntriesReturned, by start;
        /// a wrong login is refused as the server's 401 to Basic authentication is.</summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(Environment.GetEnvironmentVariable("EXCHANGE_WS_MAILBOX")));
            if (ClientCredentials.UserName.UserName != mailbox.User || ClientCredentials.UserName.Password != mailbox.Password)
                throw new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Basic'. The authentication header received from the server was 'Basic Realm=\"\"'.");

            var view = (CalendarViewType)request.FindItem.Item;
            ResponseMessageType message;
            if (view.EndDate < view.StartDate)
                message = new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = "ErrorCalendarEndDateIsEarlierThanStartDate", MessageText = "EndDate is earlier than StartDate" };
            else
            {
                var items = mailbox.Items
                    .Where(i => i.Start < view.EndDate.ToUniversalTime() && i.End > view.StartDate.ToUniversalTime())
                    .OrderBy(i => i.Start)
                    .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                    .ToArray();
                message = new FindItemResponseMessageType { RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } } };
            }

            return new FindItemResponse { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } } };
        }

        /// <summary>No channel is opened here, so closing or aborting leaves nothing to release.</summary>
        public void Close()
        {
        }

        public void Abort()
        {
        }

        private class Mailbox
        {
            public string User { get; set; }
            public string Password { get; set; }
            public CalendarItemType[] Items { get; set; }
        }
    }

    public class FindItemRequest
    {
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            // Only findItem is kept here; the generated request also keeps the other values as its
            // header fields.
            FindItem = findItem;
        }

        public FindItemType FindItem { get; }
    }

    public class FindItemType
    {
        public ItemQueryTraversalType Traversal { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public DistinguishedFolderIdType[] ParentFolderIds { get; set; }
        public object Item { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public enum DefaultShapeNamesType { Default }

    public enum ItemQueryTraversalType { Shallow }

    public enum DateTimePrecisionType { Seconds }

    public enum DistinguishedFolderIdNameType { calendar }

    public class DistinguishedFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum ResponseClassType { Success, Error }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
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
        public string ResponseCode { get; set; }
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

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }
}
