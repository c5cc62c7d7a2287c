using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(
            string username,
            string password,
            DateTime from,
            DateTime to)
        {
            // The endpoint is fixed here, so every call goes to this one server whatever user is
            // passed in.
            var endPointBroker = new Uri("https://webmail.ad.us.es/EWS/Exchange.asmx");
            // Transport mode puts the exchange over HTTPS, and Basic sends the name and password
            // in each request.
            var httpBinding = new BasicHttpBinding
            {
                Security =
                        {
                            Mode = BasicHttpSecurityMode.Transport,
                            Transport = { ClientCredentialType = HttpClientCredentialType.Basic }
                        }
            };
            var endpointAddress = new EndpointAddress(endPointBroker);
            var client = new Exchange365WS.ExchangeServicePortTypeClient(httpBinding, endpointAddress);

            //Credentials
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            var calendarView = new Exchange365WS.CalendarViewType()
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 1000,
                MaxEntriesReturnedSpecified = true
            };

            var request = new Exchange365WS.FindItemType();
            request.Traversal = Exchange365WS.ItemQueryTraversalType.Shallow;
            request.ItemShape = new Exchange365WS.ItemResponseShapeType() { BaseShape = Exchange365WS.DefaultShapeNamesType.Default };
            // Only the user's own default calendar folder is searched, and Shallow leaves out its
            // subfolders.
            request.ParentFolderIds = new Exchange365WS.DistinguishedFolderIdType[] { new Exchange365WS.DistinguishedFolderIdType() { Id = Exchange365WS.DistinguishedFolderIdNameType.calendar } };
            request.Item = calendarView;
            Exchange365WS.FindItemResponse resultsCalendar;
            // The client is closed after the call, or aborted when the call fails.
            try
            {
                resultsCalendar = client.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, Exchange365WS.DateTimePrecisionType.Seconds, null, request));
                client.Close();
            }
            catch
            {
                client.Abort();
                throw;
            }
            // Only the first response message is checked, since a single folder was queried.
            if (resultsCalendar.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != Exchange365WS.ResponseClassType.Success)
            {
                throw new Exception($"No se pudo obtener los items de la agenda ({resultsCalendar.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}): {resultsCalendar.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }
            var result = (Exchange365WS.FindItemResponseMessageType)resultsCalendar.FindItemResponse1.ResponseMessages.Items[0];
            var calendarItems = (Exchange365WS.ArrayOfRealItemsType)result.RootFolder.Item;
            // An empty range gives a null Items array rather than an empty one, so it is mapped to
            // no entries here.
            if(calendarItems.Items == null)
            {
                return new Exchange365WS.CalendarItemType[] { };
            }
            return calendarItems.Items.Cast<Exchange365WS.CalendarItemType>();
        }
    }
}
