/*
 * Calls three operations of a SOAP web service. Each method packs its arguments into an object
 * array in the declared parameter order and passes it to SoapHttpClientProtocol.Invoke. Invoke
 * sends them as wrapped document/literal elements in the Namespace below, and the method casts
 * element 0 of the returned array to its result type. The URL is read from settings once, in the
 * constructor, so a changed setting reaches only proxies created afterwards. The classes and enum
 * after the proxy give the XML shape of SendMixedMode's array arguments.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace BRIRONIX.RFParser.Service.FXAPI
{
    /// <summary>
    /// Client proxy of the fax server's SOAP 1.1 web service (document/literal), as a web reference
    /// generates it, with only the methods the service calls. Its URL comes from the settings.
    /// </summary>
    [WebServiceBinding(Name = "wfApiSoap", Namespace = wfApi.Namespace)]
    public class wfApi : SoapHttpClientProtocol
    {
        /// <summary>
        /// The binding, each operation's SOAPAction, the request and response wrappers and every
        /// data type all use this namespace. The server must read its argument elements in the same
        /// namespace, as the FaxServer in the tests does.
        /// </summary>
        public const string Namespace = "http://tempuri.org/";

        public wfApi()
        {
            // Read at construction, so tests must set this setting before the service creates a
            // proxy.
            this.Url = Properties.Settings.Default.BRIRONIX_RFParser_Service_FXAPI_wfApi;
        }

        [SoapDocumentMethod(Namespace + "AuthenticateUser", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public long AuthenticateUser(string userName, string password)
        {
            // Invoke maps array positions to parameters, so the order must follow the method
            // signature.
            object[] results = this.Invoke("AuthenticateUser", new object[] { userName, password });
            // A SOAP Fault from the server, such as a rejected password, is raised by Invoke as an
            // exception, so a failed sign-in never returns a value here.
            return (long)results[0];
        }

        [SoapDocumentMethod(Namespace + "GetUserDetails", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetUserDetails(int detailType, string userName)
        {
            object[] results = this.Invoke("GetUserDetails", new object[] { detailType, userName });
            return (string)results[0];
        }

        [SoapDocumentMethod(Namespace + "SendMixedMode", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendMixedMode(string userID, string senderName, string senderCompName, string subject, string coverText, string billingCode, int priority, string formName, bool isOnHold, bool notifySuccess, bool notifyFail, bool useDefaultNotify, bool useDefaultCP, MsgDocument[] documents, MsgRecipient[] recipients, MsgTracking[] tracking)
        {
            // Each of the three arrays goes as a wrapper element named after the parameter, with
            // one child per item named after its type, such as documents/MsgDocument.
            object[] results = this.Invoke("SendMixedMode", new object[] { userID, senderName, senderCompName, subject, coverText, billingCode, priority, formName, isOnHold, notifySuccess, notifyFail, useDefaultNotify, useDefaultCP, documents, recipients, tracking });
            return (string)results[0];
        }
    }

    [XmlType(Namespace = wfApi.Namespace)]
    public class MsgRecipient
    {
        public string Address { get; set; }
        public string Name { get; set; }
        public string CompName { get; set; }
        /// <summary>
        /// Serialized as the member name, for example FDATYPE_PHONE.
        /// </summary>
        public FDATYPE AddressType { get; set; }
        public string NotifyAddress { get; set; }
        public bool IsRRFOn { get; set; }
        public bool IsRRSOn { get; set; }
    }

    [XmlType(Namespace = wfApi.Namespace)]
    public class MsgDocument
    {
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        public byte[] Bytes { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool RemoveFirstPage { get; set; }
        public string OverlayTemplateName { get; set; }
    }

    [XmlType(Namespace = wfApi.Namespace)]
    public class MsgTracking
    {
        public string TrackLabel { get; set; }
        public string TrackValue { get; set; }
    }

    [XmlType(Namespace = wfApi.Namespace)]
    public enum FDATYPE
    {
        FDATYPE_FAX,
        FDATYPE_PHONE,
    }
}
