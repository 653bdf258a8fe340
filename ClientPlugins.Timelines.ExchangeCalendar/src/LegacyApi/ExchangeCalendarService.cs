/*
 * Fetches calendar entries in a time window from an Exchange Web Services endpoint by sending one
 * FindItem request with the given user name and password. The static method builds an HTTPS
 * binding with Basic authentication, a calendar view bounded by the window, and a shallow search
 * of the calendar folder. The first response message decides the result: a non-success class
 * becomes an exception, no items an empty array, otherwise the items cast to calendar items.
 */
using Exchange365WS;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri webservice = new Uri("https://webmail.example/EWS/Exchange.asmx");

            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            // Transport security makes the binding require an https address and carry the Basic
            // credentials over that connection.
            basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            EndpointAddress ea = new EndpointAddress(webservice);
            ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(basicHttpBinding, ea);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            // The Specified flag is needed for the serializer to send the 15000 cap at all; a
            // calendar view also returns recurring meetings as separate occurrences.
            CalendarViewType schedulePeriod = new CalendarViewType() { StartDate = from, EndDate = to, MaxEntriesReturned = 15000, MaxEntriesReturnedSpecified = true };

            ItemResponseShapeType itemType = new ItemResponseShapeType();
            itemType.BaseShape = DefaultShapeNamesType.Default;

            FindItemType findCalendarRequest = new FindItemType();
            findCalendarRequest.ParentFolderIds = new DistinguishedFolderIdType[1] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)findCalendarRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            // Shallow limits the search to items directly in the calendar folder, not its
            // subfolders.
            findCalendarRequest.Traversal = ItemQueryTraversalType.Shallow;
            findCalendarRequest.Item = schedulePeriod;
            findCalendarRequest.ItemShape = itemType;

            FindItemResponse findItemResponse = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findCalendarRequest));

            // Only the first response message is checked because the request names a single
            // folder.
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format(
                    "Find Error: ResponseCode: {0} MessageText: {1}",
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                    findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText
                    ));
            }

            // No grouping is requested, so the root folder's content is read as a plain item
            // array.
            ArrayOfRealItemsType realItems = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            if (realItems.Items == null)
            {
                return new CalendarItemType[0];
            }

            // Cast is deferred, so an item that is not a calendar item throws only when the caller
            // enumerates it.
            return realItems.Items.Cast<CalendarItemType>();
        }
    }
}
