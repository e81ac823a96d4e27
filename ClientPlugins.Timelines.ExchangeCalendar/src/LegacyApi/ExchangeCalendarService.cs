using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public const string ExchangeCalendarCalendarGroupName = "Exchange calendar";

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var uri = new Uri("https://pool-hr.welritor.ba/EWS/Exchange.asmx");
            var basicHttpBinding = new BasicHttpBinding
            {
                // Auth
                Security = { Mode = BasicHttpSecurityMode.Transport, Transport = { ClientCredentialType = HttpClientCredentialType.Basic } }
            };
            var endpointAddress = new EndpointAddress(uri);
            var webClient = new ExchangeServicePortTypeClient(basicHttpBinding, endpointAddress);

            webClient.ClientCredentials.UserName.UserName = username;
            webClient.ClientCredentials.UserName.Password = password;

            var calendarView = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 256,
                MaxEntriesReturnedSpecified = true,
            };

            return GetCalendarItems(webClient, calendarView);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient webClient, CalendarViewType calendarView)
        {
            var findItem = new FindItemType
            {
                ParentFolderIds = new BaseFolderIdType[]
                {
                    new DistinguishedFolderIdType
                    {
                        Id = DistinguishedFolderIdNameType.calendar
                    }
                },

                ItemShape = new ItemResponseShapeType
                {
                    BaseShape = DefaultShapeNamesType.Default
                },

                Traversal = ItemQueryTraversalType.Shallow,

                Item = calendarView
            };

            var findItemResponse = webClient.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));

            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception($"{Resources.Language.ResourceManager.GetString("EXCHANGE_CALENDAR_PLUGIN_ERROR")}: {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} - {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }

            var arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            if (arrayOfRealItemsType.Items == null)
            {
                return new CalendarItemType[0];
            }

            return arrayOfRealItemsType.Items.Cast<CalendarItemType>();
        }
    }
}
