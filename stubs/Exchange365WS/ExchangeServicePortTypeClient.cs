// Stand-in for the generated EWS (Exchange Web Services) client: only the members the exchange calendar plug-in calls.
// FindItem goes out through WCF (SOAP 1.1, XmlSerializer) to the endpoint the caller gives.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    [ServiceContract(Namespace = Ns.Messages, Name = "ExchangeServicePortType")]
    [XmlSerializerFormat]
    [ServiceKnownType(typeof(DistinguishedFolderIdType))]
    [ServiceKnownType(typeof(CalendarViewType))]
    [ServiceKnownType(typeof(FindItemResponseMessageType))]
    [ServiceKnownType(typeof(CalendarItemType))]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = "http://schemas.microsoft.com/exchange/services/2006/messages/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    internal static class Ns
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ns.Types)] public ExchangeImpersonationType ExchangeImpersonation;
        [MessageHeader(Namespace = Ns.Types)] public SerializedSecurityContextType SerializedSecurityContext;
        [MessageHeader(Namespace = Ns.Types)] public MailboxCultureType MailboxCulture;
        [MessageHeader(Namespace = Ns.Types)] public RequestServerVersion RequestServerVersion;
        [MessageHeader(Namespace = Ns.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = Ns.Types)] public TimeZoneContextType TimeZoneContext;
        [MessageBodyMember(Namespace = Ns.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, SerializedSecurityContextType serializedSecurityContext, MailboxCultureType mailboxCulture,
            RequestServerVersion requestServerVersion, DateTimePrecisionType dateTimePrecision, TimeZoneContextType timeZoneContext, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            SerializedSecurityContext = serializedSecurityContext;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            DateTimePrecision = dateTimePrecision;
            TimeZoneContext = timeZoneContext;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.Messages, Order = 0)] public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Ns.Types)] public class ExchangeImpersonationType { public string PrincipalName; }
    [XmlType(Namespace = Ns.Types)] public class SerializedSecurityContextType { public string UserSid; }
    [XmlType(Namespace = Ns.Types)] public class MailboxCultureType { [XmlText] public string Value; }
    [XmlType(Namespace = Ns.Types)] public class RequestServerVersion { [XmlAttribute] public string Version; }
    [XmlType(Namespace = Ns.Types)] public class TimeZoneContextType { public string TimeZoneDefinition; }
    [XmlType(Namespace = Ns.Types)] public enum DateTimePrecisionType { Seconds, Milliseconds }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0, Namespace = Ns.Messages)] public ItemResponseShapeType ItemShape;
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1, Namespace = Ns.Messages)] public BasePagingType Item;
        [XmlArray(Order = 2, Namespace = Ns.Messages)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types)]
        public BaseFolderIdType[] ParentFolderIds;
        [XmlAttribute] public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Types)] public class ItemResponseShapeType { public DefaultShapeNamesType BaseShape; }
    [XmlType(Namespace = Ns.Types)] public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
    [XmlType(Namespace = Ns.Types)] public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }
    [XmlType(Namespace = Ns.Types)] public abstract class BasePagingType { [XmlAttribute] public int MaxEntriesReturned; [XmlIgnore] public bool MaxEntriesReturnedSpecified; }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarViewType : BasePagingType
    {
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = Ns.Types)] public abstract class BaseFolderIdType { }
    [XmlType(Namespace = Ns.Types)] public class DistinguishedFolderIdType : BaseFolderIdType { [XmlAttribute] public DistinguishedFolderIdNameType Id; }
    /// <summary>
    /// Only calendar and inbox are defined. The service has many more distinguished folder names.
    /// </summary>
    [XmlType(Namespace = Ns.Types)] public enum DistinguishedFolderIdNameType { calendar, inbox }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ns.Types)] public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only Items is mapped here. A grouped reply (Groups) leaves Item null, where the
        /// generated client reads it.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are mapped. Other item kinds in a reply, such as Message, are
        /// skipped by XmlSerializer and give no entries, unlike the generated client.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        [XmlArrayItem("String")] public string[] Categories;
    }

    [XmlType(Namespace = Ns.Types)] public class ItemIdType { [XmlAttribute] public string Id; }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
