// Stands in for the Exchange Web Services client proxy (Exchange365WS) and its server, with only the
// members the calendar plug-in calls. It does not call the address it is given: it answers from the
// mailbox file that MailboxFile names (the host example sets it from its settings):
//   { "userName": "...", "password": "...",
//     "items": [ { "itemId": { "id": "..." }, "subject": "...", "location": "...", "categories": [ "..." ],
//                  "isAllDayEvent": false, "start": "2026-12-14T08:00:00Z", "end": "..." } ] }
// Times are UTC, as the server gives them.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Newtonsoft.Json;

namespace Exchange365WS
{
    public enum DateTimePrecisionType { Seconds, Milliseconds }
    public enum DistinguishedFolderIdNameType { calendar }
    public enum ItemQueryTraversalType { Shallow, Deep }
    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
    public enum ResponseClassType { Success, Warning, Error }

    public class BaseFolderIdType { }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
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

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public object Item { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
    }

    public class FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestVersion, DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
    {
        public FindItemType FindItem { get; } = findItem;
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
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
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

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    /// <summary>
    /// The binding and address are ignored in this stub, unlike the generated WCF client, which
    /// sends each call over that binding to that address. Here every call is answered from
    /// MailboxFile.
    /// </summary>
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
        /// <summary>The mailbox file that stands in for the server.</summary>
        public static string MailboxFile { get; set; }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>The calendar items inside the request's calendar view; wrong credentials get an error message.</summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(MailboxFile), new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc });
            var credentials = ClientCredentials.UserName;
            ResponseMessageType message;
            if (credentials.UserName != mailbox.UserName || credentials.Password != mailbox.Password)
            {
                message = new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = "ErrorAccessDenied", MessageText = "The user name or password is not valid." };
            }
            else
            {
                var view = (CalendarViewType)request.FindItem.Item;
                var items = mailbox.Items.Where(i => i.Start < view.EndDate.ToUniversalTime() && i.End > view.StartDate.ToUniversalTime());
                message = new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Success,
                    ResponseCode = "NoError",
                    RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.ToArray() } },
                };
            }

            return new FindItemResponse { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } } };
        }

        private class Mailbox
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public CalendarItemType[] Items { get; set; } = [];
        }
    }
}
